/*
 * Builds Semantic Kernel instances for chat sessions and caches one per session id. For each
 * kernel it chooses between a Responses-based chat service and the OpenAI connector's Chat
 * Completions service, based on the endpoint and the model. GetOrRebuildKernelAsync reuses a
 * cached kernel while model and endpoint stay the same. Otherwise it disposes the old session's
 * MCP clients and HttpClient, builds a new kernel, adds the function-invocation filter chain and
 * stores the result. DisposeSessionAsync removes a session and releases the same resources, and
 * the static endpoint helpers classify and normalize endpoint strings for Build.
 */
using System.Collections.Concurrent;
using System.Linq;
using CyneRex.AI.Abstracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using ModelContextProtocol.Client;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

public class OrchestratorKernelFactory : IKernelFactory
{
    /// <summary>
    /// Keyed by session id; an entry is replaced on rebuild and removed only by
    /// DisposeSessionAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionKernelInfo> _sessionKernels = new();
    private readonly ILogger<OrchestratorKernelFactory> _logger;
    private readonly OrchestratorEventLog? _eventLog;
    private readonly int _maxDiagramImagesPerTurn;

    public OrchestratorKernelFactory(ILogger<OrchestratorKernelFactory>? logger = null, OrchestratorEventLog? eventLog = null, int maxDiagramImagesPerTurn = 2)
    {
        _logger = logger ?? NullLogger<OrchestratorKernelFactory>.Instance;
        _eventLog = eventLog;
        _maxDiagramImagesPerTurn = maxDiagramImagesPerTurn;
    }

    public Task<SessionKernelInfo> GetOrRebuildKernelAsync(string sessionId, string modelId, string token, string serverEndpoint, bool usesRotatingBearer)
        => GetOrRebuildKernelAsync(sessionId, modelId, token, serverEndpoint, usesRotatingBearer, forceResponses: false);

    public async Task<SessionKernelInfo> GetOrRebuildKernelAsync(string sessionId, string modelId, string token, string serverEndpoint, bool usesRotatingBearer, bool forceResponses)
    {
        _sessionKernels.TryGetValue(sessionId, out var existing);
        // Reuse needs an ordinal match on both model id and endpoint, and no forced Responses
        // transport; passing forceResponses true always rebuilds, even for an unchanged session.
        if (!forceResponses && existing is not null && string.Equals(existing.ModelId, modelId, StringComparison.Ordinal) && string.Equals(existing.ServerEndpoint, serverEndpoint, StringComparison.Ordinal))
        {
            // Same client as before: push the possibly rotated bearer into the HttpClient path.
            existing.ApiKeyHolder?.SetKey(token);
            return existing;
        }

        // These clients belong to the old kernel's plugins and would otherwise stay open once the
        // entry is overwritten below.
        if (existing?.McpClients is not null)
        {
            _logger.LogInformation("Session {SessionId}: model/endpoint changed, disposing old MCP clients", sessionId);
            foreach (var client in existing.McpClients)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }

        // exactly ONE HttpClient per session
        existing?.OwnedHttpClient?.Dispose();

        // A fresh holder per build; the logging filter receives it here, and callers reach it
        // through SessionKernelInfo.ProgressHolder.
        var progressHolder = new ProgressChannelHolder();

        // With a rotating bearer the session gets its own HttpClient whose handler
        // reads the current token from the holder.
        ApiKeyHolder? apiKeyHolder = null;
        HttpClient? ownedHttpClient = null;
        // Without a rotating bearer, neither a session client nor a key holder exists, so Build
        // uses the shared client and the quota continuation filter is not added.
        if (usesRotatingBearer)
        {
            apiKeyHolder = new ApiKeyHolder(token);
            ownedHttpClient = new HttpClient(new ApiKeyRefreshHandler(apiKeyHolder)
            {
                InnerHandler = new HttpClientHandler(),
            });
        }

        // Build needs the holder before the kernel exists, so the kernel is assigned to it right
        // after construction; the Responses service is handed this same holder.
        var kernelHolder = new KernelHolder();
        var kernel = Build(modelId, token, serverEndpoint, kernelHolder, forceResponses, ownedHttpClient);
        kernelHolder.Kernel = kernel;

        // The kernel nests these filters around each automatic function call in registration
        // order, so reordering changes which filter sees a call first.
        kernel.AutoFunctionInvocationFilters.Add(new AssistantReadOnlyFilter(_logger));
        kernel.AutoFunctionInvocationFilters.Add(new InstanceBindingFilter(_logger));
        kernel.AutoFunctionInvocationFilters.Add(new DiagramImageFilter(_logger, _maxDiagramImagesPerTurn));
        kernel.AutoFunctionInvocationFilters.Add(new ToolInvocationLoggingFilter(_logger, progressHolder, _eventLog));
        kernel.AutoFunctionInvocationFilters.Add(new IterationLimitFilter(AIOrchestrator.MaxAutoInvocationAttempts, _logger));
        if (apiKeyHolder is not null)
        {
            kernel.AutoFunctionInvocationFilters.Add(new QuotaContinuationFilter(apiKeyHolder));
        }

        // Computed the same way Build decides, so the logged transport and UsesResponses match the
        // registered service.
        var usesResponses = forceResponses || UsesResponsesTransport(serverEndpoint, modelId);
        _logger.LogInformation("Session {SessionId}: kernel built for model {ModelId}, endpoint {Endpoint}, transport {Transport}", sessionId, modelId, serverEndpoint, usesResponses ? "/v1/responses" : "/v1/chat/completions");

        var info = new SessionKernelInfo
        {
            Kernel = kernel,
            ModelId = modelId,
            ServerEndpoint = serverEndpoint,
            ProgressHolder = progressHolder,
            UsesResponses = usesResponses,
            ApiKeyHolder = apiKeyHolder,
            OwnedHttpClient = ownedHttpClient,
        };
        _sessionKernels[sessionId] = info;
        return info;
    }

    /// <summary>
    /// Does nothing for an unknown session id. Otherwise it removes the entry first, then disposes
    /// its MCP clients one by one, then its owned HttpClient.
    /// </summary>
    public async Task DisposeSessionAsync(string sessionId)
    {
        if (!_sessionKernels.TryRemove(sessionId, out var sessionKernel))
        {
            return;
        }

        if (sessionKernel.McpClients is not null)
        {
            foreach (var client in sessionKernel.McpClients)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }

        sessionKernel.OwnedHttpClient?.Dispose();
    }

    /// <summary>
    /// Builds a standalone kernel that has no filters, is not cached and never forces Responses;
    /// the holder is local because no session keeps it.
    /// </summary>
    public Kernel Build(string modelId, string token, string serverEndpoint, HttpClient? httpClient = null)
    {
        var holder = new KernelHolder();
        var kernel = Build(modelId, token, serverEndpoint, holder, false, httpClient);
        holder.Kernel = kernel;
        return kernel;
    }

    /// <summary>
    /// Branches are tried in order: the Responses transport, the standard OpenAI host, Gemini, a
    /// custom endpoint with the caller's HttpClient, and finally a custom endpoint with the shared
    /// client. The standard and Gemini branches ignore httpClient.
    /// </summary>
    internal Kernel Build(string modelId, string token, string serverEndpoint, KernelHolder kernelHolder, bool forceResponsesTransport, HttpClient? httpClient = null)
    {
        var builder = Kernel.CreateBuilder();

        var sharedHttpClient = ProviderRequestInspector.SharedClient(_eventLog);

        // standard OpenAI without native tool-calling support (reasoning
        // models) gets tools over the /v1/responses backend; every other
        // scenario keeps the Chat Completions path unchanged
        if (forceResponsesTransport || UsesResponsesTransport(serverEndpoint, modelId))
        {
            // empty serverEndpoint = standard OpenAI (api.openai.com)
            // explicit serverEndpoint = custom OpenAI-compatible backend
            builder.Services.AddSingleton<IChatCompletionService>(
                ResponsesTransport.BuildChatService(
                    modelId, token,
                    IsStandardOpenAi(serverEndpoint) ? null : NormalizeCustomEndpoint(serverEndpoint),
                    kernelHolder,
                    AIOrchestrator.MaxAutoInvocationAttempts,
                    null,
                    _eventLog,
                    httpClient ?? sharedHttpClient));
        }
        else if (IsStandardOpenAi(serverEndpoint))
        {
            builder.AddOpenAIChatCompletion(modelId, token, httpClient: sharedHttpClient);
        }
        else if (IsGeminiApi(serverEndpoint))
        {
            // Gemini's OpenAI-compatible endpoint
            builder.AddOpenAIChatCompletion(modelId, new Uri("https://generativelanguage.googleapis.com/v1beta/openai/"), token, httpClient: sharedHttpClient);
        }
        else if (httpClient is not null)
        {
            // Custom endpoint with the caller's HttpClient
            builder.AddOpenAIChatCompletion(modelId, NormalizeCustomEndpoint(serverEndpoint), token, httpClient: httpClient);
        }
        else
        {
            builder.AddOpenAIChatCompletion(modelId, NormalizeCustomEndpoint(serverEndpoint), token, httpClient: sharedHttpClient);
        }
        return builder.Build();
    }

    /// <summary>
    /// True only for the standard OpenAI host with a model that lacks tool support on Chat
    /// Completions. A blank endpoint counts as standard, so an empty endpoint with such a model
    /// goes to Responses.
    /// </summary>
    internal static bool UsesResponsesTransport(string serverEndpoint, string modelId) =>
        IsStandardOpenAi(serverEndpoint)
        && !OpenAiModelCapabilities.SupportsToolsOnChatCompletions(modelId);

    /// <summary>
    /// Blank input means the default OpenAI endpoint. Otherwise a scheme is added when missing and
    /// only the host is compared, ignoring case and path; unparsable input returns false.
    /// </summary>
    internal static bool IsStandardOpenAi(string serverEndpoint)
    {
        if (string.IsNullOrWhiteSpace(serverEndpoint)) return true;
        var raw = serverEndpoint.Trim();
        if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            raw = "https://" + raw;
        }
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
               && uri.Host.Equals("api.openai.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mirrors IsStandardOpenAi, except that a blank endpoint returns false and the host compared
    /// is Gemini's API host.
    /// </summary>
    internal static bool IsGeminiApi(string serverEndpoint)
    {
        if (string.IsNullOrWhiteSpace(serverEndpoint)) return false;
        var raw = serverEndpoint.Trim();
        if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            raw = "https://" + raw;
        }
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
               && uri.Host.Equals("generativelanguage.googleapis.com", StringComparison.OrdinalIgnoreCase);
    }

    internal static Uri NormalizeCustomEndpoint(string serverEndpoint)
    {
        // The base URL is normalized to end in "/v1/".
        var normalized = serverEndpoint.Trim().TrimEnd('/');

        // Ensure the protocol is present
        if (!normalized.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "https://" + normalized;
        }

        if (!normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            normalized += "/v1";
        }

        normalized += "/";

        return new Uri(normalized);
    }
}
