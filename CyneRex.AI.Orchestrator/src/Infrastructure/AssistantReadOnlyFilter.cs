using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// The read-only guard: while <c>AIOrchestrator.AssistantReadOnlyMode</c> is true in the kernel
/// data, only reading tools (<c>get_*</c>, <c>find_*</c>, <c>list_*</c>, <c>read_*</c>,
/// <c>parse_*</c>, <c>regex_*</c>, in snake or Pascal case) run; any other call is refused without
/// invoking the tool and the model gets the refusal as the tool result.
/// </summary>
internal sealed class AssistantReadOnlyFilter(ILogger logger) : IAutoFunctionInvocationFilter
{
    private static readonly string[] ReadPrefixes = { "get", "find", "list", "read", "parse", "regex" };

    public Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
    {
        if (!(context.Kernel.Data.TryGetValue("AIOrchestrator.AssistantReadOnlyMode", out var flag) && flag is true)
            || IsReadOnlyTool(context.Function.Name))
        {
            return next(context);
        }

        logger.LogWarning("Read-only mode: refused {Plugin}.{Function}.", context.Function.PluginName, context.Function.Name);
        context.Result = new FunctionResult(context.Function,
            $"Refused: '{context.Function.Name}' changes state and the assistant is in read-only mode. " +
            "Only get_*, find_*, list_*, read_*, parse_* and regex_* tools may run here; tell the user to switch to Agent mode for changes.");
        return Task.CompletedTask;
    }

    internal static bool IsReadOnlyTool(string functionName)
    {
        var name = functionName.Replace("_", string.Empty);
        return ReadPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
