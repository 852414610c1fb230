/*
 * Connects to each listed MCP server over streamable HTTP, imports each server's tools into the
 * given kernel as one plugin per endpoint, and returns the connected clients for the caller to own
 * and dispose. Endpoints outside the optional allowlist are logged and skipped. An endpoint that
 * fails, or runs past its connect budget, is also skipped, and the rest continue. Every connection
 * carries the same header set, built once per call by WithIngressSecret. Caller cancellation
 * instead aborts the whole load: clients already connected are disposed and the exception is
 * rethrown, so a failed load hands back no clients.
 */
using ModelContextProtocol.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

internal class McpToolsLoader : IMcpToolsLoader
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<McpToolsLoader> _logger;
    private readonly string? _ingressSecret;

    /// <summary>
    /// The host's MCP endpoint allowlist, or null when unset (unrestricted).
    /// </summary>
    private readonly McpEndpointAllowList? _allowList;

    public McpToolsLoader(
        ILoggerFactory? loggerFactory = null,
        string? ingressSecret = null,
        McpEndpointAllowList? allowList = null)
    {
        // Falls back to the no-op factory, so the logging calls below need no null checks.
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<McpToolsLoader>();
        _ingressSecret = ingressSecret;
        _allowList = allowList;
    }

    /// <summary>
    /// Per-endpoint connect budget: an endpoint that does not finish connecting in time is skipped.
    /// </summary>
    private static readonly TimeSpan McpConnectTimeout = TimeSpan.FromSeconds(30);

    public async Task<IReadOnlyList<IMcpClient>> LoadAsync(
        Kernel kernel,
        IEnumerable<string> mcpEndpoints,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? connectionHeaders = null)
    {
        // Holds only fully connected clients; the outer catch disposes exactly these if the load
        // aborts.
        var clients = new List<IMcpClient>();
        try
        {
            var headers = WithIngressSecret(connectionHeaders);
            // Counts every input endpoint, including refused and failed ones, so plugin names
            // follow input position: with endpoint A refused and endpoint B connected, B's tools
            // become plugin McpTools1.
            int index = 0;
            foreach (var endpoint in mcpEndpoints)
            {
                // independent check against the host's own MCP endpoints
                if (_allowList is not null && !_allowList.Allows(endpoint))
                {
                    _logger.LogWarning(
                        "MCP endpoint {Index} ({Endpoint}) refused: not one of the host's MCP servers",
                        index, endpoint);
                    index++;
                    continue;
                }

                _logger.LogInformation("Connecting to MCP endpoint {Index}: {Endpoint}", index, endpoint);
                IMcpClient? mcpClient = null;
                try
                {
                    var transport = new SseClientTransport(
                        new SseClientTransportOptions
                        {
                            Endpoint = new Uri(endpoint),
                            TransportMode = HttpTransportMode.StreamableHttp,
                            AdditionalHeaders = headers,
                        });
                    // The linked source ends the connect at the caller's cancellation or after 30
                    // seconds. A timeout surfaces while ct is not cancelled, so the first catch
                    // below treats it as an unavailable endpoint.
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    connectCts.CancelAfter(McpConnectTimeout);
                    mcpClient = await McpClientFactory.CreateAsync(transport, loggerFactory: _loggerFactory, cancellationToken: connectCts.Token).ConfigureAwait(false);
                    // Tool listing is bounded only by the caller's token, not by the connect
                    // timeout.
                    var tools = await mcpClient.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false);
                    _logger.LogInformation("MCP endpoint {Index} ({Endpoint}): loaded {ToolCount} tools", index, endpoint, tools.Count);
                    // A server with no tools adds no plugin, but its client is still kept and
                    // returned.
                    if (tools.Count > 0)
                    {
                        kernel.ImportPluginFromFunctions($"McpTools{index}", tools.Select(t => t.AsKernelFunction()));
                    }
                    clients.Add(mcpClient);
                    // Clearing the local means neither catch disposes a client that the list now
                    // owns.
                    mcpClient = null; // ownership transferred to clients list
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Non-critical: skip unavailable optional MCP servers and continue with remaining ones.
                    _logger.LogWarning(ex, "MCP endpoint {Index} ({Endpoint}) unavailable — skipping", index, endpoint);
                    // Set only when the failure came after the connect succeeded, for example
                    // while listing tools or importing the plugin.
                    if (mcpClient is not null)
                    {
                        try { await mcpClient.DisposeAsync().ConfigureAwait(false); }
                        catch (Exception dispEx) { _logger.LogWarning(dispEx, "Error disposing skipped MCP client"); }
                    }
                }
                catch when (mcpClient is not null)
                {
                    // Caller cancellation after the connect: this client is not in the list yet, so
                    // it is disposed here before the outer catch disposes the others.
                    try { await mcpClient.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception dispEx) { _logger.LogWarning(dispEx, "Error disposing MCP client during cleanup"); }
                    throw;
                }
                index++;
            }
            return clients;
        }
        catch (Exception ex)
        {
            // Reached on caller cancellation, or on an exception outside the per-endpoint handler
            // such as one thrown while building headers or enumerating endpoints.
            _logger.LogError(ex, "Failed to load MCP tools, disposing {Count} already connected clients", clients.Count);
            foreach (var c in clients)
            {
                try { await c.DisposeAsync().ConfigureAwait(false); }
                catch (Exception dispEx) { _logger.LogWarning(dispEx, "Error disposing MCP client during cleanup"); }
            }
            throw;
        }
    }

    /// <summary>
    /// Returns a fresh copy of the caller's headers with the ingress header set, or null when the
    /// result would be empty. For example, no caller headers and no secret gives null, so no header
    /// dictionary is passed to the transport.
    /// </summary>
    private Dictionary<string, string>? WithIngressSecret(
        IReadOnlyDictionary<string, string>? connectionHeaders)
    {
        var headers = connectionHeaders?.ToDictionary(h => h.Key, h => h.Value)
                      ?? new Dictionary<string, string>();
        // the host secret wins over any caller-supplied value for the same name
        if (!string.IsNullOrEmpty(_ingressSecret))
        {
            // Indexer assignment overwrites a caller header of the same name instead of throwing
            // on a duplicate key.
            headers["X-Zenvalor-Ai-Ingress"] = _ingressSecret!;
        }
        return headers.Count > 0 ? headers : null;
    }
}
