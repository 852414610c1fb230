using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CyneRex.AI.MCP.ProjectMaker.DTOs;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>Runs a tool body with logging and turns every failure into a <c>success:false</c> response.</summary>
public static class McpToolInvoker
{
    public static McpToolResponse Invoke(ILogger logger, string toolName, Func<McpToolResponse> action, string? parameters = null)
    {
        var watch = Stopwatch.StartNew();
        logger.LogInformation("Tool {Tool} called ({Parameters})", toolName, parameters ?? "");
        try
        {
            var response = action();
            logger.LogInformation("Tool {Tool} finished in {Elapsed} ms, success={Success}", toolName, watch.ElapsedMilliseconds, response.Success);
            return response;
        }
        catch (Exception ex)
        {
            // .Result and .Wait() wrap the integration's failure; the inner one carries the PublicApi's error.
            var inner = ex is AggregateException agg ? agg.Flatten().InnerException ?? ex : ex;
            logger.LogWarning("Tool {Tool} failed after {Elapsed} ms: {Error}", toolName, watch.ElapsedMilliseconds, inner.Message);
            return McpToolResponse.Fail(inner.Message);
        }
    }

    /// <summary>"true"/"false" (any case); anything else is refused.</summary>
    public static bool ParseFlag(string value) =>
        bool.TryParse(value.Trim(), out var flag)
            ? flag
            : throw new ArgumentException($"'{value}' is not a flag: pass \"true\" or \"false\".");

    /// <summary>The JSON text an argument carries: a string holding JSON is unwrapped, anything else is taken as it is.</summary>
    public static string AsRawJson(JsonElement element) =>
        element.ValueKind == JsonValueKind.String ? element.GetString() ?? "null" : element.GetRawText();
}
