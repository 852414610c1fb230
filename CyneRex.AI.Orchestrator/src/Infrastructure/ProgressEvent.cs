using System.Text.Json.Serialization;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// One orchestrator progress event, streamed to the caller as newline-delimited JSON.
/// The field names are the wire contract with the desktop executor logger (NDJSON,
/// <c>"type"</c> = "step" | "turn_complete" | "error").
/// </summary>
public sealed class ProgressEvent
{
    /// <summary>"step" (intermediate) | "turn_complete" | "error" (terminal).</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    /// <summary>Pipeline stage of the event.</summary>
    [JsonPropertyName("stage")]
    public string Stage { get; init; } = string.Empty;

    /// <summary>Human-readable one-liner.</summary>
    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Correlates the event with the session whose turn produced it.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Error code; omitted from the JSON when not set.</summary>
    [JsonPropertyName("errorCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ErrorCode { get; init; }

    /// <summary>
    /// One-based or zero-based is decided by the producer; paired with maxSteps when both are set.
    /// </summary>
    [JsonPropertyName("stepNumber")]
    public int? StepNumber { get; init; }

    [JsonPropertyName("maxSteps")]
    public int? MaxSteps { get; init; }

    /// <summary>
    /// Unlike errorCode, the nullable fields below carry no ignore condition, so they are written
    /// as JSON null when unset.
    /// </summary>
    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("pluginName")]
    public string? PluginName { get; init; }

    [JsonPropertyName("functionName")]
    public string? FunctionName { get; init; }

    /// <summary>
    /// Milliseconds, as a long so long-running stages cannot overflow.
    /// </summary>
    [JsonPropertyName("elapsedMs")]
    public long? ElapsedMs { get; init; }

    [JsonPropertyName("stepId")]
    public string? StepId { get; init; }

    /// <summary>Token usage reported by the provider.</summary>
    [JsonPropertyName("inputTokens")]
    public long? InputTokens { get; init; }

    [JsonPropertyName("outputTokens")]
    public long? OutputTokens { get; init; }

    [JsonPropertyName("totalTokens")]
    public long? TotalTokens { get; init; }

    /// <summary>
    /// No default is set, so an event built without a timestamp serializes as the minimum
    /// DateTimeOffset value.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; init; }
}
