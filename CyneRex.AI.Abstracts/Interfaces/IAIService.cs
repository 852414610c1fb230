using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Abstracts.Dtos;

namespace CyneRex.AI.Abstracts.Interfaces
{
    /// <summary>An AI provider module.</summary>
    public interface IAIService
    {
        AgentConfig GetAgentConfig();

        /// <summary>The model ids the provider offers.</summary>
        Task<IEnumerable<string>> GetModelsAsync(CancellationToken cancellationToken);
    }
}
