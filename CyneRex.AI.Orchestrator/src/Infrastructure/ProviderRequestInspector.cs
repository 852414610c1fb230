using System.Text.Json;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// <c>ZP_AI_LOG_REQUEST_BODY</c> — logs the outgoing provider request parameters
/// (model, temperature, reasoning_effort, tool_choice, tool count), correlated by session id.
/// <see cref="SharedClient"/> is the inspecting <see cref="HttpClient"/>; the
/// <see cref="BeginTurn"/>/<see cref="EndTurn"/> pair ties one turn's records to its session.
/// No payloads are logged — the content is client data.
/// </summary>
internal static class ProviderRequestInspector
{
    /// <summary>
    /// Despite the name, logging is on by default; only "0" or "false" in any case turns it off.
    /// </summary>
    internal const string DisableVariable = "ZP_AI_LOG_REQUEST_BODY";

    // Flows with the async turn.
    private static readonly AsyncLocal<string?> _currentSession = new();

    private static readonly object _clientLock = new();
    private static HttpClient? _client;

    private static bool Enabled
    {
        get
        {
            // Read on every call, so changing the variable at runtime affects clients not yet
            // built, not one already cached.
            string? v = Environment.GetEnvironmentVariable(DisableVariable);
            return v is not "0"
                && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Ties the provider records of this async flow to <paramref name="sessionId"/>.</summary>
    internal static void BeginTurn(string sessionId) => _currentSession.Value = sessionId;

    /// <summary>
    /// Clearing stops records from a later turn on the same flow being tagged with this session.
    /// </summary>
    internal static void EndTurn() => _currentSession.Value = null;

    internal static HttpClient? SharedClient(OrchestratorEventLog? eventLog)
    {
        // Null tells the caller to use the provider's default transport.
        if (!Enabled || eventLog is null) return null;
        // Fast path without the lock; the lock below only guards the first creation.
        if (_client is not null) return _client;
        lock (_clientLock)
        {
            // The first caller's eventLog is captured for good; later calls reuse this client
            // whatever log they pass.
            return _client ??=
                new HttpClient(new BodyLoggingHandler(eventLog, new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) }))
                {
                    // Cancellation is driven by the caller's token.
                    Timeout = Timeout.InfiniteTimeSpan,
                };
        }
    }

    private sealed class BodyLoggingHandler : DelegatingHandler
    {
        private readonly OrchestratorEventLog _eventLog;

        internal BodyLoggingHandler(OrchestratorEventLog eventLog, HttpMessageHandler inner) : base(inner)
        {
            _eventLog = eventLog;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Logging runs before sending, since the body has to be buffered before the inner
            // handler consumes it.
            await LogParametersAsync(request, ct).ConfigureAwait(false);
            return await base.SendAsync(request, ct).ConfigureAwait(false);
        }

        private async Task LogParametersAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string? sessionId = _currentSession.Value;
            // Requests outside a BeginTurn/EndTurn pair, or without a body, are sent unlogged.
            if (request.Content is null || string.IsNullOrEmpty(sessionId)) return;
            try
            {
                // Buffer the body so it can be read here and still be sent.
                await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                // Reading after LoadIntoBufferAsync leaves the buffered content intact for the
                // real send.
                string body = await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                using JsonDocument doc = JsonDocument.Parse(body);
                JsonElement root = doc.RootElement;

                // Tool definitions are not logged, only their count.
                int toolsInfo = root.TryGetProperty("tools", out JsonElement tools)
                    && tools.ValueKind == JsonValueKind.Array
                    ? tools.GetArrayLength()
                    : 0;

                // Only parameter names and scalar values are recorded, never message or tool
                // content.
                _eventLog.Log(sessionId, new
                {
                    ts = DateTimeOffset.UtcNow,
                    kind = "provider_request",
                    target = request.RequestUri?.ToString(),
                    keys = string.Join(",", root.EnumerateObject().Select(p => p.Name)),
                    model = Param("model"),
                    temperature = Param("temperature"),
                    reasoning_effort = Param("reasoning_effort"),
                    tool_choice = Param("tool_choice"),
                    tools = toolsInfo,
                });
                // Return here so the local function declared below is not mistaken for reachable
                // code.
                return;

                // Absent parameter and JSON null are different to a provider.
                string Param(string name) => root.TryGetProperty(name, out JsonElement v) ? v.ToString() : "(absent)";
            }
            catch (Exception)
            {
                // Never affect the request: a non-JSON body is just skipped.
            }
        }
    }
}
