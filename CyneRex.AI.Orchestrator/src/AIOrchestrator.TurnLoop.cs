/*
 * Runs one chat turn of the orchestrator from start to finish. HandleCoreAsync assembles the turn:
 * cancellation registration, history from the cache or from seeds, system prompt, tools and
 * settings. It calls StreamWithLlmThinkingAsync through the retry wrapper, then post-processes the
 * reply and logs usage. StreamWithLlmThinkingAsync reads the streamed chunks, splits them into
 * rounds at finish markers and emits progress events. Kernel.Data carries state between the two
 * methods and the tools: max steps, finish reason, stream interruption, iteration-cap hits and
 * tool statistics.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator;

public partial class AIOrchestrator
{
    /// <summary>MCP ports of the Android product (Project, Android, Runner); their presence selects the Droid prompts.</summary>
    private static readonly int[] DroidMcpPorts = { 6117, 6118, 6120 };

    /// <summary>
    /// Runs one turn: registers it for <see cref="Cancel"/>, gets the session kernel, loads the MCP
    /// tools once per kernel, sets the per-turn kernel state, builds the history (cache, seeds,
    /// prompt by mode), streams the model answer with retries, then applies the diagram pass,
    /// iteration-cap / step-limit rules and think-line removal, and stores the history.
    /// </summary>
    private async Task<string> HandleCoreAsync(
        string                        sessionId,
        string                        userMessage,
        string                        modelId,
        string?                       token,
        string                        serverEndpoint,
        bool                          usesRotatingBearer,
        IEnumerable<string>           mcpEndpoints,
        OrchestratorMode              mode,
        int                           maxTokens,
        double                        temperature,
        int                           maxSteps,
        IProgressChannel              progress,
        CancellationToken             ct,
        IEnumerable<SeedMessageDto>?  seedMessages,
        string?                       taskId,
        int                           instanceId,
        string?                       uowId,
        string?                       logLanguage)
    {
        // Linked to the caller's token, so either the caller or Cancel, through _activeSessions,
        // can stop the turn; it is disposed when the method exits.
        using var turnCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The indexer overwrites any earlier registration, so a second turn on the same session
        // becomes the one Cancel reaches.
        _activeSessions[sessionId] = turnCts;
        var turnCt = turnCts.Token;
        // A null endpoint list counts as empty.
        var endpoints = (mcpEndpoints ?? Array.Empty<string>()).ToList();
        ChatHistory? history = null;
        try
        {
            // A cached history always wins; seed messages are used only when the cache has
            // nothing.
            history = _sessionCache.Get(sessionId);
            if (history is null && seedMessages is not null)
            {
                history = new ChatHistory();
                foreach (var seed in seedMessages)
                {
                    // Seeds with roles other than user and assistant are dropped, and null content
                    // becomes an empty string.
                    if (string.Equals(seed.Role, "user", StringComparison.OrdinalIgnoreCase))
                        history.AddUserMessage(seed.Content ?? string.Empty);
                    else if (string.Equals(seed.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                        history.AddAssistantMessage(seed.Content ?? string.Empty);
                }
            }
            // A bare "continue" without anything to continue cannot be answered sensibly.
            if ((history is null || !history.Any(m => m.Role == AuthorRole.User)) && IsContinuationPhrase(userMessage))
                return StaleContinuationReplyFor(userMessage);

            // MaxSteps is left out of the event when no positive limit was given.
            await progress.WriteAsync(new ProgressEvent
            {
                Type = "progress",
                Stage = AgentStartStage,
                Message = "Agent started.",
                MaxSteps = maxSteps > 0 ? maxSteps : null,
                SessionId = sessionId,
                Timestamp = DateTimeOffset.UtcNow,
            }, turnCt).ConfigureAwait(false);

            var info = await _kernelFactory.GetOrRebuildKernelAsync(
                sessionId, modelId, token ?? string.Empty, serverEndpoint ?? string.Empty, usesRotatingBearer).ConfigureAwait(false);
            // The holder is repointed every turn, so tool calls report into this turn's channel
            // even on a reused kernel.
            info.ProgressHolder.Current = progress;
            var kernel = info.Kernel;

            // Agent and AiCube always get tools; Assistant gets them only when its tools mode is
            // not None.
            var toolsOn = mode != OrchestratorMode.Assistant || _assistant.ToolsMode != AssistantToolsMode.None;
            // Tools are imported once per kernel: a rebuilt kernel comes back without clients.
            if (toolsOn && info.McpClients is null && endpoints.Count > 0)
                info.McpClients = await _mcpToolsLoader.LoadAsync(kernel, endpoints, turnCt).ConfigureAwait(false);

            var assistantReadOnly = mode == OrchestratorMode.Assistant && _assistant.ToolsMode == AssistantToolsMode.ReadOnly;
            ApplyPerTurnKernelState(kernel, sessionId, userMessage, mode, maxSteps, instanceId, uowId, assistantReadOnly);

            // Still null when neither the cache nor the seeds produced a history.
            history ??= new ChatHistory();
            var systemPrompt = BuildSystemPrompt(mode, endpoints, taskId, instanceId, logLanguage, userMessage);
            // The system prompt is rebuilt every turn and replaces the old one in place, so a
            // change of mode or endpoints takes effect without growing the history.
            if (history.Count > 0 && history[0].Role == AuthorRole.System)
                history[0] = new ChatMessageContent(AuthorRole.System, systemPrompt);
            else
                history.Insert(0, new ChatMessageContent(AuthorRole.System, systemPrompt));

            if (_orchestrator.PruneLargeToolResults)
            {
                var (pruned, freed) = ToolResultHistoryPruner.Prune(history, _orchestrator.ToolResultPruneThresholdChars);
                if (pruned > 0)
                    _logger.LogInformation("Session {SessionId}: pruned {Count} old tool result(s), {Chars} chars.", sessionId, pruned, freed);
            }
            // Trimming runs before the new user message is added, so the current message is never
            // dropped.
            TrimHistory(history);
            // In AiCube mode the log-language directive is appended after a blank line.
            history.AddUserMessage(mode == OrchestratorMode.AiCube
                ? userMessage + "\n\n" + LogLanguageDirective(logLanguage, userMessage)
                : userMessage);
            // The history is stored, with the new user message, before the model runs.
            _sessionCache.Set(sessionId, history);

            // Values of zero or below fall back to defaults: maxTokens 0 gives DefaultMaxTokens,
            // and temperature 0 gives AssistantTemperature in Assistant mode and AgentTemperature
            // otherwise, so an exact 0 cannot be requested. Tool calling is left unset when tools
            // are off.
            var settings = new OpenAIPromptExecutionSettings
            {
                FunctionChoiceBehavior = toolsOn ? FunctionChoiceBehavior.Auto() : null,
                MaxTokens = maxTokens > 0 ? maxTokens : DefaultMaxTokens,
                Temperature = temperature > 0 ? temperature
                    : mode == OrchestratorMode.Assistant ? AssistantTemperature : AgentTemperature,
            };
            var chatService = kernel.GetRequiredService<IChatCompletionService>();

            string reply;
            long? promptTokens, completionTokens, totalTokens;
            // Repeats only after a 400 that TryBuildRetrySettings could answer with adjusted
            // settings; success breaks out and anything else propagates.
            while (true)
            {
                try
                {
                    (reply, promptTokens, completionTokens, totalTokens) = await WithRetryAsync(
                        () => StreamWithLlmThinkingAsync(chatService, kernel, history, settings, progress, sessionId, turnCt),
                        turnCt).ConfigureAwait(false);
                    break;
                }
                catch (HttpOperationException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
                {
                    // One retry without a parameter the model refused (a second refusal finds it already
                    // dropped and gets null); anything else is classified.
                    var retry = TryBuildRetrySettings(ex.ResponseContent ?? string.Empty, settings, modelId, sessionId);
                    if (retry is null)
                    {
                        var classified = ClassifyBadRequest(ex, modelId, sessionId);
                        if (classified is not null) throw classified;
                        throw;
                    }
                    // Messages from the refused attempt are removed so the retry starts again from
                    // the user message.
                    TrimMessagesAfterLastUserMessage(history);
                    settings = retry;
                }
            }

            // An empty reply whose finish reason is "length" means the token budget ran out, and
            // it is reported as a capability error instead of an empty answer.
            if (string.IsNullOrWhiteSpace(reply)
                && kernel.Data.TryGetValue(FinishReasonDataKey, out var finish)
                && string.Equals(finish?.ToString(), "length", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProviderCapabilityException(
                    OrchestratorErrorCodes.ModelOutputBudgetExhausted,
                    $"Model '{modelId}' spent its whole output budget ({settings.MaxTokens} tokens) without an answer. Raise MaxTokens or pick a different model.");
            }

            // Think lines are removed before the reply enters the history, so they never reach
            // later turns.
            reply = RemoveThinkLines(reply);
            history.AddAssistantMessage(reply);

            // Takes the images that tools queued during this turn for the optional second pass.
            var images = DiagramImageFilter.TakePending(kernel);
            if (images.Count > 0 && _orchestrator.SendDiagramImagesToModel)
            {
                var pass = await RunDiagramImagePassAsync(chatService, kernel, history, settings, images, progress, sessionId, turnCt)
                    .ConfigureAwait(false);
                // A rejected image keeps the first reply and appends a note; a non-empty second
                // reply replaces the first, and an empty one keeps it.
                if (pass.RejectionReason is not null)
                {
                    reply += ImageRejectedNoteFor(userMessage, pass.RejectionReason);
                }
                else if (!string.IsNullOrWhiteSpace(pass.Reply))
                {
                    reply = RemoveThinkLines(pass.Reply);
                    history.AddAssistantMessage(reply);
                }
                // The token counts of the image pass are added to those of the main rounds.
                promptTokens = AddTokens(promptTokens, pass.PromptTokens);
                completionTokens = AddTokens(completionTokens, pass.CompletionTokens);
                totalTokens = AddTokens(totalTokens, pass.TotalTokens);
            }

            if (kernel.Data.TryGetValue(IterationCapHitDataKey, out var capHit) && capHit is true)
            {
                await progress.WriteAsync(new ProgressEvent
                {
                    Type = "progress",
                    Stage = LimitReachedStage,
                    Message = "Step limit reached.",
                    StepNumber = ResolveCurrentStep(kernel),
                    MaxSteps = maxSteps > 0 ? maxSteps : MaxAutoInvocationAttempts,
                    SessionId = sessionId,
                    Timestamp = DateTimeOffset.UtcNow,
                }, turnCt).ConfigureAwait(false);
                // AiCube runs the reply through the step-limit verdict; the other modes keep a
                // non-empty reply and substitute a fallback only when it is empty.
                reply = mode == OrchestratorMode.AiCube
                    ? ApplyStepLimitVerdict(reply, userMessage)
                    : string.IsNullOrWhiteSpace(reply) ? IterationCapFallbackReplyFor(userMessage) : reply;
            }

            var stats = kernel.Data.TryGetValue(ToolCallStatsDataKey, out var statsObj)
                ? statsObj as Dictionary<string, (int Count, int Failed)>
                : null;
            var (toolCalls, toolFailures, breakdown) = SummarizeToolStats(stats!);
            _logger.LogInformation(
                "Session {SessionId}: turn done in {Mode} mode, {Tools} tool call(s) ({Failed} failed) {Breakdown}, tokens {Prompt}/{Completion}/{Total}: {Preview}",
                sessionId, mode, toolCalls, toolFailures, breakdown, promptTokens, completionTokens, totalTokens, PreviewText(reply, 200));
            // The event log is optional; without one, nothing is written.
            _eventLog?.Log(sessionId, new
            {
                Timestamp        = DateTimeOffset.UtcNow,
                Event            = "turn_complete",
                Mode             = mode.ToString(),
                ModelId          = modelId,
                ToolCalls        = toolCalls,
                ToolFailures     = toolFailures,
                ToolBreakdown    = breakdown,
                PromptTokens     = promptTokens,
                CompletionTokens = completionTokens,
                TotalTokens      = totalTokens,
                ReplyPreview     = PreviewText(reply, 300),
            });
            return reply;
        }
        catch (Exception) when (history is not null)
        {
            // A failed or cancelled round leaves no half tool exchange behind for the next turn.
            TrimMessagesAfterLastUserMessage(history);
            // Rethrowing with a bare throw keeps the original stack trace.
            throw;
        }
        finally
        {
            // Removes the entry only if it still holds this turn's source, so a newer turn
            // registered on the same session is left in place.
            _activeSessions.TryRemove(new KeyValuePair<string, CancellationTokenSource>(sessionId, turnCts));
            ProviderRequestInspector.EndTurn();
            // AiCube sessions live for one turn and are disposed after success and failure alike.
            if (mode == OrchestratorMode.AiCube)
                await DisposeOneShotSessionAsync(sessionId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Streams the model's answer (the kernel runs any tool calls in between), turning
    /// <c>[think]</c> sentences into <c>llm_thinking</c> events and completed tool rounds into
    /// <c>agent_step</c> events, and sums the token usage of all rounds.
    /// </summary>
    private async Task<(string Reply, long? PromptTokens, long? CompletionTokens, long? TotalTokens)> StreamWithLlmThinkingAsync(
        IChatCompletionService         chatService,
        Kernel                         kernel,
        ChatHistory                    history,
        OpenAIPromptExecutionSettings  settings,
        IProgressChannel               progress,
        string                         sessionId,
        CancellationToken              ct)
    {
        var usage = new TokenUsageAccumulator();
        var reply = new StringBuilder();
        var roundText = new StringBuilder();
        // pending holds text not yet split into sentences, roundText holds only the current round,
        // and reply holds the whole answer.
        var pending = new StringBuilder();
        var round = 0;
        var finishSeen = false;
        // Tells a failure before any chunk apart from one in the middle of the stream; the catch
        // blocks below branch on it.
        var received = false;
        IReadOnlyDictionary<string, object?>? lastMetadata = null;
        // Only an int stored under the max-steps key counts; anything else leaves maxSteps null.
        int? maxSteps = kernel.Data.TryGetValue(MaxStepsDataKey, out var ms) && ms is int m ? m : null;
        // Flags left by an earlier turn on the same kernel are cleared so that they describe only
        // this stream.
        kernel.Data.Remove(FinishReasonDataKey);
        kernel.Data.Remove(StreamInterruptedDataKey);

        await EmitLlmThinkingAsync(progress, sessionId, "Waiting for the model…", ct).ConfigureAwait(false);
        try
        {
            await foreach (var chunk in chatService.GetStreamingChatMessageContentsAsync(history, settings, kernel, ct).ConfigureAwait(false))
            {
                received = true;
                object? usageObj = null;
                object? finishObj = null;
                if (chunk.Metadata is not null)
                {
                    lastMetadata = chunk.Metadata;
                    chunk.Metadata.TryGetValue("Usage", out usageObj);
                    chunk.Metadata.TryGetValue("FinishReason", out finishObj);
                }
                var text = chunk.Content;

                // A chunk that is neither usage nor the end of a round after a finished round
                // means the kernel ran the tools and the next round started.
                if (finishSeen && usageObj is null && finishObj is null)
                {
                    // The finished round's usage is committed and logged, its text becomes an
                    // agent_step event, and a blank line separates the rounds in the reply.
                    var committed = usage.CommitRound();
                    LogRoundUsage(sessionId, ++round, committed);
                    await EmitAgentStepAsync(progress, sessionId, kernel, maxSteps, roundText.ToString(), ct).ConfigureAwait(false);
                    roundText.Clear();
                    pending.Clear();
                    if (reply.Length > 0) reply.Append("\n\n");
                    finishSeen = false;
                }
                if (usageObj is not null)
                {
                    var (input, output, total) = ExtractTokenUsage(usageObj);
                    usage.RecordChunkUsage(input, output, total);
                }
                if (finishObj is not null)
                {
                    kernel.Data[FinishReasonDataKey] = finishObj.ToString();
                    finishSeen = true;
                }
                // Usage and finish chunks may carry no text; they stop here after updating the
                // state.
                if (string.IsNullOrEmpty(text)) continue;

                reply.Append(text);
                roundText.Append(text);
                pending.Append(text);
                int boundary;
                while ((boundary = FindSentenceBoundary(pending.ToString())) >= 0 && boundary < pending.Length - 1)
                {
                    var sentence = pending.ToString(0, boundary + 1);
                    pending.Remove(0, boundary + 1);
                    // Only the sentence's last line is tested for a think marker.
                    sentence = sentence[(sentence.LastIndexOf('\n') + 1)..].Trim();
                    if (IsThinkSentence(sentence, out var clean))
                        await EmitLlmThinkingAsync(progress, sessionId, AgentProgressText.Preview(clean, 300), ct).ConfigureAwait(false);
                }
            }
        }
        catch (System.ClientModel.ClientResultException ex) when (!received)
        {
            // A streamed request fails on its first read, outside the connector's own mapping, so
            // it is mapped here the way the connector maps a plain request: status and body kept.
            throw new HttpOperationException(
                ex.Status == 0 ? null : (HttpStatusCode)ex.Status, ex.GetRawResponse()?.Content?.ToString(), ex.Message, ex);
        }
        catch (Exception ex) when (received && ex is not OperationCanceledException && ex is not ProviderCapabilityException)
        {
            // Marks the kernel so later steps can see that the stream broke mid-answer;
            // cancellation and capability errors pass through unchanged.
            kernel.Data[StreamInterruptedDataKey] = true;
            throw new ProviderCapabilityException(
                OrchestratorErrorCodes.ProviderStreamInterrupted,
                "The provider ended the answer stream before it was complete: " + ex.Message, ex);
        }

        // Whatever remained unsplit when the stream ended is checked as one last sentence.
        var tail = pending.ToString().Trim();
        if (IsThinkSentence(tail, out var lastThought))
            await EmitLlmThinkingAsync(progress, sessionId, AgentProgressText.Preview(lastThought, 300), ct).ConfigureAwait(false);
        // The last round is always committed, so the round count logged is one more than the
        // number of round changes detected.
        LogRoundUsage(sessionId, ++round, usage.CommitRound());

        var result = reply.ToString();
        LogResponseMetrics(sessionId, new ChatMessageContent(AuthorRole.Assistant, result) { Metadata = lastMetadata }, result);
        return (result, usage.InputTokens, usage.OutputTokens, usage.TotalTokens);
    }

    /// <summary>The system prompt of the mode: the Droid prompts when the turn names the Android MCP ports, the configured ones otherwise.</summary>
    private string BuildSystemPrompt(OrchestratorMode mode, IReadOnlyCollection<string> endpoints, string? taskId, int instanceId, string? logLanguage, string userMessage)
    {
        var droid = endpoints.Any(e => Uri.TryCreate(e, UriKind.Absolute, out var uri) && DroidMcpPorts.Contains(uri.Port));
        // AiCube ignores the Droid check and appends the run context to its configured prompt.
        return mode switch
        {
            OrchestratorMode.AiCube    => _prompts.AiCube + BuildAiCubeRunContext(taskId, instanceId, logLanguage, userMessage),
            OrchestratorMode.Assistant => droid ? AssistantDroidSystemPrompt : _prompts.Assistant,
            _                          => droid ? AgentDroidSystemPrompt : _prompts.Agent,
        };
    }

    /// <summary>
    /// Above <see cref="HistoryThreshold"/> messages the oldest are dropped (the system prompt
    /// stays) down to <see cref="HistoryTargetCount"/>, so that the kept part starts at a user message.
    /// </summary>
    private static void TrimHistory(ChatHistory history)
    {
        // At or below the threshold, nothing is removed.
        if (history.Count <= HistoryThreshold) return;
        // Index of the first removable message: 1 when a system prompt leads, else 0.
        var first = history.Count > 0 && history[0].Role == AuthorRole.System ? 1 : 0;
        // Removal goes on past the target until a user message comes first, so the kept count can
        // end below HistoryTargetCount; when no user message is left, everything after the system
        // prompt goes.
        while (history.Count > first && (history.Count > HistoryTargetCount || history[first].Role != AuthorRole.User))
            history.RemoveAt(first);
    }
}
