/*
 * Reads and replaces a project's list of extra assembly references through the integration.
 * GetGacReferences returns the stored references and their count. SetGacReferences first parses a
 * JSON string-array argument and, only if that succeeds, sends the whole list as a replacement. It
 * then echoes back what was stored, the count and whether a block was created. Both tools call the
 * integration synchronously inside the shared invoker.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// The assembly references a project adds for its C# code.
/// Thin facade over the <c>getGacReferences</c>/<c>setGacReferences</c>
/// embedded JSON-RPC methods.
/// </summary>
[McpServerToolType]
public class GacReferenceTools
{
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<GacReferenceTools> _logger;

    public GacReferenceTools(INeuroBotIntegration neuroBotIntegration, ILogger<GacReferenceTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns the assembly references this project adds for its C# code, on top of the ones ProjectMaker always provides. " +
        "Each entry is either an assembly name ('System.Drawing', or a full strong name) or an external DLL written as '[external]Name[external]'. " +
        "Read this before referencing a type that is not in the default set.")]
    public McpToolResponse GetGacReferences()
        => Invoke("GetGacReferences", () =>
        {
            // Only References and TotalCount are copied into the response object.
            var result = _neuroBotIntegration.GetGacReferences().Result;
            return McpToolResponse.Ok(new { result.References, result.TotalCount });
        });

    /// <summary>
    /// The parameters string recorded for this tool holds only the element count of the raw
    /// argument, as computed by CountOrZero, and never the reference names themselves.
    /// </summary>
    [McpServerTool]
    [Description(
        "Replaces the project's whole list of extra assembly references. This is not an append: send every reference the project should keep, " +
        "so call GetGacReferences first and add yours to what comes back. An empty array removes them all. " +
        "Do not list the assemblies ProjectMaker already provides. Creates the block when the project does not have one. " +
        "The compiler picks a new reference up straight away, but code completion in an already open C# editor does not know about it until the project is reopened, " +
        "so do not rely on the editor to confirm the assembly is there.")]
    public McpToolResponse SetGacReferences(
        [Description("JSON array of references, e.g. '[\"System.Drawing\",\"[external]MyLib[external]\"]'. An '[external]Name[external]' entry only resolves if that DLL is already in the external assemblies folder. Blank entries are dropped and duplicates collapsed, so read 'references' in the response to see what was actually stored.")] string references)
        => Invoke("SetGacReferences", () =>
        {
            // A parse failure returns a failed response carrying the parser's error text and never
            // reaches the integration, so a malformed argument leaves the stored list untouched.
            if (!McpToolArguments.TryParseStringArray(references, "references", out var list, out var error))
            {
                return McpToolResponse.Fail(error!);
            }

            // The parsed list is sent as the complete new list rather than as additions, which is
            // why callers must merge with GetGacReferences output first.
            var result = _neuroBotIntegration.SetGacReferences(new SetGacReferencesInput
            {
                References = list!
            }).Result;
            // BlockCreated is returned alongside the stored list so the caller can tell whether
            // the set created the block rather than editing an existing one.
            return McpToolResponse.Ok(new { result.References, result.TotalCount, result.BlockCreated });
        }, parameters: $"count={McpToolArguments.CountOrZero(references)}");

    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
