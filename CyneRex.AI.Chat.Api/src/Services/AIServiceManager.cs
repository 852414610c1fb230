/*
 * Wraps the process-wide AIModules.Instance behind IAIServiceManager. Each method forwards its
 * argument to a matching AIModules method and returns the result unchanged, holding no state of
 * its own.
 */
using System.Collections.Generic;
using CyneRex.AI.Abstracts.Interfaces;
using CyneRex.GlobalAiModules;

namespace CyneRex.AI.Chat.Api.Services
{
    public class AIServiceManager : IAIServiceManager
    {
        public IAIService FindModuleByName(string serviceName)
        {
            return AIModules.Instance.FindModuleByName(serviceName);
        }

        public List<string> GetModuleNamesWithoutExtension() =>
            AIModules.Instance.GetFileNameModulesWithoutExtension();

        public bool IsCustomModule(string serviceName) =>
            AIModules.Instance.IsCustomModule(serviceName);

        public bool IsBuiltInReadOnlyModule(string serviceName) =>
            AIModules.Instance.IsBuiltInReadOnlyModule(serviceName);
    }
}
