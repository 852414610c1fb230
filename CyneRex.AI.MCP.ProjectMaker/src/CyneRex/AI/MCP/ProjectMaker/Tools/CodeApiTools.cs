/*
 * Serves the embedded C# API digest to an MCP client, either as a type index or as the member
 * listing of one type. GetCodeApi forwards the optional type name to the integration and waits
 * synchronously for the result. It then reshapes that result into an anonymous object whose shape
 * depends on whether a single type came back. The raw type name is also handed to the shared
 * invoker as the parameters string.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// Embedded C# API surface for ZenvalorPoster's bundled libraries.
/// Thin facade over the <c>getCodeApi</c> embedded JSON-RPC method.
/// </summary>
[McpServerToolType]
public class CodeApiTools
{
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<CodeApiTools> _logger;

    public CodeApiTools(INeuroBotIntegration neuroBotIntegration, ILogger<CodeApiTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns the C# API surface that LLM-authored OwnCode|CSharp cubes can call against " +
        "the 'project' (IZenvalorPosterProjectModel) and 'instance' (Instance) parameters. " +
        "Use this BEFORE writing a CSharp cube to discover real method names / parameter " +
        "types / docstrings — do not guess. Without typeName: returns the type index " +
        "(name + namespace + kind + summary). With typeName: returns one type's full member " +
        "list (properties, methods, fields, events) with signatures and summaries. Backed by " +
        "an embedded digest of CyneRex.InterfacesLibrary / CyneRex.CommandCenter / " +
        "CyneRex.Macros / CyneRex.Emulation built from the assemblies' XML docs.")]
    public McpToolResponse GetCodeApi(
        [Description("Optional. Type name to look up — accepts either the short name ('IZenvalorTable') or the full name ('CyneRex.InterfacesLibrary.ProjectModel.IZenvalorTable'). Omit to get the type index.")] string? typeName = null)
        => McpToolInvoker.Invoke(_logger, "GetCodeApi", () =>
        {
            // Blocks on the integration task with .Result. A null typeName is sent unchanged,
            // which per the tool description asks for the type index.
            var result = _neuroBotIntegration
                .GetCodeApi(new GetCodeApiInput { TypeName = typeName })
                .Result;
            // A non-null Type selects the single-type shape. Any result without a Type, whatever
            // typeName was sent, falls through to the index shape with Sources and Types.
            if (result.Type is not null)
            {
                // Ns is renamed to Namespace in the output, while every other property keeps its
                // DTO name.
                return McpToolResponse.Ok(new
                {
                    result.Type.Name,
                    result.Type.FullName,
                    Namespace = result.Type.Ns,
                    result.Type.Kind,
                    result.Type.Summary,
                    result.Type.BaseType,
                    result.Type.Interfaces,
                    result.Type.Members
                });
            }
            return McpToolResponse.Ok(new
            {
                result.Sources,
                result.Types
            });
        }, parameters: $"typeName={typeName}");
}
