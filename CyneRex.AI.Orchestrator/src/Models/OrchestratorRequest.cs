namespace CyneRex.AI.Orchestrator.Models;

/// <summary>
/// Body of every chat route (<c>/agent|assistant|aicube/chat[/stream]</c>); camelCase JSON.
/// </summary>
public sealed class OrchestratorRequest
{
    public string SessionId { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public string? Token { get; set; }
    /// <summary>Empty for api.openai.com; a plain-HTTP provider must be given with its <c>http://</c> scheme.</summary>
    public string ServerEndpoint { get; set; } = string.Empty;
    public bool UsesRotatingBearer { get; set; }
    public IEnumerable<string> McpEndpoints { get; set; } = Array.Empty<string>();
    public int MaxTokens { get; set; }
    public double Temperature { get; set; }
    public int MaxSteps { get; set; }
    public string? TaskId { get; set; }
    public int InstanceId { get; set; }
    public string? UowId { get; set; }
    public string? LogLanguage { get; set; }
    /// <summary>Earlier messages that start the session's history (stream routes).</summary>
    public IEnumerable<SeedMessageDto>? SeedMessages { get; set; }
}

/// <summary>Body of <c>POST /cancel</c>.</summary>
public sealed class CancelRequest
{
    public string? SessionId { get; set; }
}
