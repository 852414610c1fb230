using System;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Chat.Api.Orchestration.Models;

namespace CyneRex.AI.Chat.Api.Orchestration.Abstractions
{
    /// <summary>Runs chat turns of one mode on the orchestrator.</summary>
    public interface IChatRuntime
    {
        Task<string> ExecuteAsync(AiContext context, string prompt, CancellationToken cancellationToken);

        /// <summary>Passes each NDJSON line of the orchestrator's stream to onLine.</summary>
        Task StreamAsync(AiContext context, string prompt, Func<string, Task> onLine, CancellationToken cancellationToken);

        Task CancelAsync(string sessionId, CancellationToken cancellationToken);
    }

    public interface IAssistantRuntime : IChatRuntime
    {
    }

    public interface IAgentRuntime : IChatRuntime
    {
    }

    public interface IAiCubeRuntime : IChatRuntime
    {
    }
}
