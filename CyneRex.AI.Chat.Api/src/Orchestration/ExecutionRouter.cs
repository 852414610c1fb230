using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Abstracts.Enums;
using CyneRex.AI.Chat.Api.Orchestration.Abstractions;
using CyneRex.AI.Chat.Api.Orchestration.Exceptions;
using CyneRex.AI.Chat.Api.Orchestration.Models;

namespace CyneRex.AI.Chat.Api.Orchestration
{
    /// <summary>Sends a turn to the runtime of its mode.</summary>
    public sealed class ExecutionRouter
    {
        private readonly IAgentRuntime _agent;
        private readonly IAssistantRuntime _assistant;
        private readonly IAiCubeRuntime _aiCube;

        public ExecutionRouter(IAgentRuntime agent, IAssistantRuntime assistant, IAiCubeRuntime aiCube)
        {
            _agent = agent;
            _assistant = assistant;
            _aiCube = aiCube;
        }

        public Task<string> ExecuteAsync(AiContext context, string prompt, CancellationToken cancellationToken) =>
            Pick(context.Mode).ExecuteAsync(context, prompt, cancellationToken);

        public Task StreamAsync(AiContext context, string prompt, Func<string, Task> onLine, CancellationToken cancellationToken) =>
            Pick(context.Mode).StreamAsync(context, prompt, onLine, cancellationToken);

        /// <summary>
        /// Every runtime posts to the same orchestrator /cancel, which stops the session whatever
        /// its mode, so one call is enough.
        /// </summary>
        public Task CancelAsync(string sessionId, CancellationToken cancellationToken) =>
            _assistant.CancelAsync(sessionId, cancellationToken);

        // Rag turns run on the AiCube agent, the one whose turn may switch the live project
        // (see TurnProjectResolver).
        private IChatRuntime Pick(ChatModeKind mode)
        {
            switch (mode)
            {
                case ChatModeKind.Agent: return _agent;
                case ChatModeKind.Assistant: return _assistant;
                case ChatModeKind.Rag: return _aiCube;
                default: throw new AiServiceException($"Mode '{mode}' cannot run a chat turn.", HttpStatusCode.BadRequest);
            }
        }
    }
}
