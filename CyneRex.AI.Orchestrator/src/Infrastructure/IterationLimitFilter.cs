using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Stops auto-invocation once the model has issued <see cref="_maxIterations"/> requests, instead of letting it spin on
/// tool calls forever. The cap is read from the Kernel data per run; the configured value is the fallback when the run
/// doesn't pass one.
///
/// At the cap the filter stops further tool calls and substitutes a short prose result, so the model turns that into
/// its final answer. The phrasing tells the user they may reply "continue", after which the model re-reads project
/// state before redoing anything.
/// </summary>
internal sealed class IterationLimitFilter : IAutoFunctionInvocationFilter
{
    private readonly int _maxIterations;
    private readonly ILogger _logger;

    public IterationLimitFilter(int maxIterations, ILogger logger)
    {
        // A non-positive cap would stop the loop at once, so it is refused when the filter is
        // built.
        if (maxIterations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxIterations));
        }
        _maxIterations = maxIterations;
        _logger = logger;
    }

    public async Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
    {
        await next(context).ConfigureAwait(false);

        // Per-run override, else configured value.
        var limit = context.Kernel.Data.TryGetValue(AIOrchestrator.MaxStepsDataKey, out var stored) && stored is int configured && configured > 0
            ? configured
            : _maxIterations;

        // RequestSequenceIndex counts model replies inside one auto-invocation loop; +1 turns it into a request count.
        if (context.RequestSequenceIndex + 1 >= limit)
        {
            _logger.LogWarning(
                "Auto-invocation iteration limit reached (limit={Limit}, lastFunction={Plugin}.{Function}). Stopping further tool calls.",
                limit, context.Function.PluginName, context.Function.Name);

            // The wording may be overridden via KernelData.
            var fallback = context.Kernel.Data.TryGetValue(AIOrchestrator.IterationCapFallbackReplyDataKey, out var override_) && override_ is string custom && !string.IsNullOrEmpty(custom)
                ? custom
                : AIOrchestrator.IterationCapFallbackReplyRu;
            context.Result = new FunctionResult(context.Function, fallback);
            // Lets the caller tell a capped reply apart from a normal final answer.
            context.Kernel.Data[AIOrchestrator.IterationCapHitDataKey] = true;
            // Stops the loop, so the substituted text becomes what the model answers from.
            context.Terminate = true;
        }
    }
}
