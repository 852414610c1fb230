using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using ModelContextProtocol.Client;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Http;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using CyneRex.AI.Orchestrator.Models;

namespace CyneRex.AI.Orchestrator;

/// <summary>
/// Service that orchestrates chat using SemanticKernel and provider-backed MCP servers.
/// </summary>
public partial class AIOrchestrator
{
    private ProviderCapabilityException? ClassifyBadRequest(
        HttpOperationException ex,
        string modelId,
        string sessionId)
    {
        // The body is logged in full because it is the only place that names what the provider
        // rejected.
        var body = ex.ResponseContent;
        _logger.LogError(
            "Session {SessionId}: provider rejected the request for model {ModelId} with 400: {ResponseBody}",
            sessionId, modelId, body);
        _eventLog?.Log(sessionId, new
        {
            ts = DateTimeOffset.UtcNow,
            evt = "provider_bad_request",
            sessionId,
            modelId,
            responseBody = body,
        });

        // Tools refusal is checked first so it isn't reported as an unrelated parameter problem.
        if (AdaptiveParameterFallback.IsToolsOnChatCompletionsRefusal(body))
        {
            return new ProviderCapabilityException(
                OrchestratorErrorCodes.ModelToolsUnsupported,
                $"Model '{modelId}' does not support tools in this mode. Pick a different model or turn tools off.",
                ex);
        }

        // The parameter name comes from the provider's body and is echoed into the user-facing
        // message as is.
        if (AdaptiveParameterFallback.TryGetInvalidParameter(body, out var param))
        {
            return new ProviderCapabilityException(
                OrchestratorErrorCodes.ModelRejectsParameter,
                $"Model '{modelId}' rejected the request parameter '{param}'. " +
                "Pick a different model.",
                ex);
        }

        // Null means the 400 was not recognised as a capability problem, so the caller handles it
        // as an ordinary failure.
        return null;
    }

    /// <summary>
    /// Adaptive fallback: builds a retry settings object with a parameter the model rejected removed.
    /// Only <c>temperature</c> is removable. Returns <c>null</c> when the body doesn't
    /// point at a removable temperature rejection, or the setting wasn't set to begin with.
    /// </summary>
    private OpenAIPromptExecutionSettings? TryBuildRetrySettings(
        string responseBody,
        OpenAIPromptExecutionSettings settings,
        string modelId,
        string sessionId)
    {
        // The fallback is opt-in per provider. When it is off, every rejection goes straight to
        // the caller.
        if (!_provider.AdaptiveParameterFallback)
            return null;

        // Only a temperature rejection is recoverable here. Any other named parameter yields null,
        // so the caller reports the failure instead of retrying.
        if (!AdaptiveParameterFallback.TryGetInvalidParameter(responseBody, out var param)
            || !string.Equals(param, "temperature", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // If temperature was never sent, removing it cannot change the outcome, so retrying would
        // just repeat the same rejection.
        if (settings.Temperature == null)
            return null;

        _logger.LogWarning(
            "Session {SessionId}: model {ModelId} rejected 'temperature'; retrying once without it (adaptive fallback).",
            sessionId, modelId);

        // A new object is built so the caller's settings stay unchanged. Only these three
        // properties carry over, and anything else set on the original is not part of the retry.
        return new OpenAIPromptExecutionSettings
        {
            FunctionChoiceBehavior = settings.FunctionChoiceBehavior,
            MaxTokens = settings.MaxTokens,
            Temperature = null,
        };
    }

    /// <summary>
    /// Retries transient failures of one provider round-trip with bounded
    /// exponential backoff, honouring Retry-After and the caller's cancellation.
    /// Non-transient failures propagate immediately.
    /// </summary>
    private async Task<T> WithRetryAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (HttpOperationException ex) when (attempt < _provider.MaxRetries
                                                    && IsTransient(ex.StatusCode)
                                                    && !IsPermanentQuota(ex.ResponseContent))
            {
                // attempt is bumped before the delay is computed, so the first retry waits exactly
                // RetryBaseDelayMs. With a 500 ms base, retries wait 500, 1000 and 2000 ms, and
                // MaxRetries of 3 allows at most four calls in total.
                attempt++;
                var delay = TimeSpan.FromMilliseconds(
                    _provider.RetryBaseDelayMs * Math.Pow(2, attempt - 1));

                // Retry-After from the provider wins over the computed backoff.
                if (ex.ResponseContent != null
                    && CyneRex.AI.Orchestrator.Http.OrchestratorRequestHandler.TryReadRetryAfterSeconds(
                        ex.ResponseContent, out var retryAfter))
                {
                    // The provider's value replaces the exponential delay entirely, so it can be
                    // shorter or longer than the computed backoff.
                    delay = TimeSpan.FromSeconds(retryAfter);
                }

                _logger.LogWarning(
                    "Transient provider failure {Status} on attempt {Attempt}/{Max}; retrying in {Delay:N1}s.",
                    (int?)ex.StatusCode, attempt, _provider.MaxRetries, delay.TotalSeconds);
                // Cancelling ct during the wait throws out of the loop instead of making another
                // attempt.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>HTTP statuses worth retrying: rate limit (429) and server-side hiccups (500/503/504).</summary>
    private static bool IsTransient(System.Net.HttpStatusCode? statusCode) =>
        statusCode is System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.InternalServerError
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// True for a 429 that retrying cannot fix: an exhausted daily limit or an empty balance,
    /// so such a 429 must fail fast instead of being retried.
    /// </summary>
    private static bool IsPermanentQuota(string? responseContent)
    {
        // TryReadErrorCode receives the body even when it is null. Any code other than these two
        // leaves the 429 retryable.
        var code = CyneRex.AI.Orchestrator.Http.OrchestratorRequestHandler.TryReadErrorCode(responseContent);
        return code is "FreeDailyLimitExceeded" or "AddonBalanceEmpty";
    }

    /// <summary>
    /// Logs key response metrics.
    /// </summary>
    private void LogResponseMetrics(string sessionId, ChatMessageContent response, string reply)
    {
        _logger.LogInformation(
            "Session {SessionId}: response size {ReplyLength} chars",
            sessionId, reply.Length);

        if (response.Metadata != null)
        {
            if (response.Metadata.TryGetValue("Usage", out var usage) && usage != null)
            {
                _logger.LogInformation(
                    "Session {SessionId}: token usage — {Usage}",
                    sessionId, usage);
            }
            if (response.Metadata.TryGetValue("FinishReason", out var finishReason) && finishReason != null)
            {
                _logger.LogInformation(
                    "Session {SessionId}: finish reason — {FinishReason}",
                    sessionId, finishReason);
            }
            if (response.Metadata.TryGetValue("ReasoningTokens", out var reasoningTokens) && reasoningTokens != null)
            {
                _logger.LogInformation(
                    "Session {SessionId}: reasoning tokens — {ReasoningTokens}",
                    sessionId, reasoningTokens);
            }
        }

        // Usage, finish reason and reasoning tokens are logged only when the connector puts them
        // in metadata. Missing or null keys are skipped silently.
        if (response.Items is { Count: > 0 })
        {
            foreach (var item in response.Items)
            {
                var text = item.ToString();
                // Reasoning items are detected by type name only, so any item type whose name
                // contains these words is logged.
                if (item.GetType().Name.Contains("Reasoning", StringComparison.OrdinalIgnoreCase) ||
                    item.GetType().Name.Contains("Thinking", StringComparison.OrdinalIgnoreCase))
                {
                    // Reasoning text is cut to 300 characters plus an ellipsis, which keeps log
                    // lines bounded. A null text stays null and logs a length of 0.
                    var preview = text?.Length > 300 ? text[..300] + "..." : text;
                    _logger.LogInformation(
                        "Session {SessionId}: reasoning content ({Type}, {Length} chars): {Preview}",
                        sessionId, item.GetType().Name, text?.Length ?? 0, preview);
                }
            }
        }
    }

    /// <summary>
    /// Removes session state and disposes the session's kernel resources.
    /// </summary>
    public async Task CleanupSessionAsync(string sessionId)
    {
        // State is dropped before the kernel is disposed, so the session id stops resolving to a
        // cached session before its resources go away.
        _sessionCache.Remove(sessionId);
        // Removing an absent id is a no-op, so cleanup can run twice for the same session.
        _sessionLocks.TryRemove(sessionId, out _);
        await _kernelFactory.DisposeSessionAsync(sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels an in-flight request for <paramref name="sessionId"/>.
    /// No-op when nothing is running for that id.
    /// </summary>
    public void Cancel(string sessionId)
    {
        if (_activeSessions.TryGetValue(sessionId, out var cts))
        {
            // The source may be disposed by the finishing request between the lookup and Cancel.
            // That race is swallowed so Cancel never throws for a completed request.
            try { cts.Cancel(); } catch (ObjectDisposedException) { /* already finished */ }
        }
    }

    /// <summary>
    /// The comparer ignores case, but the phrases must otherwise match exactly, including spacing.
    /// </summary>
    private static readonly HashSet<string> ContinuationPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        "продолжай", "продолжи", "продолжай пожалуйста", "продолжи пожалуйста",
        "дальше", "давай дальше", "продолжаем",
        "continue", "go on", "keep going", "proceed", "carry on"
    };

    /// <summary>
    /// Singleline lets a block span lines, and the lazy quantifier stops at the first closing tag,
    /// so two blocks are matched separately.
    /// </summary>
    private static readonly Regex ThinkBlockRegex = new(@"\[think\].*?\[/think\]", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// This matches an opening tag with no close, up to the end of its line.
    /// </summary>
    private static readonly Regex ThinkInlineRegex = new(@"\[think\][^\n]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
