using System;
using System.Linq;

namespace CyneRex.AI.Chat.Api.Orchestration.Runtimes;

public sealed partial class AssistantRuntime
{
    /// <summary>
    /// The same client for another of the orchestrator's route families ("agent", "aicube"):
    /// {route}/chat and {route}/chat/stream.
    /// </summary>
    internal AssistantRuntime(Uri agentHostBaseUrl, string route, Uri[] mcpEndpoints)
    {
        if (agentHostBaseUrl == null) throw new ArgumentNullException(nameof(agentHostBaseUrl));
        _assistantChatEndpoint = new Uri(agentHostBaseUrl, route + "/chat");
        _assistantChatStreamEndpoint = new Uri(agentHostBaseUrl, route + "/chat/stream");
        _cancelEndpoint = new Uri(agentHostBaseUrl, "cancel");
        _mcpEndpoints = (mcpEndpoints ?? Array.Empty<Uri>()).Select(e => e.ToString()).ToArray();
    }
}
