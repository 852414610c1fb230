using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Auto function invocation filter that marks the <see cref="ApiKeyHolder"/> as continuing
/// the turn before passing the invocation on.
/// </summary>
internal sealed class QuotaContinuationFilter : IAutoFunctionInvocationFilter
{
    /// <summary>
    /// Shared by every invocation in the session's kernel.
    /// </summary>
    private readonly ApiKeyHolder _holder;

    public QuotaContinuationFilter(ApiKeyHolder holder)
    {
        _holder = holder ?? throw new ArgumentNullException(nameof(holder));
    }

    public Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        // Marked before next runs, so the mark is in place even when a later filter or the tool
        // throws.
        _holder.MarkContinuation();
        return next(context);
    }
}
