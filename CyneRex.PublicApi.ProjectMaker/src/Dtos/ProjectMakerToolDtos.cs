/*
 * Mutable property bags with no logic, grouped by feature: code API lookup, debugger control, GAC
 * references, Google spreadsheet statics, input settings, schema layout and group copying, and
 * action bindings. Several add, update and remove calls answer with BatchItemsResult, so each item
 * reports its own success instead of the whole call failing. Nullable bools and ints mark fields
 * that a caller may leave out, where null differs from false or zero.
 */
using System.Collections.Generic;

// Request and result bodies of the ProjectMaker PublicApi operations behind INeuroBotIntegration.
// Property names travel as camelCase JSON; enums travel as their names.
namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>
    /// Its value selects which shape GetCodeApiResult takes, the single Type or the index.
    /// </summary>
    public class GetCodeApiInput { public string TypeName { get; set; } }

    public class CodeApiMemberDto
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Signature { get; set; }
        public string Summary { get; set; }
    }

    public class CodeApiTypeDto
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Ns { get; set; }
        public string Kind { get; set; }
        public string Summary { get; set; }
        public string BaseType { get; set; }
        /// <summary>
        /// The lists are not initialised, so they stay null unless the sender fills them.
        /// </summary>
        public List<string> Interfaces { get; set; }
        public List<CodeApiMemberDto> Members { get; set; }
    }

    /// <summary>Either <see cref="Type"/> (one type asked for) or the index: <see cref="Sources"/> and <see cref="Types"/>.</summary>
    public class GetCodeApiResult
    {
        public CodeApiTypeDto Type { get; set; }
        public List<string> Sources { get; set; }
        public List<CodeApiTypeDto> Types { get; set; }
    }

    /// <summary>
    /// FromCursor is nullable, so an omitted value stays distinct from an explicit false.
    /// </summary>
    public class DebugStepInput { public bool? FromCursor { get; set; } }
    public class DebugRunInput { public bool? FromCursor { get; set; } }
    public class DebugPauseInput { }

    /// <summary>
    /// Idle is the first member, so it is the value State holds when nothing sets it.
    /// </summary>
    public enum DebugState { Idle, Running, Paused, Stopping }

    public class DebugStatusResult
    {
        public DebugState State { get; set; }
        public string ActionId { get; set; }
        public string GroupId { get; set; }
        public bool BreakpointHit { get; set; }
        public bool ActionFailed { get; set; }
        public string ExecutionError { get; set; }
    }

    public class GetGacReferencesResult
    {
        public List<string> References { get; set; }
        /// <summary>
        /// Stored separately from References; nothing here keeps it equal to the list's count.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public class SetGacReferencesInput { public List<string> References { get; set; } }

    /// <summary>
    /// Inherits References and TotalCount and adds the BlockCreated flag.
    /// </summary>
    public class SetGacReferencesResult : GetGacReferencesResult { public bool BlockCreated { get; set; } }

    /// <summary>A GoogleSpreadsheet static; on update a null field means "leave as it is".</summary>
    public class GoogleSpreadsheetDefinition
    {
        public string Name { get; set; }
        public string NewName { get; set; }
        public string BindedURL { get; set; }
        /// <summary>
        /// The bool? fields let null mean "leave as it is" on update, while false is an explicit
        /// change.
        /// </summary>
        public bool? SyncWithGoogle { get; set; }
        public string ColSeparator { get; set; }
        public string ColSeparatorType { get; set; }
        public string RowSeparator { get; set; }
        public string RowSeparatorType { get; set; }
        public bool? IsFirstRowContainsHeaders { get; set; }
        public bool? IsUseAtomicAppending { get; set; }
        public bool? IsMemorizePinnedRowsAndCols { get; set; }
        public string DefaultItems { get; set; }
    }

    public class GetGoogleSpreadsheetsResult { public List<GoogleSpreadsheetDefinition> GoogleSpreadsheets { get; set; } }
    public class AddGoogleSpreadsheetsInput { public List<GoogleSpreadsheetDefinition> GoogleSpreadsheets { get; set; } }
    public class UpdateGoogleSpreadsheetsInput { public List<GoogleSpreadsheetDefinition> GoogleSpreadsheets { get; set; } }
    /// <summary>
    /// Removal identifies items by name only.
    /// </summary>
    public class RemoveGoogleSpreadsheetsInput { public List<string> Names { get; set; } }

    /// <summary>Outcome of one item of a batch call.</summary>
    public class BatchItemResult
    {
        public string Name { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    public class BatchItemsResult { public List<BatchItemResult> Items { get; set; } }

    /// <summary>One field of the input form; on update every field but <see cref="Name"/> is an optional patch.</summary>
    public class InputSettingDefinition
    {
        public string Name { get; set; }
        public string NewName { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public string Variable { get; set; }
        public string DefaultValue { get; set; }
        public string Help { get; set; }
        /// <summary>
        /// Typed as IList, unlike the List properties elsewhere in this file.
        /// </summary>
        public IList<InputSettingValue> Values { get; set; }
    }

    public class GetInputSettingsResult
    {
        public List<InputSettingDefinition> Settings { get; set; }
        public int TotalCount { get; set; }
        /// <summary>InputSettings, BotUI or None.</summary>
        public string SettingsType { get; set; }
    }

    public class AddInputSettingsInput { public List<InputSettingDefinition> Settings { get; set; } }
    public class UpdateInputSettingsInput { public List<InputSettingDefinition> Settings { get; set; } }
    public class RemoveInputSettingsInput { public List<string> Names { get; set; } }
    public class ReorderInputSettingsInput { public List<string> Names { get; set; } }
    /// <summary>
    /// These three are empty subclasses: they have the same shape as BatchItemsResult but are
    /// separate types for each operation.
    /// </summary>
    public class AddInputSettingsResult : BatchItemsResult { }
    public class UpdateInputSettingsResult : BatchItemsResult { }
    public class RemoveInputSettingsResult : BatchItemsResult { }
    public class ReorderInputSettingsResult { public List<string> Names { get; set; } }
    /// <summary>
    /// Carries no fields; the operation needs no input data.
    /// </summary>
    public class RemoveInputSettingsBlockInput { }

    public class RemoveInputSettingsBlockResult
    {
        public bool Removed { get; set; }
        public string SettingsType { get; set; }
    }

    /// <summary>The frame of one group on the schema.</summary>
    public class GroupFrameDto
    {
        public string GroupId { get; set; }
        public string Label { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Count { get; set; }
    }

    /// <summary>A block on the schema that is not a group (Start, a note): it takes up room but cannot be moved.</summary>
    public class StaticBlockDto
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class GetLayoutResult
    {
        public List<GroupFrameDto> Groups { get; set; }
        public List<StaticBlockDto> StaticBlocks { get; set; }
    }

    public class SetGroupPositionInput
    {
        /// <summary>
        /// X and Y are non-nullable ints, so a body that omits them leaves them at 0.
        /// </summary>
        public string GroupId { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class SetGroupPositionResult
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class SetLayoutInput { public List<GroupPosition> Groups { get; set; } }

    public class SetLayoutResult
    {
        public bool Applied { get; set; }
        public List<GroupFrameDto> Groups { get; set; }
    }

    public class CopyGroupInput
    {
        public string GroupId { get; set; }
        /// <summary>
        /// Nullable here, unlike SetGroupPositionInput, so omitting a coordinate stays distinct
        /// from 0; CopyGroupResult always reports concrete X and Y.
        /// </summary>
        public int? X { get; set; }
        public int? Y { get; set; }
    }

    public class CopyGroupResult
    {
        public string NewGroupId { get; set; }
        public List<string> ActionIds { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    /// <summary>The bindings of an action as sent by an MCP caller: scalar values and arrays of rows.</summary>
    public class BindingsInput
    {
        public string Discriminator { get; set; }
        /// <summary>
        /// Each scalar key maps to a single string value.
        /// </summary>
        public Dictionary<string, string> Scalars { get; set; }
        /// <summary>
        /// Each key maps to a list of rows, and each row is a string-to-string dictionary, so all
        /// binding values arrive as strings.
        /// </summary>
        public Dictionary<string, IList<IDictionary<string, string>>> NestedArrays { get; set; }
    }
}
