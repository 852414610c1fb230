namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Totals token usage per round and across the turn; a round's usage is counted once, at commit.
/// </summary>
internal sealed class TokenUsageAccumulator
{
    // Sums of the committed rounds; null while no round delivered usage.
    private long? _committedInput;
    private long? _committedOutput;
    private long? _committedTotal;
    // Usage of the round in flight.
    private long? _roundInput;
    private long? _roundOutput;
    private long? _roundTotal;

    // A delivery replaces the running round total — it is never added on top.
    public void RecordChunkUsage(long? input, long? output, long? total)
    {
        // A delivery without input and output counts is ignored, so it never erases an earlier
        // report.
        if (input is null && output is null) return;
        _roundInput = input;
        _roundOutput = output;
        _roundTotal = total;
    }

    // Commits the in-flight round and returns it; null fields when the round delivered no usage.
    public (long? Input, long? Output, long? Total) CommitRound()
    {
        // Captured before the reset so the caller gets this round's own figures.
        var round = (_roundInput, _roundOutput, _roundTotal);
        _committedInput = Add(_committedInput, _roundInput);
        _committedOutput = Add(_committedOutput, _roundOutput);
        _committedTotal = Add(_committedTotal, _roundTotal);
        // Leaves the next round starting empty; committing twice adds nothing the second time.
        _roundInput = _roundOutput = _roundTotal = null;
        return round;
    }

    /// <summary>Committed rounds + the in-flight one; null when the provider delivered nothing throughout the turn.</summary>
    public long? InputTokens => Add(_committedInput, _roundInput);
    /// <summary>
    /// Example: committed 100 plus an in-flight 40 reads as 140; neither counted yet reads as null.
    /// </summary>
    public long? OutputTokens => Add(_committedOutput, _roundOutput);
    public long? TotalTokens => Add(_committedTotal, _roundTotal);

    /// <summary>
    /// Null only when both sides are null; a single known side counts as if the other were zero.
    /// </summary>
    private static long? Add(long? first, long? second) =>
        first is null && second is null ? null : (first ?? 0L) + (second ?? 0L);
}
