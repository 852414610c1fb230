using System.Threading.Channels;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Progress sink that writes every event into a channel, which the stream route reads and sends
/// as NDJSON lines. Events written after the channel completed are dropped.
/// </summary>
internal sealed class ChannelProgressSink(ChannelWriter<ProgressEvent> writer) : IProgressChannel
{
    public ValueTask WriteAsync(ProgressEvent evt, CancellationToken ct = default)
    {
        writer.TryWrite(evt);
        return ValueTask.CompletedTask;
    }
}
