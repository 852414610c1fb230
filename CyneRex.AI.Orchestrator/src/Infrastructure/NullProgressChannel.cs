/*
 * A single shared progress channel that discards every event, with writes that complete
 * synchronously.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

internal sealed class NullProgressChannel : IProgressChannel
{
    public static readonly NullProgressChannel Instance = new();
    /// <summary>
    /// Private so that Instance is the only one.
    /// </summary>
    private NullProgressChannel() { }

    public ValueTask WriteAsync(ProgressEvent evt, CancellationToken ct = default) => ValueTask.CompletedTask;
}
