using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using ModelContextProtocol.Client;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using CyneRex.AI.Orchestrator.Models;
using OrchestratorProviderOptions = CyneRex.AI.Orchestrator.Configuration.ProviderOptions;

namespace CyneRex.AI.Orchestrator;

public partial class AIOrchestrator
{
    // ─── AiCube per-run context ─────────────────────────────────────────────

    /// <summary>
    /// Builds the "# THIS RUN" section appended to the AiCube system prompt: which task id and
    /// which browser instance id this run belongs to, plus the log language it must write its
    /// reports in. Returns an empty string when there is nothing new to add (no task id and no
    /// instance id and no log language), so callers can safely unconditionally concatenate.
    /// </summary>
    internal static string BuildAiCubeRunContext(
        string? taskId,
        int instanceId,
        string? logLanguage = null,
        string? userMessage = null)
    {
        // All three inputs must be absent for the empty result. A task id alone, or a log language
        // alone, still produces the section and its instance paragraph.
        if (string.IsNullOrEmpty(taskId) && instanceId <= 0 && string.IsNullOrEmpty(logLanguage))
            return string.Empty;

        // The leading blank line keeps the heading apart from whatever prompt text it is appended
        // to.
        var sb = new StringBuilder("\n\n# THIS RUN\n");
        if (!string.IsNullOrEmpty(taskId))
            sb.Append("Your task id: ").Append(taskId).Append(".\n");

        // An instanceId of zero or below is treated as no bound browser, matching the guard above
        // and the InstanceIdDataKey rule in ApplyPerTurnKernelState.
        sb.Append(instanceId > 0
            ? $"Your browser's instanceId (port): {instanceId}. Pass instanceId={instanceId} to every tool " +
              $"that takes it. Any other instanceId is another task's browser — never touch it, " +
              $"never list or probe other instances. The orchestrator rewrites a wrong instanceId to yours " +
              $"anyway. Your browser ALREADY RUNS — do not call StartBrowser on your own initiative; " +
              $"call it only when the task text explicitly asks to (re)start a browser. " +
              $"StartBrowser RESTARTS this task's browser with the project's profile (old tabs are gone) and returns its NEW instanceId — use that id from then on. " +
              $"If your browser stops responding, report FAILURE instead of restarting it on your own."
            : "No browser instance is bound to this run. If the task needs a browser, call StartBrowser: " +
              "the browser it starts becomes this run's own instance and later browser tools are routed to it " +
              "automatically (omit instanceId or pass 0). Never pass an instanceId you discovered yourself — " +
              "other instances belong to other tasks.");

        // Always state a concrete language: when no logLanguage was ordered ("auto") infer it from
        // the task text instead of leaving the model to guess.
        sb.Append("\nLog language: ").Append(ResolveLogLanguage(logLanguage, userMessage)).Append(
            ". Write all narration, step notes, and the final report in this language.");
        return sb.ToString();
    }

    /// <summary>
    /// Resolves the run's log language from the ordered <paramref name="logLanguage"/>, falling
    /// back to the task text when the order is <c>null</c>, empty, or "auto".
    /// Detection: any Cyrillic letter → Russian; any CJK ideograph (中文) → Chinese; else English.
    /// </summary>
    internal static string ResolveLogLanguage(string? logLanguage, string? userMessage)
    {
        return ResolveLogLanguageCode(logLanguage, userMessage) switch
        {
            "ru" => "Russian",
            "zh" => "Chinese (中文)",
            _ => "English"
        };
    }

    /// <summary>
    /// Returns the ISO-639-1 code of the run's resolved log language: <c>"ru"</c>, <c>"zh"</c>,
    /// or <c>"en"</c>. Same resolution rules as <see cref="ResolveLogLanguage"/> but never null —
    /// unrecognised ordered values or detection failures fall back to English.
    /// </summary>
    internal static string ResolveLogLanguageCode(string? logLanguage, string? userMessage)
    {
        // An explicit order wins over detection even when it is unknown: "fr" skips detection and
        // then falls to "en" below. Only null, blank or "auto" looks at the message text.
        var resolved = string.IsNullOrWhiteSpace(logLanguage) || logLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? DetectLanguageCode(userMessage)
            : logLanguage.Trim().ToLowerInvariant();

        // Only "ru" and "zh" survive; every other code, including detector output of "en", maps to
        // "en", so callers can rely on exactly three values.
        return resolved switch
        {
            "ru" => "ru",
            "zh" => "zh",
            _ => "en"
        };
    }

    /// <summary>
    /// Returns a short imperative instruction to append to the task/user message so the model
    /// writes all narration and the final report in the resolved log language. Uses the resolved
    /// ISO code (after auto-detection from the message body) so language switching follows the
    /// actual text, not the request parameter.
    /// </summary>
    internal static string LogLanguageDirective(string? logLanguage, string? userMessage)
    {
        return ResolveLogLanguageCode(logLanguage, userMessage) switch
        {
            "ru" => LogLanguageDirectiveRu,
            "zh" => LogLanguageDirectiveZh,
            _ => LogLanguageDirectiveEn
        };
    }

    /// <summary>ISO-639-1 detector: Cyrillic → "ru", CJK ideographs → "zh", else "en".</summary>
    private static string DetectLanguageCode(string? text)
    {
        // Cyrillic is checked first, so a message mixing Russian and Chinese resolves to "ru".
        if (ContainsCyrillic(text)) return "ru";
        if (ContainsCJK(text)) return "zh";
        return "en";
    }

    /// <summary>
    /// Builds the reply used when the step limit was hit: the step-limit notice in the task's
    /// language, then the partial reply with its trailing verdict line removed, then a forced
    /// <c>RESULT: FAILURE</c>. When the partial reply carries no content, the notice stands alone.
    /// </summary>
    internal static string ApplyStepLimitVerdict(string partialReply, string? userMessage)
    {
        // This notice only distinguishes Cyrillic from everything else, so a Chinese task gets the
        // English notice even though the log language resolves to Chinese.
        var notice = ContainsCyrillic(userMessage) ? StepLimitNoticeRu : StepLimitNoticeEn;
        // The model's own verdict line is removed so the reply never ends with two verdicts, one
        // of them possibly SUCCESS, before the forced FAILURE.
        var body = StripVerdictLine(partialReply);
        return string.IsNullOrWhiteSpace(body)
            ? notice + "\n" + VerdictFailure
            : notice + "\n\n" + body + "\n" + VerdictFailure;
    }

    /// <summary>
    /// Best-effort disposal for a one-shot session: removes the kernel from the session cache,
    /// disposes the session through the kernel factory and drops its per-session lock.
    /// A failure to dispose must not mask the action result, hence the warning-only catch.
    /// </summary>
    private async System.Threading.Tasks.Task DisposeOneShotSessionAsync(string sessionId)
    {
        try
        {
            // Removal from the cache comes before disposal, so no new turn can pick up a kernel
            // that is being torn down.
            _sessionCache.Remove(sessionId);
            await _kernelFactory.DisposeSessionAsync(sessionId).ConfigureAwait(false);
            // Drop the per-session lock too — the session no longer exists, so its
            // SemaphoreSlim would otherwise grow the dictionary by one entry forever.
            _sessionLocks.TryRemove(sessionId, out _);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Session {SessionId}: failed to dispose one-shot AI action session.", sessionId);
        }
    }

    /// <summary>
    /// Returns the model reply with a trailing <c>RESULT: …</c> verdict line removed.
    /// </summary>
    internal static string StripVerdictLine(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return string.Empty;
        // Line endings are normalised and trailing whitespace is dropped before splitting, so a
        // verdict followed by blank lines or CRLF still counts as the last line. Only that one
        // line is checked; a verdict earlier in the text is kept.
        var lines = reply.Replace("\r\n", "\n").TrimEnd().Split('\n');
        var last = lines.Length - 1;
        // The prefix match ignores case and leading indentation, so "  result: success" is
        // stripped too. Any text after the prefix on that line goes with it.
        if (last >= 0 && lines[last].TrimStart().StartsWith(VerdictPrefix, StringComparison.OrdinalIgnoreCase))
            return string.Join("\n", lines, 0, last).TrimEnd();
        return string.Join("\n", lines).TrimEnd();
    }

    /// <summary>
    /// Number of sessions with a turn currently in flight. Snapshot diagnostic only.
    /// </summary>
    internal int ActiveSessionCount => _activeSessions.Count;

    /// <summary>
    /// Number of sessions with an entry in the per-session serialization-lock dictionary.
    /// Snapshot diagnostic only.
    /// </summary>
    internal int SessionLockCount => _sessionLocks.Count;

    /// <summary>
    /// Returns the reply used when a continuation references a session that no longer lives
    /// in the orchestrator's cache, in the language of the user's message.
    /// </summary>
    internal static string StaleContinuationReplyFor(string? userMessage) =>
        ContainsCyrillic(userMessage) ? StaleContinuationReplyRu : StaleContinuationReplyEn;

    /// <summary>
    /// Returns the locale-aware descriptive suffix appended to the text-only fallback
    /// note when the model rejected the image payload. This method only picks the
    /// locale and substitutes the <paramref name="reason"/> placeholder.
    /// </summary>
    internal static string ImageRejectedNoteFor(string? userMessage, string reason) =>
        string.Format(ContainsCyrillic(userMessage) ? ImageRejectedNoteRu : ImageRejectedNoteEn, reason);

    /// <summary>
    /// Extracts the rejection reason from the exception raised when the image payload was
    /// refused: the last non-empty line of the message, or the exception type name when the
    /// message is empty. Capped at 300 characters.
    /// </summary>
    internal static string ImageRejectionReason(Exception ex)
    {
        var source = (ex.Message ?? string.Empty).Trim();
        var lines = source.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // The last line is used because provider errors usually put the specific reason at the
        // end. A message of only whitespace falls back to the exception type name.
        var reason = lines.Length > 0 ? lines[^1].Trim() : ex.GetType().Name;
        // The result is at most 301 characters: 300 plus the ellipsis.
        return reason.Length <= 300
            ? reason
            : reason[..300] + "…";
    }

    /// <summary>
    /// Returns the locale-aware reply surfaced when the per-turn iteration cap fires and no
    /// model reply accompanies the forced termination.
    /// </summary>
    internal static string IterationCapFallbackReplyFor(string? userMessage) =>
        ContainsCyrillic(userMessage) ? IterationCapFallbackReplyRu : IterationCapFallbackReplyEn;

    /// <summary>True when the text holds any character of the Cyrillic block.</summary>
    private static bool ContainsCyrillic(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var c in s)
        {
            // The range U+0400 to U+04FF is the basic Cyrillic block only; letters from the
            // supplement blocks do not count.
            if (c >= '\u0400' && c <= '\u04FF')
                return true;
        }
        return false;
    }

    /// <summary>True when the text holds any CJK unified ideograph.</summary>
    private static bool ContainsCJK(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var c in s)
        {
            // The range U+4E00 to U+9FFF covers the unified ideographs only; kana, Hangul and
            // extension blocks are not matched, so Japanese kana-only text resolves to "en".
            if (c >= '\u4E00' && c <= '\u9FFF')
                return true;
        }
        return false;
    }

    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeSessions = new();
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionLocks = new();

    /// <summary>
    /// Returns true when the message, without surrounding whitespace and trailing punctuation,
    /// is one of the known continuation phrases.
    /// </summary>
    private static bool IsContinuationPhrase(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        // Trailing punctuation is stripped, so "continue!!" and "continue…" both match. Leading
        // punctuation and inner spacing are kept as typed.
        var trimmed = message.Trim().TrimEnd('.', '!', '?', ',', ';', ':', '…');
        // Long messages are rejected before the set lookup, so anything longer than
        // HistoryThreshold is never a continuation, whatever it says.
        if (trimmed.Length == 0 || trimmed.Length > HistoryThreshold) return false;
        return ContinuationPhrases.Contains(trimmed);
    }

    /// <summary>
    /// Removes any messages after the LAST user message in <paramref name="history"/> and
    /// returns how many were removed.
    /// </summary>
    private static int TrimMessagesAfterLastUserMessage(ChatHistory history)
    {
        int lastUserIdx = -1;
        for (int i = history.Count - 1; i >= 0; i--)
        {
            if (history[i].Role == AuthorRole.User)
            {
                lastUserIdx = i;
                break;
            }
        }
        // When no user message exists the history is left untouched and zero is reported.
        if (lastUserIdx < 0) return 0;
        int removed = 0;
        // Removal runs from the end, so the last user message itself is always kept. For example,
        // with Count 7 and lastUserIdx 4, two messages are removed.
        while (history.Count > lastUserIdx + 1)
        {
            history.RemoveAt(history.Count - 1);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Initializes a new orchestrator with the specified dependencies.
    /// </summary>
    public AIOrchestrator(
        OrchestratorSessionCache      sessionCache,
        IKernelFactory                kernelFactory,
        IMcpToolsLoader               mcpToolsLoader,
        ILogger<AIOrchestrator>?      logger = null,
        OrchestratorEventLog?         eventLog = null,
        PromptOptions?                prompts = null,
        AssistantOptions?             assistant = null,
        OrchestratorOptions?          orchestrator = null,
        OrchestratorProviderOptions?  provider = null)
    {
        _sessionCache   = sessionCache   ?? throw new ArgumentNullException(nameof(sessionCache));
        _kernelFactory  = kernelFactory  ?? throw new ArgumentNullException(nameof(kernelFactory));
        _mcpToolsLoader = mcpToolsLoader ?? throw new ArgumentNullException(nameof(mcpToolsLoader));
        _eventLog       = eventLog;
        // Subsystem options default to empty instances when none are supplied.
        _prompts      = prompts      ?? new PromptOptions();
        _assistant    = assistant    ?? new AssistantOptions();
        _orchestrator = orchestrator ?? new OrchestratorOptions();
        _provider     = provider     ?? new OrchestratorProviderOptions();
        _logger       = logger ?? NullLogger<AIOrchestrator>.Instance;
    }

    /// <summary>
    /// Processes a user message in the specified session and returns the final model reply.
    /// </summary>
    public async Task<string> HandleAsync(
        string             sessionId,
        string             userMessage,
        string             modelId,
        string?            token,
        string             serverEndpoint,
        bool               usesRotatingBearer,
        IEnumerable<string> mcpEndpoints,
        OrchestratorMode   mode,
        int                maxTokens = 0,
        double             temperature = 0,
        int                maxSteps = 0,
        string?            taskId = null,
        int                instanceId = 0,
        string?            uowId = null,
        string?            logLanguage = null,
        CancellationToken  ct = default)
    {
        // One semaphore per session id, created on first use, lets turns of different sessions run
        // in parallel while turns of the same session queue. Entries leave the dictionary only
        // through DisposeOneShotSessionAsync.
        var sessionLock = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
        // The wait happens outside the try, so a cancelled wait never reaches the Release in
        // finally and cannot over-release the semaphore.
        await sessionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await HandleCoreAsync(
                sessionId, userMessage, modelId, token, serverEndpoint, usesRotatingBearer,
                mcpEndpoints, mode, maxTokens, temperature, maxSteps,
                NullProgressChannel.Instance, ct, null, taskId, instanceId, uowId,
                logLanguage).ConfigureAwait(false);
        }
        finally
        {
            sessionLock.Release();
        }
    }

    /// <summary>
    /// Streaming overload that writes progress events to <paramref name="progress"/> and
    /// accepts optional <paramref name="seedMessages"/> for the session's history.
    /// Turns of one session are serialized by the per-session lock.
    /// </summary>
    public async Task<string> HandleStreamAsync(
        string                 sessionId,
        string                 userMessage,
        string                 modelId,
        string?                token,
        string                 serverEndpoint,
        bool                   usesRotatingBearer,
        IEnumerable<string>    mcpEndpoints,
        OrchestratorMode       mode,
        int                    maxTokens,
        double                 temperature,
        IProgressChannel       progress,
        CancellationToken      ct = default,
        IEnumerable<SeedMessageDto>? seedMessages = null,
        int                    maxSteps = 0,
        string?                taskId = null,
        int                    instanceId = 0,
        string?                uowId = null,
        string?                logLanguage = null)
    {
        // This shares the same lock dictionary as HandleAsync, so a streaming turn and a plain
        // turn on one session also serialise against each other.
        var sessionLock = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
        await sessionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await HandleCoreAsync(
                sessionId, userMessage, modelId, token, serverEndpoint, usesRotatingBearer,
                mcpEndpoints, mode, maxTokens, temperature, maxSteps, progress, ct, seedMessages,
                taskId, instanceId, uowId, logLanguage).ConfigureAwait(false);
        }
        finally
        {
            sessionLock.Release();
        }
    }

    /// <summary>
    /// Shows the model the rendered diagram images in one extra streamed pass. On success the
    /// image message is replaced by a stub and the pass's reply and token counts are returned;
    /// when the model refuses the images the stub is written too and the rejection reason is
    /// returned instead, so the caller keeps the text-only answer.
    /// </summary>
    private async Task<(string? Reply, long? PromptTokens, long? CompletionTokens, long? TotalTokens, string? RejectionReason)> RunDiagramImagePassAsync(
        IChatCompletionService          chatService,
        Kernel                          kernel,
        ChatHistory                     history,
        OpenAIPromptExecutionSettings   settings,
        IReadOnlyList<DiagramImage>     images,
        IProgressChannel                progress,
        string                          sessionId,
        CancellationToken               ct)
    {
        var message = DiagramImageFilter.BuildUserMessage(images);
        history.Add(message);
        var totalBytes = images.Sum(i => i.Bytes.Length);
        _logger.LogInformation(
            "Session {SessionId}: showing the model {Count} diagram render(s), {Bytes} bytes total.",
            sessionId, images.Count, totalBytes);
        _eventLog?.Log(sessionId, new
        {
            Timestamp    = DateTimeOffset.UtcNow,
            Event        = "diagram_pass",
            Count        = images.Count,
            Bytes        = totalBytes,
            Descriptions = images.Select(i => i.Description).ToArray(),
        });

        try
        {
            var (reply, promptTokens, completionTokens, totalTokens) = await StreamWithLlmThinkingAsync(
                    chatService, kernel, history, settings, progress, sessionId, ct)
                .ConfigureAwait(false);
            // On success the image message is replaced by a stub, so later rounds do not resend
            // the image bytes. The true flag records that the model saw them.
            DiagramImageFilter.ReplaceWithStub(history, message, images, true);
            return (reply, promptTokens, completionTokens, totalTokens, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The stub is written on failure as well, so the refused image payload does not stay
            // in the history and break the following requests.
            DiagramImageFilter.ReplaceWithStub(history, message, images, false);
            _logger.LogWarning(ex,
                "Session {SessionId}: the model would not accept the diagram render, keeping the text-only answer. Set Orchestrator:SendDiagramImagesToModel=false to stop attempting this.",
                sessionId);
            return (null, null, null, null, ImageRejectionReason(ex));
        }
    }

    /// <summary>
    /// Resets the per-turn kernel data: clears the iteration-cap flag, sets the localized
    /// iteration-cap fallback reply, fresh tool-call stats and counters, the session id, the
    /// step limit, the AiCube instance and unit-of-work ids, and the assistant read-only flag.
    /// </summary>
    private void ApplyPerTurnKernelState(
        Kernel           kernel,
        string           sessionId,
        string           userMessage,
        OrchestratorMode mode,
        int              maxSteps,
        int              instanceId,
        string?          uowId,
        bool             assistantReadOnly)
    {
        ProviderRequestInspector.BeginTurn(sessionId);
        // The flag is removed rather than set to false, so a cap hit in the previous turn cannot
        // leak into this one.
        kernel.Data.Remove(IterationCapHitDataKey);
        kernel.Data[IterationCapFallbackReplyDataKey] = IterationCapFallbackReplyFor(userMessage);
        // Each turn gets a fresh dictionary, so the tool statistics reflect only this turn.
        // Ordinal comparison keeps tool names that differ only in case as separate entries.
        kernel.Data[ToolCallStatsDataKey] = new Dictionary<string, (int Count, int Failed)>(StringComparer.Ordinal);
        kernel.Data[ConsecutiveDomTextDataKey] = 0;
        kernel.Data[CurrentStepDataKey] = 0;
        kernel.Data[SessionIdDataKey] = sessionId;

        // A maxSteps of zero or below means no limit, and the key is removed instead of being
        // stored as zero.
        if (maxSteps > 0)
            kernel.Data[MaxStepsDataKey] = maxSteps;
        else
            kernel.Data.Remove(MaxStepsDataKey);

        // The instance id is only bound in AiCube mode. In any other mode a stale value from an
        // earlier AiCube turn on the same kernel is cleared.
        if (mode == OrchestratorMode.AiCube && instanceId > 0)
            kernel.Data[InstanceIdDataKey] = instanceId;
        else
            kernel.Data.Remove(InstanceIdDataKey);

        if (mode == OrchestratorMode.AiCube && !string.IsNullOrEmpty(uowId))
            kernel.Data[UowIdDataKey] = uowId;
        else
            kernel.Data.Remove(UowIdDataKey);

        kernel.Data["AIOrchestrator.AssistantReadOnlyMode"] = assistantReadOnly;
    }

    /// <summary>Sums two optional token counts; null only when both are null.</summary>
    private static long? AddTokens(long? first, long? second)
    {
        if (!first.HasValue && !second.HasValue) return null;
        // Missing counts add as zero once either side is known. For example, 120 plus null gives
        // 120, and null plus null stays null.
        return first.GetValueOrDefault() + second.GetValueOrDefault();
    }

    /// <summary>Writes one model round's token usage to the event log when it is known.</summary>
    private void LogRoundUsage(
        string sessionId,
        int round,
        (long? PromptTokens, long? CompletionTokens, long? TotalTokens) roundUsage)
    {
        // The entry is skipped when both prompt and completion counts are unknown, even if a total
        // is present.
        if (!roundUsage.PromptTokens.HasValue && !roundUsage.CompletionTokens.HasValue) return;
        _eventLog?.Log(sessionId, new
        {
            Timestamp        = DateTimeOffset.UtcNow,
            Event            = "round_usage",
            SessionId        = sessionId,
            Round            = round,
            PromptTokens     = roundUsage.PromptTokens,
            CompletionTokens = roundUsage.CompletionTokens,
            TotalTokens      = roundUsage.TotalTokens,
        });
    }

    /// <summary>
    /// Reads the token counts from a provider usage object; when it carries none, tries its
    /// <c>Details</c> property instead.
    /// </summary>
    private static (long? PromptTokens, long? CompletionTokens, long? TotalTokens) ExtractTokenUsage(object usage)
    {
        // If any one of the three counts is found on the outer object, the Details property is
        // never consulted.
        var counts = ReadTokenCounts(usage);
        if (counts.PromptTokens is null && counts.CompletionTokens is null && counts.TotalTokens is null)
        {
            var details = usage.GetType().GetProperty("Details")?.GetValue(usage);
            if (details is not null)
                counts = ReadTokenCounts(details);
        }
        return counts;
    }

    /// <summary>
    /// Reads prompt, completion and total token counts by the property names the known
    /// usage types expose.
    /// </summary>
    private static (long? PromptTokens, long? CompletionTokens, long? TotalTokens) ReadTokenCounts(object usage)
    {
        var type = usage.GetType();

        // Property names are tried in order and the first one holding an int or long wins. A
        // property that exists but holds another type, or null, falls through to the next name.
        long? Get(params string[] names)
        {
            foreach (var name in names)
            {
                var property = type.GetProperty(name);
                if (property is null) continue;
                var value = property.GetValue(usage);
                if (value is int intValue) return intValue;
                if (value is long longValue) return longValue;
            }
            return null;
        }

        return (
            Get("InputTokenCount", "PromptTokens", "PromptTokenCount"),
            Get("OutputTokenCount", "CompletionTokens", "CompletionTokenCount"),
            Get("TotalTokenCount", "TotalTokens"));
    }

    /// <summary>
    /// True when the sentence starts with the think tag and has at least eight characters of
    /// content after it; <paramref name="clean"/> receives that content.
    /// </summary>
    private static bool IsThinkSentence(string sentence, out string clean)
    {
        if (sentence.StartsWith(ThinkTag, StringComparison.OrdinalIgnoreCase))
        {
            clean = sentence[ThinkTag.Length..].Trim();
            // The eight-character minimum keeps short fragments such as a bare tag or a couple of
            // words from counting as reasoning.
            return clean.Length >= MinLlmThinkingLength;
        }
        clean = string.Empty;
        return false;
    }

    /// <summary>
    /// Removes think blocks and think lines from the reply, then normalizes line endings,
    /// separator spacing and runs of blank lines.
    /// </summary>
    private static string RemoveThinkLines(string reply)
    {
        // Blank-line removal runs only when a think tag was present, so replies without one keep
        // their paragraph breaks. The normalisation steps below apply to every reply.
        if (reply.Contains(ThinkTag, StringComparison.OrdinalIgnoreCase))
        {
            reply = ThinkBlockRegex.Replace(reply, string.Empty);
            reply = ThinkInlineRegex.Replace(reply, string.Empty);
            var lines = reply.Split('\n');
            reply = string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l))).Trim();
        }
        reply = reply.Replace("\r\n", "\n");
        // This puts blank lines around a markdown rule so a line of dashes is not read as a setext
        // heading underline. The lookbehind skips rules that already have a blank line before
        // them.
        reply = Regex.Replace(reply, @"(?<!\n)\n(---+)\n", "\n\n$1\n\n");
        // Three or more newlines collapse to two. This runs after the separator step, which can
        // itself produce extra blank lines.
        reply = Regex.Replace(reply, @"\n{3,}", "\n\n");
        return reply.Trim();
    }

    /// <summary>
    /// Index of the first '.', '!' or '?' that is followed by a space, a newline or the end of
    /// the text; -1 when there is none.
    /// </summary>
    private static int FindSentenceBoundary(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '.' or '!' or '?')
            {
                var next = i + 1;
                // Requiring a following space, newline or end of text keeps decimals and dotted
                // names such as "3.5" or "file.txt" from ending a sentence. Punctuation followed
                // by a quote or a closing bracket is not a boundary.
                if (next >= text.Length || text[next] == ' ' || text[next] == '\n')
                    return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Emits a `llm_thinking` stage event so the client shows a progress entry while the
    /// orchestrator waits for model tokens.
    /// </summary>
    /// <param name="progress">Progress channel.</param>
    /// <param name="sessionId">Session id for client-side timeline filtering.</param>
    /// <param name="message">Short non-sensitive progress text shown in the client.</param>
    /// <param name="ct">Turn cancellation token.</param>
    private static Task EmitLlmThinkingAsync(
        IProgressChannel progress,
        string sessionId,
        string message,
        CancellationToken ct)
        => progress.WriteAsync(new ProgressEvent
            {
                Type      = "progress",
                Stage     = "llm_thinking",
                Message   = message,
                SessionId = sessionId,
                Timestamp = DateTimeOffset.UtcNow,
            }, ct).AsTask();

    private static Task EmitAgentStepAsync(
        IProgressChannel progress,
        string sessionId,
        Kernel kernel,
        int? maxSteps,
        string? modelText,
        CancellationToken ct)
    {
        var step = ResolveCurrentStep(kernel);
        return progress.WriteAsync(new ProgressEvent
        {
            Type = "progress",
            Stage = AgentStepStage,
            Message = "Agent step completed.",
            StepNumber = step,
            MaxSteps = maxSteps,
            Detail = AgentProgressText.Preview(AgentProgressText.RedactSecrets(modelText), 300),
            SessionId = sessionId,
            Timestamp = DateTimeOffset.UtcNow,
        }, ct).AsTask();
    }

    private static int ResolveCurrentStep(Kernel kernel)
    {
        // The step number is at least 1, so a missing, non-int or zero counter still reports step
        // 1.
        return kernel.Data.TryGetValue(CurrentStepDataKey, out var obj) && obj is int step && step > 0
            ? step
            : 1;
    }

    /// <summary>
    /// Collapses the per-tool call counts into a single totals tuple plus a
    /// human-readable "name×N" breakdown ordered by descending count then by
    /// name, so the string is stable.
    /// </summary>
    private static (int Total, int Failed, string Breakdown) SummarizeToolStats(
        Dictionary<string, (int Count, int Failed)> stats)
    {
        // Null or empty statistics give zeros and an empty breakdown rather than throwing.
        if (stats is null || stats.Count == 0)
        {
            return (0, 0, string.Empty);
        }

        int total = 0, failed = 0;
        foreach (var kv in stats) { total += kv.Value.Count; failed += kv.Value.Failed; }

        // Ordering by count and then by ordinal name makes the string deterministic. For example,
        // {b:2, a:2, c:5 with 1 failed} becomes "c×5(1 failed), a×2, b×2".
        var ordered = stats
            .OrderByDescending(kv => kv.Value.Count)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Value.Failed > 0
                ? $"{kv.Key}×{kv.Value.Count}({kv.Value.Failed} failed)"
                : $"{kv.Key}×{kv.Value.Count}");
        return (total, failed, string.Join(", ", ordered));
    }

    /// <summary>Truncates a chat-text or log fragment for a one-line preview.</summary>
    private static string PreviewText(string? text, int maxLen)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // CR and LF each become a space, so a CRLF turns into two spaces. Truncation then applies
        // to the replaced text, with an ellipsis added when it is cut.
        var trimmed = text.Replace('\n', ' ').Replace('\r', ' ');
        return trimmed.Length <= maxLen ? trimmed : trimmed[..maxLen] + "…";
    }
}
