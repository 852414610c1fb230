using System.Text.Json;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Unwraps an MCP tool response into what the tool actually returned.
///
/// An MCP tool response may arrive as an envelope whose "content" array holds the tool's output as text blocks;
/// anything that reads the tool's own shape must unwrap first.
/// </summary>
internal static class McpToolResult
{
    /// <summary>
    /// Text returned untouched unless it parses as a JSON object carrying a "content" array (the MCP envelope), in
    /// which case the text blocks are concatenated. Only text blocks are included; other blocks are skipped.
    /// </summary>
    internal static string Unwrap(string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
        {
            // Null, empty or whitespace input comes back as it was.
            return result!;
        }

        try
        {
            using var doc = JsonDocument.Parse(result);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("content", out var content) ||
                content.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            // Only blocks typed "text" with a string "text" property are kept; image or resource
            // blocks are dropped.
            var parts = content.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object &&
                               item.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
                               string.Equals(type.GetString(), "text", StringComparison.Ordinal) &&
                               item.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                .Select(item => item.GetProperty("text").GetString())
                .ToArray();

            // An envelope with no text blocks returns the raw envelope, so callers still see
            // something to parse.
            return parts.Length > 0 ? string.Concat(parts) : result;
        }
        catch (JsonException)
        {
            return result;
        }
    }
}
