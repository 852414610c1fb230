/*
 * Asynchronous sink for progress events, with an optional cancellation token.
 */
using ModelContextProtocol.Client;

namespace CyneRex.AI.Orchestrator.Infrastructure.Interfaces
{
    public interface IProgressChannel
    {
        System.Threading.Tasks.ValueTask WriteAsync(ProgressEvent evt, System.Threading.CancellationToken ct = default);
    }
}
