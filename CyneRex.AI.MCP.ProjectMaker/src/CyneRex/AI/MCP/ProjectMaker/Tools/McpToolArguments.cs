/*
 * Adapts ToolJson's list parsing and counting to the shape of the tool arguments.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>Parsing of JSON-array tool arguments that arrive as strings.</summary>
public static class McpToolArguments
{
    public static bool TryParseStringArray(string json, string argName, out List<string>? list, out string? error)
    {
        var ok = ToolJson.TryParseList<string>(json, argName, out var parsed, out var message);
        // On failure list is null and error holds ToolJson's message; on success error is null.
        list = ok ? parsed : null;
        error = ok ? null : message;
        return ok;
    }

    public static int CountOrZero(string json) => ToolJson.CountOrZero(json);
}
