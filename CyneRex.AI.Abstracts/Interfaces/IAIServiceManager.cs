using System.Collections.Generic;

namespace CyneRex.AI.Abstracts.Interfaces
{
    /// <summary>Finds the AI modules by name (their file name without extension).</summary>
    public interface IAIServiceManager
    {
        IAIService FindModuleByName(string serviceName);

        List<string> GetModuleNamesWithoutExtension();

        bool IsCustomModule(string serviceName);

        bool IsBuiltInReadOnlyModule(string serviceName);
    }
}
