using System;
using System.Linq;

namespace CyneRex.AI.Chat.Api.Orchestration.Runtimes;

public sealed partial class AssistantRuntime
{
    /// <summary>
    /// The client for one of the orchestrator's route families ("assistant", "agent", "aicube"):
    /// {route}/chat and {route}/chat/stream.
    /// </summary>
    internal AssistantRuntime(Uri agentHostBaseUrl, string route, Uri[] mcpEndpoints)
    {
        if (agentHostBaseUrl == null) throw new ArgumentNullException(nameof(agentHostBaseUrl));
        // Relative URIs resolve against the base, so a base without a trailing slash drops its
        // last path segment.
        _assistantChatEndpoint = new Uri(agentHostBaseUrl, route + "/chat");
        _assistantChatStreamEndpoint = new Uri(agentHostBaseUrl, route + "/chat/stream");
        _cancelEndpoint = new Uri(agentHostBaseUrl, "cancel");
        // A null params array becomes empty; a null element inside it would throw here.
        _mcpEndpoints = (mcpEndpoints ?? Array.Empty<Uri>()).Select(e => e.ToString()).ToArray();
    }
}
