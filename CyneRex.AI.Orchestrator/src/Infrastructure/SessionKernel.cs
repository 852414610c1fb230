using Microsoft.SemanticKernel;
using ModelContextProtocol.Client;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Mutable so the kernel can be set after the chat service that references this holder is built.
/// </summary>
internal sealed class KernelHolder
{
    // The kernel whose filters the Responses transport runs tool calls through.
    internal Kernel? Kernel { get; set; }
}

/// <summary>
/// Everything built for one session: the kernel, the MCP clients, the model id, the server
/// endpoint and the progress holder.
/// </summary>
public sealed class SessionKernelInfo
{
    public required Kernel Kernel { get; init; }

    /// <summary>
    /// Settable, unlike the other members, so clients can be replaced after construction; it has no
    /// initializer and can stay null.
    /// </summary>
    public IReadOnlyList<IMcpClient> McpClients { get; set; }

    public required string ModelId { get; init; }

    /// <summary>For diagnostics/logging.</summary>
    public required string ServerEndpoint { get; init; }

    /// <summary>
    /// Required: every session streams progress through it.
    /// </summary>
    public required ProgressChannelHolder ProgressHolder { get; init; }

    /// <summary>True when the kernel talks to the model over the Responses transport.</summary>
    public bool UsesResponses { get; init; }

    /// <summary>The session's token holder.</summary>
    public ApiKeyHolder? ApiKeyHolder { get; init; }

    /// <summary>Model <see cref="System.Net.Http.HttpClient"/> built by the factory; null when the
    /// kernel runs on SK's own client.</summary>
    public HttpClient? OwnedHttpClient { get; init; }
}
