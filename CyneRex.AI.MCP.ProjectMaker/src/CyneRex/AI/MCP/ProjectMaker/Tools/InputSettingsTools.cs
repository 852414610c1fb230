/*
 * Exposes the project's input form to an MCP client as tools for reading, adding, patching,
 * removing, reordering and clearing its fields. Each tool passes its body to Invoke, which hands
 * the tool name, the body and a short parameter summary to McpToolInvoker along with this class's
 * logger. The write tools first parse their JSON argument with ToolJson.TryParseList. If parsing
 * fails they return a failure reply and never reach the project. Otherwise they pass the parsed
 * list to the matching INeuroBotIntegration call and wrap its result in McpToolResponse.Ok. The
 * class holds only its two readonly injected dependencies, so nothing is shared between calls.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>MCP tool wrapper for the project input settings (the form the user fills in before running).</summary>
public class InputSettingsTools
{
    /// <summary>
    /// Every tool hands its real work to this integration; this class only parses arguments and
    /// shapes the replies.
    /// </summary>
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<InputSettingsTools> _logger;

    /// <summary>
    /// Both dependencies are stored as given, with no null check here.
    /// </summary>
    public InputSettingsTools(INeuroBotIntegration neuroBotIntegration, ILogger<InputSettingsTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    /// <summary>
    /// The [Description] text is what the MCP client reads as the tool's documentation, so editing
    /// it changes how callers use the tool.
    /// </summary>
    [McpServerTool]
    [Description("Returns the project's input settings: the form the user fills in before running it, one entry per field, in the order the form shows them. Each entry has 'name' as stored (a choice field keeps its options inside its own name, in braces), 'displayName' without those braces, 'type', 'defaultValue', 'help', 'variable' (the project variable the entered value lands in) and 'values' (the options, parsed out for you). Read this before writing any of them. Check 'settingsType' in the reply: 'InputSettings' means these are the settings the project uses, 'BotUI' means the project has its own interface block that overrides them and writes are refused, 'None' means the project has no form yet.")]
    public McpToolResponse GetInputSettings()
    {
        return Invoke(nameof(GetInputSettings), () =>
        {
            // The integration call is read through .Result, so the tool method returns a finished
            // response rather than a task.
            GetInputSettingsResult result = _neuroBotIntegration.GetInputSettings().Result;
            // The three result members are copied into an anonymous object, so the lowercase
            // property names here form the reply's shape.
            return McpToolResponse.Ok(new
            {
                settings = result.Settings,
                totalCount = result.TotalCount,
                settingsType = result.SettingsType
            });
        });
    }

    [McpServerTool]
    [Description(
        "Adds fields to the project's input form, appended in the order given. The 'settings' argument is a JSON array; per-item outcomes come back in 'items'. Each item takes 'name' (required, no braces), 'type', 'variable', and optionally 'defaultValue', 'help' and 'values'. 'type' is one of Boolean, Select, Text, FileName, Number, Label, DropDown, Tab, Comment, DropDownMultiSelect, CaptchaModules, SmsServices, TranslateServices, Password. 'variable' is a plain project variable name and is REQUIRED for every type except Label, Tab and Comment, which only display text: a field without one is shown to the user and then has whatever they typed thrown away. A variable that does not exist yet is created. Use 'values' for Select, DropDown and DropDownMultiSelect only.")]
    public McpToolResponse AddInputSettings(
        [Description("JSON array of input settings, e.g. '[{\"name\":\"Login\",\"type\":\"Text\",\"variable\":\"login\"},{\"name\":\"Country\",\"type\":\"DropDown\",\"variable\":\"country\",\"defaultValue\":\"RU\",\"values\":[{\"value\":\"RU\",\"label\":\"Russia\"},{\"value\":\"US\",\"label\":\"USA\"}]}]'. A 'label' is what the user sees and the 'value' is what reaches the variable; either every value in one field carries a label or none does. Select shows the value itself and takes no labels. Values cannot contain { } | or :")]
        string settings)
    {
        // The "count=N" summary is an argument to Invoke, so it is computed before the body runs,
        // even for input the body then rejects.
        return Invoke(nameof(AddInputSettings), () =>
        {
            // A parse failure ends the call here with parseError as the message, so the
            // integration only ever sees a fully parsed list.
            if (!ToolJson.TryParseList(settings, "settings", out List<InputSettingDefinition> parsed, out string parseError))
            {
                return McpToolResponse.Fail(parseError);
            }

            // The per-item outcomes are returned as the integration gives them, under 'items'.
            AddInputSettingsResult result = _neuroBotIntegration.AddInputSettings(new AddInputSettingsInput
            {
                Settings = parsed
            }).Result;
            return McpToolResponse.Ok(new { items = result.Items });
        }, $"count={ToolJson.CountOrZero(settings)}");
    }

    [McpServerTool]
    [Description(
        "Changes existing fields of the project's input form. Same shape as AddInputSettings: 'name' says which field to patch and every other field is optional, where leaving one out means 'keep it as it is'. Rename with 'newName', which replaces the visible part and keeps a choice field's options; pass 'values' to replace those options instead, or an empty array to drop them. Addressing a field by its displayed name works as long as only one field goes by it. This does not move anything: use ReorderInputSettings for that. IMPORTANT: this tool edits field properties — it does NOT delete fields. To delete individual fields use RemoveInputSettings; to delete all fields at once use ClearInputSettings.")]
    public McpToolResponse UpdateInputSettings(
        [Description("JSON array of patches, e.g. '[{\"name\":\"Country\",\"help\":\"Pick the target country\"},{\"name\":\"Login\",\"newName\":\"Account\"}]'. Set 'variable' to rebind the field to another project variable, creating it if needed.")]
        string settings)
    {
        return Invoke(nameof(UpdateInputSettings), () =>
        {
            // This uses the same parse-then-forward shape as AddInputSettings, and patches are
            // parsed into the same InputSettingDefinition type as new fields.
            if (!ToolJson.TryParseList(settings, "settings", out List<InputSettingDefinition> parsed, out string parseError))
            {
                return McpToolResponse.Fail(parseError);
            }

            // Only the wrapper input type differs from AddInputSettings; the parsed list is
            // forwarded unchanged.
            UpdateInputSettingsResult result = _neuroBotIntegration.UpdateInputSettings(new UpdateInputSettingsInput
            {
                Settings = parsed
            }).Result;
            return McpToolResponse.Ok(new { items = result.Items });
        }, $"count={ToolJson.CountOrZero(settings)}");
    }

    [McpServerTool]
    [Description(
        "Removes fields from the project's input form by name, either as stored or as displayed. Per-item outcomes come back in 'items'. The variables the fields were bound to stay in the project; remove them separately with RemoveVariables if they are no longer used. To remove the entire input settings block (so the icon disappears from the project bar), use RemoveInputSettingsBlock instead.")]
    public McpToolResponse RemoveInputSettings(
        [Description("JSON array of names, e.g. '[\"Login\",\"Country\"]'")]
        string names)
    {
        return Invoke(nameof(RemoveInputSettings), () =>
        {
            // Names are parsed as plain strings. Matching each one against stored or displayed
            // names happens in the integration, not here.
            if (!ToolJson.TryParseList(names, "names", out List<string> parsed, out string parseError))
            {
                return McpToolResponse.Fail(parseError);
            }

            RemoveInputSettingsResult result = _neuroBotIntegration.RemoveInputSettings(new RemoveInputSettingsInput
            {
                Names = parsed
            }).Result;
            return McpToolResponse.Ok(new { items = result.Items });
        }, $"count={ToolJson.CountOrZero(names)}");
    }

    [McpServerTool]
    [Description(
        "Reorders the project's input form. Pass every field's name exactly once, in the order the form should show them, so call GetInputSettings first and rearrange what it returned. A list that skips or repeats a field is refused and nothing moves, because there would be nowhere to put the fields left out. The new order comes back in 'names'.")]
    public McpToolResponse ReorderInputSettings(
        [Description("JSON array with every input setting's name, in the wanted order, e.g. '[\"Account\",\"Country\",\"Threads\"]'")]
        string names)
    {
        return Invoke(nameof(ReorderInputSettings), () =>
        {
            if (!ToolJson.TryParseList(names, "names", out List<string> parsed, out string parseError))
            {
                return McpToolResponse.Fail(parseError);
            }

            // The reply carries 'names', the resulting order, instead of per-item 'items' as the
            // other write tools do.
            ReorderInputSettingsResult result = _neuroBotIntegration.ReorderInputSettings(new ReorderInputSettingsInput
            {
                Names = parsed
            }).Result;
            return McpToolResponse.Ok(new { names = result.Names });
        }, $"count={ToolJson.CountOrZero(names)}");
    }

    [McpServerTool]
    [Description(
        "Deletes ALL input settings at once, removing every field definition so the project has no input form. Use this when the user asks to 'delete all input settings', 'clear the input form', or 'remove all input settings completely'. Idempotent: if there are no input settings, 'removed' comes back false and the call still succeeds. After this call settingsType becomes 'None', which is equivalent to the project never having had input settings. The variables the settings were bound to stay in the project; remove them separately with RemoveVariables if they are no longer needed. To remove individual fields while keeping the rest, use RemoveInputSettings instead.")]
    public McpToolResponse ClearInputSettings()
    {
        // ClearInputSettings and RemoveInputSettingsBlock run the same core, and only the tool
        // name passed to Invoke differs. Logs can tell them apart, but the project ends up the
        // same.
        return Invoke(nameof(ClearInputSettings), RemoveInputSettingsBlockCore);
    }

    [McpServerTool]
    [Description(
        "Low-level: removes the entire input settings block from the project, making the icon disappear from the project bar. Prefer ClearInputSettings when the intent is 'delete all input settings'. Idempotent: if the project has no input settings block, 'removed' comes back false and the call still succeeds. The variables the settings were bound to stay in the project; remove them separately with RemoveVariables if they are no longer needed. To remove individual fields while keeping the block, use RemoveInputSettings instead.")]
    public McpToolResponse RemoveInputSettingsBlock()
    {
        return Invoke(nameof(RemoveInputSettingsBlock), RemoveInputSettingsBlockCore);
    }

    /// <summary>
    /// The block removal takes no arguments, so a fresh empty input is sent. The reply reports
    /// whether anything was removed and the settingsType afterwards.
    /// </summary>
    private McpToolResponse RemoveInputSettingsBlockCore()
    {
        RemoveInputSettingsBlockResult result = _neuroBotIntegration.RemoveInputSettingsBlock(new RemoveInputSettingsBlockInput()).Result;
        return McpToolResponse.Ok(new { removed = result.Removed, settingsType = result.SettingsType });
    }

    /// <summary>
    /// This funnels every tool through McpToolInvoker with this class's logger. The parameters
    /// argument stays null for the tools that take no arguments: GetInputSettings,
    /// ClearInputSettings and RemoveInputSettingsBlock.
    /// </summary>
    private McpToolResponse Invoke(
        string toolName,
        Func<McpToolResponse> action,
        string? parameters = null)
    {
        return McpToolInvoker.Invoke(_logger, toolName, action, parameters);
    }
}
