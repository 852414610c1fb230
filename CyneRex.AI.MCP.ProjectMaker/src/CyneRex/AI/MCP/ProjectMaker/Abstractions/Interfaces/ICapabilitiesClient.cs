using System.Text.Json;

namespace CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;

/// <summary>Reads the capabilities manifest the host serves for the presented key.</summary>
public interface ICapabilitiesClient
{
    /// <summary>The manifest as the host sent it.</summary>
    Task<JsonElement> GetCapabilities();
}
