/*
 * Forwards chat turns to an agent host over HTTP. ExecuteAsync posts one JSON payload and returns
 * the reply text. StreamAsync posts to a streaming endpoint and hands each non-blank response line
 * to a callback as it arrives. CancelAsync posts a session ID to a cancel endpoint. Both chat
 * paths build the same camelCase payload from an AiContext, and the MCP endpoints in it are
 * resolved at send time. A single static HttpClient with a five-minute timeout is shared by every
 * instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Abstracts.Dtos;
using CyneRex.AI.Chat.Api.Orchestration.Abstractions;
using CyneRex.AI.Chat.Api.Orchestration.Models;

namespace CyneRex.AI.Chat.Api.Orchestration.Runtimes;

public sealed partial class AssistantRuntime : IAssistantRuntime
{
    private readonly Uri _assistantChatEndpoint;
    private readonly Uri _assistantChatStreamEndpoint;
    private readonly Uri _cancelEndpoint;
    private readonly string[] _mcpEndpoints;
    /// <summary>
    /// Read each time a payload is built, so a change after construction takes effect on the next
    /// request.
    /// </summary>
    public Uri? OptionalRunnerMcpEndpoint { get; set; }

    /// <summary>
    /// Setter only: the value goes to OrchestratorIngress.Present together with the shared static
    /// client, so whatever it applies reaches every instance, not just this one.
    /// </summary>
    public string? IngressSecret { set => OrchestratorIngress.Present(_http, value); }

    public AssistantRuntime(Uri agentHostBaseUrl, params Uri[] mcpEndpoints)
        : this(agentHostBaseUrl, "assistant", mcpEndpoints)
    {
    }

    public Task<string> ExecuteAsync(
        AiContext context, string prompt, CancellationToken cancellationToken)
    {
        return HandleAsync(
            context.SessionId,
            prompt,
            context.Model,
            context.Token,
            context.ServerEndpoint,
            context.UsesRotatingBearer,
            context.SeedMessages,
            cancellationToken);
    }

    public async Task CancelAsync(string sessionId, CancellationToken cancellationToken)
    {
        // The body becomes {"sessionId": ...} because the anonymous property name is camelCased.
        string json = JsonSerializer.Serialize(new { sessionId }, _jsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        await _http.PostAsync(_cancelEndpoint, content, cancellationToken).ConfigureAwait(false);
    }

    public async Task StreamAsync(
        AiContext context, string prompt,
        Func<string, Task> onLine, CancellationToken cancellationToken)
    {
        object payload = BuildPayload(
            context.SessionId, prompt, context.Model,
            context.Token, context.ServerEndpoint, context.UsesRotatingBearer,
            context.SeedMessages);
        string json = JsonSerializer.Serialize(payload, _jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post, _assistantChatStreamEndpoint);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // ResponseHeadersRead lets the call return once the headers arrive, so the body can be
        // read line by line instead of being buffered whole.
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A non-success status throws HttpRequestException before any line reaches onLine.
        response.EnsureSuccessStatusCode();

        using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        string? line;
        // Each line is awaited through onLine before the next one is read, so a slow callback
        // slows how fast the stream is consumed.
        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            await onLine(line).ConfigureAwait(false);
        }
    }

    private async Task<string> HandleAsync(
        string sessionId,
        string userMessage, string modelId, string? token,
        string? serverEndpoint,
        bool usesRotatingBearer,
        System.Collections.Generic.List<SeedMessageDto>? seedMessages,
        CancellationToken ct)
    {
        string json = JsonSerializer.Serialize(
            BuildPayload(sessionId, userMessage, modelId, token, serverEndpoint, usesRotatingBearer, seedMessages),
            _jsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await _http
            .PostAsync(_assistantChatEndpoint, content, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        OrchestratorResponse? result = JsonSerializer.Deserialize<OrchestratorResponse>(
            await response.Content.ReadAsStringAsync().ConfigureAwait(false), _jsonOptions);
        // A body that deserializes to null, or that reports Success as false, becomes an
        // InvalidOperationException carrying the host's message, or a generic one if there is
        // none.
        if (result == null || !result.Success)
            throw new InvalidOperationException(result?.ErrorMessage ?? "AgentHost returned a failure response.");

        // A successful result without a reply yields an empty string, not null.
        return result.Reply ?? string.Empty;
    }

    /// <summary>
    /// The camelCase options turn SessionId into sessionId on the wire. McpEndpointResolver
    /// computes the MCP list from the configured endpoints and the string form of the optional
    /// runner endpoint, which is null when that endpoint is unset.
    /// </summary>
    private object BuildPayload(
        string sessionId, string userMessage, string modelId,
        string? token,
        string? serverEndpoint,
        bool usesRotatingBearer,
        System.Collections.Generic.List<SeedMessageDto>? seedMessages = null) => new
    {
        SessionId = sessionId,
        UserMessage = userMessage,
        ModelId = modelId,
        Token = token,
        ServerEndpoint = serverEndpoint,
        UsesRotatingBearer = usesRotatingBearer,
        McpEndpoints = McpEndpointResolver.Resolve(_mcpEndpoints, OptionalRunnerMcpEndpoint?.ToString()),
        SeedMessages = seedMessages
    };

    /// <summary>
    /// Static so that connections are reused across instances; the five-minute timeout applies to
    /// every request sent through it.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
