/*
 * Lists, adds, updates and removes the GoogleSpreadsheet statics of the open project by forwarding
 * JSON arguments to the integration. Each mutating tool turns its JsonElement argument into raw
 * JSON text before entering the shared invoker. It then deserializes that text with web defaults
 * inside the invoker, and fails with an "Invalid JSON" message, without calling the integration,
 * when parsing throws. Successful calls block on the integration task and return only its per-item
 * Items list. The element count of the raw argument is recorded as the parameters string, or zero
 * when the argument is not a parseable array.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// GoogleSpreadsheet statics. Note that GoogleSpreadsheets are
/// distinct from regular Tables; BindToGoogle/Reload actions only accept
/// GoogleSpreadsheet references.
/// </summary>
[McpServerToolType]
public class GoogleSpreadsheetTools
{
    /// <summary>
    /// Web defaults make property matching case-insensitive with camelCase naming, so the lowercase
    /// 'name' key in the tool examples binds to Name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<GoogleSpreadsheetTools> _logger;

    public GoogleSpreadsheetTools(INeuroBotIntegration neuroBotIntegration, ILogger<GoogleSpreadsheetTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns every GoogleSpreadsheet static in the current project together with its full settings " +
        "(BindedURL, SyncWithGoogle, ColSeparator, RowSeparator, IsFirstRowContainsHeaders, " +
        "IsUseAtomicAppending, IsMemorizePinnedRowsAndCols, DefaultItems). " +
        "GoogleSpreadsheet statics are DISTINCT from regular Table statics (see GetTables) — they are the only valid target for the BindToGoogle and Reload actions; regular Tables use BindToFile.")]
    public McpToolResponse GetGoogleSpreadsheets()
        => Invoke("GetGoogleSpreadsheets", () =>
        {
            var result = _neuroBotIntegration.GetGoogleSpreadsheets().Result;
            return McpToolResponse.Ok(new { result.GoogleSpreadsheets });
        });

    [McpServerTool]
    [Description(
        "Adds one or more GoogleSpreadsheet statics in a single batch. " +
        "Required: Name. Optional: BindedURL, SyncWithGoogle, ColSeparator, ColSeparatorType, " +
        "RowSeparator, RowSeparatorType, IsFirstRowContainsHeaders, IsUseAtomicAppending, " +
        "IsMemorizePinnedRowsAndCols, DefaultItems. " +
        "Use this BEFORE emitting a BindToGoogle action: the action's Table parameter must reference a GoogleSpreadsheet static (created here) — pointing at a regular Table static causes ProjectMaker to silently rewrite the action to BindToFile. " +
        "Per-item outcomes come back in 'items'.")]
    public McpToolResponse AddGoogleSpreadsheets(
        [Description("JSON array of GoogleSpreadsheetDefinition, e.g. '[{\"name\":\"Sales\",\"colSeparator\":\";\",\"isFirstRowContainsHeaders\":true}]'.")] JsonElement googleSpreadsheets)
    {
        // The raw text is captured outside the lambda so that the parse step and the count in the
        // parameters string both work on the same string.
        var googleSpreadsheetsJson = McpToolInvoker.AsRawJson(googleSpreadsheets);
        return Invoke("AddGoogleSpreadsheets", () =>
        {
            if (!TryParseDefinitions(googleSpreadsheetsJson, out var defs, out var error))
            {
                return McpToolResponse.Fail(error!);
            }

            var result = _neuroBotIntegration.AddGoogleSpreadsheets(new AddGoogleSpreadsheetsInput
            {
                GoogleSpreadsheets = defs!
            }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, parameters: $"count={CountOrZero(googleSpreadsheetsJson)}");
    }

    [McpServerTool]
    [Description(
        "Updates one or more GoogleSpreadsheet statics in a single batch. " +
        "Same DTO as AddGoogleSpreadsheets: Name identifies the target; supply NewName to rename; any other field is optional and null means 'do not change'. Renaming updates references throughout the project.")]
    public McpToolResponse UpdateGoogleSpreadsheets(
        [Description("JSON array of GoogleSpreadsheetDefinition. Set 'newName' to rename. Other fields are optional patches.")] JsonElement googleSpreadsheets)
    {
        var googleSpreadsheetsJson = McpToolInvoker.AsRawJson(googleSpreadsheets);
        return Invoke("UpdateGoogleSpreadsheets", () =>
        {
            if (!TryParseDefinitions(googleSpreadsheetsJson, out var defs, out var error))
            {
                return McpToolResponse.Fail(error!);
            }

            // This layer does no matching or patching of its own. The parsed definitions go to the
            // integration exactly as deserialized, the same way as in AddGoogleSpreadsheets.
            var result = _neuroBotIntegration.UpdateGoogleSpreadsheets(new UpdateGoogleSpreadsheetsInput
            {
                GoogleSpreadsheets = defs!
            }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, parameters: $"count={CountOrZero(googleSpreadsheetsJson)}");
    }

    [McpServerTool]
    [Description(
        "Removes one or more GoogleSpreadsheet statics. Pass a JSON array of names. Per-item outcomes come back in 'items'.")]
    public McpToolResponse RemoveGoogleSpreadsheets(
        [Description("JSON array of GoogleSpreadsheet names, e.g. '[\"Sales\",\"Inventory\"]'")] JsonElement names)
    {
        var namesJson = McpToolInvoker.AsRawJson(names);
        return Invoke("RemoveGoogleSpreadsheets", () =>
        {
            // Names are parsed as a plain string array. An empty array, or the JSON literal null,
            // still reaches the integration as an empty list.
            if (!TryParseNames(namesJson, out var list, out var error))
            {
                return McpToolResponse.Fail(error!);
            }

            var result = _neuroBotIntegration.RemoveGoogleSpreadsheets(new RemoveGoogleSpreadsheetsInput
            {
                Names = list!
            }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, parameters: $"count={CountOrZero(namesJson)}");
    }

    /// <summary>
    /// Returns true with an empty list for the JSON literal null, because the deserializer yields
    /// null and it is replaced by []. Only JsonException is caught, so any other exception type is
    /// left for the caller.
    /// </summary>
    private static bool TryParseDefinitions(string raw, out List<GoogleSpreadsheetDefinition>? defs, out string? error)
    {
        defs = null;
        error = null;
        try
        {
            defs = JsonSerializer.Deserialize<List<GoogleSpreadsheetDefinition>>(raw, JsonOptions) ?? [];
            return true;
        }
        catch (JsonException ex)
        {
            error = $"Invalid JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Same contract as TryParseDefinitions but for names, with its own error prefix. An element
    /// that is not a string, such as a number, makes the deserializer throw JsonException, so the
    /// method returns false.
    /// </summary>
    private static bool TryParseNames(string raw, out List<string>? names, out string? error)
    {
        names = null;
        error = null;
        try
        {
            names = JsonSerializer.Deserialize<List<string>>(raw, JsonOptions) ?? [];
            return true;
        }
        catch (JsonException ex)
        {
            error = $"Invalid names JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Counts only top-level elements, for the log parameters: '[1,2,3]' gives 3, an object or
    /// scalar gives 0, and text that fails to parse also gives 0 because every exception is
    /// swallowed.
    /// </summary>
    private static int CountOrZero(string raw)
    {
        try
        {
            // The JsonDocument is disposed by using, since it rents pooled buffers that must be
            // returned.
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }

    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
