/*
 * Exposes one MCP tool that fetches the capabilities manifest from the injected capabilities
 * client and returns it wrapped in a successful tool response. The call goes through the private
 * Invoke helper, which hands the logger, the tool name and an optional parameter string to the
 * shared invoker.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;
using CyneRex.AI.MCP.ProjectMaker.DTOs;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// MCP tools for the capabilities manifest: the host's honest statement of which
/// operations it serves for the presented key and why an operation would refuse.
/// </summary>
[McpServerToolType]
public class CapabilitiesTools
{
    private readonly ICapabilitiesClient _capabilities;
    private readonly ILogger<CapabilitiesTools> _logger;

    public CapabilitiesTools(ICapabilitiesClient capabilities, ILogger<CapabilitiesTools> logger)
    {
        _capabilities = capabilities;
        _logger = logger;
    }

    /// <summary>
    /// The client's task is awaited synchronously through .Result, so the tool blocks until the
    /// manifest arrives. No parameter string is passed because the tool takes no arguments.
    /// </summary>
    [McpServerTool]
    [Description(
        "Returns the capabilities manifest for the current key on this host: every served " +
        "operation with its tier, required scope, whether it is available right now, and the " +
        "reason when it is not (missing_scope, tier_too_low, not_implemented). Check this before " +
        "attempting an operation to avoid blind 401/403. Needs only a valid key (T0, no scope).")]
    public McpToolResponse Capabilities()
        => Invoke("Capabilities",
            () => McpToolResponse.Ok(_capabilities.GetCapabilities().Result));

    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
