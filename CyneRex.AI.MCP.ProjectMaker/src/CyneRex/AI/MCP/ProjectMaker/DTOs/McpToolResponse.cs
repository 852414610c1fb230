/*
 * Builds the uniform tool result through Ok or Fail; whichever of Error and Body is null is left
 * out of the JSON.
 */
using System.Text.Json.Serialization;

namespace CyneRex.AI.MCP.ProjectMaker.DTOs;

/// <summary>
/// The envelope every tool returns: <c>{success, error?, body?}</c>.
/// </summary>
public class McpToolResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    [JsonPropertyName("body")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Body { get; init; }

    public static McpToolResponse Ok(object body) => new() { Success = true, Body = body };

    /// <summary>
    /// Fail leaves Body null, so a failure serializes as {"success":false,"error":...}.
    /// </summary>
    public static McpToolResponse Fail(string error) => new() { Success = false, Error = error };
}
