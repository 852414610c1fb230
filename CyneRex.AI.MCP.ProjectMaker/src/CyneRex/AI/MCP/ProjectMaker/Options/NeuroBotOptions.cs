namespace CyneRex.AI.MCP.ProjectMaker.Options;

/// <summary>
/// PublicApi REST settings, bound from the "ProjectMaker" section (legacy "NeuroBot").
/// </summary>
public class NeuroBotOptions
{
    /// <summary>Root of the PublicApi of the ProjectMaker editor.</summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:5309/api/v1/";

    /// <summary>Sent as "Authorization: Bearer"; a key handed down by the host replaces it.</summary>
    public string ApiKey { get; set; } = string.Empty;
}
