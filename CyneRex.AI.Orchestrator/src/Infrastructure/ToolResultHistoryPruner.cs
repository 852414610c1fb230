using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Result of one pruning pass — how many tool results were replaced and how
/// many characters the replaced bodies held.
/// </summary>
internal readonly struct PruneReport
{
    public PruneReport(int prunedCount, long freedChars, IReadOnlyList<PrunedResult> items)
    {
        PrunedCount = prunedCount;
        FreedChars = freedChars;
        Items = items;
    }

    public int PrunedCount { get; }

    public long FreedChars { get; }

    public IReadOnlyList<PrunedResult> Items { get; }

    public void Deconstruct(out int prunedCount, out long freedChars)
    {
        prunedCount = PrunedCount;
        freedChars = FreedChars;
    }
}

/// <summary>One pruned tool result: which function produced it and how big it was.</summary>
internal readonly record struct PrunedResult(string Function, int Chars);

/// <summary>
/// Replaces oversized tool-call results in an accumulated <see cref="ChatHistory"/>
/// with a short marker, so one huge <c>GetDomText</c>/<c>GetTable</c> response does
/// not ride along through every remaining turn.
/// </summary>
/// <remarks>
/// <para>
/// Background: in MCP/providerside-tool mode the whole user-visible tool-calling
/// loop happens inside a single <see cref="IChatCompletionService.GetChatMessageContentsAsync(ChatHistory, PromptExecutionSettings?, Kernel?, CancellationToken)"/>
/// call, so nothing is persisted between messages. Without pruning, a 38 KB DOM
/// dump from turn 4 is re-sent (input tokens) on every one of turns 5–20.
/// </para>
/// <para>
/// Pruning is <em>lossless for the model</em>: the tool/function-call sequence and
/// the assistant's reasoning over it are untouched — only the bulky tool
/// <em>response body</em> is replaced. If the model later needs the raw data it
/// can re-invoke the tool, exactly as it does in non-MCP mode where each turn is
/// a fresh call and never carries stale tool results.
/// </para>
/// <para>
/// Only <c>FunctionResultContent</c> in tool-role messages is eligible. Function
/// <em>calls</em> and user/assistant prose stay intact.
/// </para>
/// </remarks>
internal static class ToolResultHistoryPruner
{
    /// <summary>Prefix of the marker that replaces a pruned result. Also the idempotency sentinel.</summary>
    internal const string MarkerPrefix = "[Result of ";

    /// <summary>
    /// Prunes one history in place.
    /// </summary>
    /// <param name="history">The history to prune. Mutated in place.</param>
    /// <param name="thresholdChars">Results longer than this are replaced. <c>&lt;= 0</c> disables pruning.</param>
    public static PruneReport Prune(ChatHistory history, int thresholdChars)
    {
        // A zero or negative threshold leaves the history untouched and returns an empty report.
        if (thresholdChars <= 0)
            return new PruneReport(0, 0L, Array.Empty<PrunedResult>());

        var prunedCount = 0;
        var freed = 0L;
        var decisions = new List<PrunedResult>();

        // Items are swapped by index inside each message, which leaves the history's own list
        // unmodified during enumeration.
        foreach (var msg in history)
        {
            if (msg.Role != AuthorRole.Tool)
                continue;

            // Track the original body of the most recent pruned result, and the
            // function that produced it.
            string? replacedWith = null;
            string? lastFunction = null;

            for (var i = 0; i < msg.Items.Count; i++)
            {
                // Only function results are replaced; calls and text items in the same message are
                // kept.
                if (msg.Items[i] is not FunctionResultContent result)
                    continue;

                var body = result.Result?.ToString();
                if (!NeedsPruning(body, thresholdChars))
                    continue;

                // FunctionName, PluginName and CallId are preserved so the result still pairs with
                // its call.
                msg.Items[i] = new FunctionResultContent(
                    result.FunctionName,
                    result.PluginName,
                    result.CallId,
                    Marker(result.FunctionName, body!.Length));

                prunedCount++;
                freed += body!.Length;
                decisions.Add(new PrunedResult(result.FunctionName ?? "(unknown)", body.Length));
                replacedWith = body;
                lastFunction = result.FunctionName;
            }

            // ChatMessageContent.Content mirrors the last text-ish item; normalise it
            // too so any OpenAI-connector path (which reads Content) sees the same
            // truncation rather than the raw body.
            if (NeedsPruning(msg.Content, thresholdChars))
            {
                // If Content is the same body just replaced as an item, it is not counted again,
                // so freed chars and count are not doubled.
                var contentEqualsLastReplacement = replacedWith is not null
                    && msg.Content == replacedWith;

                if (!contentEqualsLastReplacement)
                {
                    freed += msg.Content!.Length;
                    decisions.Add(new PrunedResult("(content)", msg.Content.Length));
                    prunedCount++;
                }
                // Content reuses the function name only when it mirrors a pruned item; otherwise
                // the marker says "a tool call".
                msg.Content = Marker(contentEqualsLastReplacement ? lastFunction : null, msg.Content!.Length);
            }
        }

        return new PruneReport(prunedCount, freed, decisions);
    }

    /// <summary>
    /// Text that already starts with the marker is skipped, so pruning the same history twice
    /// changes nothing more.
    /// </summary>
    private static bool NeedsPruning(string? text, int thresholdChars)
        => !string.IsNullOrEmpty(text)
        && text.Length > thresholdChars
        && !text.StartsWith(MarkerPrefix, StringComparison.Ordinal);

    private static string Marker(string? functionName, int originalChars)
        => $"{MarkerPrefix}{(string.IsNullOrEmpty(functionName) ? "a tool call" : functionName)} omitted from history ({originalChars} chars). Call the tool again if you need this data.]";
}
