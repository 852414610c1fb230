/*
 * Lets route families other than assistant reuse AssistantRuntime. Each subclass only supplies a
 * route name. The base class builds one AssistantRuntime with that name and forwards every call
 * and setting to it. AgentRuntime uses the route "agent" and AiCubeRuntime uses "aicube".
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Chat.Api.Orchestration.Abstractions;
using CyneRex.AI.Chat.Api.Orchestration.Models;

namespace CyneRex.AI.Chat.Api.Orchestration.Runtimes
{
    /// <summary>The orchestrator's client for one route family other than "assistant".</summary>
    public abstract class RoutedRuntime : IChatRuntime
    {
        private readonly AssistantRuntime _client;

        protected RoutedRuntime(string route, Uri agentHostBaseUrl, Uri[] mcpEndpoints)
        {
            // The route goes second in AssistantRuntime's constructor, between the base URL and
            // the MCP endpoints.
            _client = new AssistantRuntime(agentHostBaseUrl, route, mcpEndpoints);
        }

        public Uri OptionalRunnerMcpEndpoint
        {
            get { return _client.OptionalRunnerMcpEndpoint; }
            set { _client.OptionalRunnerMcpEndpoint = value; }
        }

        /// <summary>
        /// This property is write-only: the value passes straight to the inner client and cannot be
        /// read back here.
        /// </summary>
        public string IngressSecret
        {
            set { _client.IngressSecret = value; }
        }

        /// <summary>
        /// Execution, streaming and cancellation are pure forwards, so any exception comes from the
        /// inner client unchanged.
        /// </summary>
        public Task<string> ExecuteAsync(AiContext context, string prompt, CancellationToken cancellationToken) =>
            _client.ExecuteAsync(context, prompt, cancellationToken);

        public Task StreamAsync(AiContext context, string prompt, Func<string, Task> onLine, CancellationToken cancellationToken) =>
            _client.StreamAsync(context, prompt, onLine, cancellationToken);

        public Task CancelAsync(string sessionId, CancellationToken cancellationToken) =>
            _client.CancelAsync(sessionId, cancellationToken);
    }

    /// <summary>Turns in Agent mode: the orchestrator's agent/chat routes.</summary>
    public sealed class AgentRuntime : RoutedRuntime, IAgentRuntime
    {
        /// <summary>
        /// params lets callers pass zero or more MCP endpoints directly.
        /// </summary>
        public AgentRuntime(Uri agentHostBaseUrl, params Uri[] mcpEndpoints) : base("agent", agentHostBaseUrl, mcpEndpoints)
        {
        }
    }

    /// <summary>Turns run by the AiCube agent: the orchestrator's aicube/chat routes.</summary>
    public sealed class AiCubeRuntime : RoutedRuntime, IAiCubeRuntime
    {
        public AiCubeRuntime(Uri agentHostBaseUrl, params Uri[] mcpEndpoints) : base("aicube", agentHostBaseUrl, mcpEndpoints)
        {
        }
    }
}
