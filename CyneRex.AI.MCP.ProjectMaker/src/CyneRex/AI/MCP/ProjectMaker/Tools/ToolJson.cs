using System.Text.Json;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>Reads a tool argument that holds a JSON array (camelCase or any-case property names).</summary>
public static class ToolJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static bool TryParseList<T>(string json, string argName, out List<T> list, out string error)
    {
        list = [];
        error = string.Empty;
        try
        {
            list = JsonSerializer.Deserialize<List<T>>(json ?? "", Options) ?? [];
            return true;
        }
        catch (JsonException ex)
        {
            error = $"Invalid '{argName}' JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>Array length of the argument; 0 for anything else. Only for log lines.</summary>
    public static int CountOrZero(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }
}
