using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Enforces session-level browser instance binding.
///
/// The session's current browser id lives in the Kernel data; tools that declare an <c>instanceId</c> parameter
/// receive it here instead of trusting whatever literal the model wrote into the call. The filter also re-reads
/// StartBrowser results, so the binding follows the session when a fresh browser is bound.
/// </summary>
internal sealed class InstanceBindingFilter(ILogger logger) : IAutoFunctionInvocationFilter
{
    internal const string InstanceIdParameterName = "instanceId";

    // A failed StartBrowser body carries "[currentInstanceId=NNN]" — the browser this session already holds.
    private static readonly Regex FailedStartCurrentInstanceId = new(@"\[currentInstanceId=(\d+)\]", RegexOptions.Compiled);

    private readonly ILogger _logger = logger;

    public async Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
    {
        // The pin always happens when TryPin returns true; only the warning depends on the model
        // having written a different nonzero id.
        if (TryPin(context.Kernel, context.Function, context.Arguments, out var boundId, out var rejectedId) && rejectedId is not null)
        {
            _logger.LogWarning(
                "Tool call {Plugin}.{Function} passed instanceId={Passed}, which is not this task's instance — rewritten to {Bound}.",
                context.Function.PluginName, context.Function.Name, rejectedId.Value, boundId);
        }

        await next(context).ConfigureAwait(false);

        // Runs after the call, since the new binding comes from StartBrowser's result.
        TryRebindStartedBrowser(context);
    }

    /// <summary>
    /// Overrides the model-supplied instanceId with the session's bound one, when the session has one and the tool
    /// takes one. Returns false when there is nothing to pin to or nothing to pin.
    /// </summary>
    internal static bool TryPin(Kernel kernel, KernelFunction function, KernelArguments arguments, out int boundId, out int? rejectedId)
    {
        boundId = 0;
        rejectedId = null;

        // A missing, non-int or non-positive binding means the session has no browser to pin to.
        if (!kernel.Data.TryGetValue(AIOrchestrator.InstanceIdDataKey, out var value) || value is not int bound || bound <= 0)
        {
            return false;
        }
        if (!function.Metadata.Parameters.Any(p => string.Equals(p.Name, InstanceIdParameterName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        boundId = bound;
        // An id of 0 or an unparsable value is not reported as a mismatch, but it is still
        // overwritten below.
        if (arguments.TryGetValue(InstanceIdParameterName, out var written) && written is not null &&
             int.TryParse(written.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var writtenId) &&
            writtenId != 0 && writtenId != bound)
        {
            rejectedId = writtenId;
        }

        // The bound id is always written, whether the model gave none, gave the same id or gave a
        // different one.
        arguments[InstanceIdParameterName] = bound;
        return true;
    }

    private void TryRebindStartedBrowser(AutoFunctionInvocationContext context)
    {
        if (!IsStartBrowser(context.Function.Name))
        {
            return;
        }

        var result = McpToolResult.Unwrap(context.Result?.ToString());
        var started = ParseStartedInstanceId(result);
        // A successful start wins; failing that, a failed start's "[currentInstanceId=N]" tells
        // which browser the session still holds.
        var currentlyHeld = started ?? ParseFailedStartCurrentInstanceId(result);
        if (currentlyHeld is null)
        {
            // Unrecognised result: leave the binding alone rather than clear a good one.
            return;
        }
        // A held id of 0 means no browser, so the binding is cleared rather than kept.
        if (currentlyHeld.Value > 0)
        {
            context.Kernel.Data[AIOrchestrator.InstanceIdDataKey] = currentlyHeld.Value;
            _logger.LogInformation("Session rebound to browser instance {Port} after StartBrowser.", currentlyHeld.Value);
        }
        else
        {
            // The session holds no browser: a stale pin on a dead instance must not survive it.
            context.Kernel.Data.Remove(AIOrchestrator.InstanceIdDataKey);
            _logger.LogInformation("Session has no browser after StartBrowser — instance binding cleared.");
        }
    }

    internal static int? ParseFailedStartCurrentInstanceId(string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
        {
            return null;
        }
        var match = FailedStartCurrentInstanceId.Match(result);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
    }

    /// <summary>Matches StartBrowser regardless of underscores in the function name.</summary>
    internal static bool IsStartBrowser(string? functionName) =>
        !string.IsNullOrEmpty(functionName) &&
        string.Equals(functionName.Replace("_", string.Empty), "StartBrowser", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads body.id out of a successful StartBrowser result; null for any other shape.</summary>
    internal static int? ParseStartedInstanceId(string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(result);
            // A "success" value that is not a bool makes GetBoolean throw
            // InvalidOperationException, which the JsonException catch below does not handle.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("success", out var success) && success.GetBoolean() &&
                   doc.RootElement.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object &&
                   body.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                       ? id.GetInt32()
                       : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
