/*
 * Exposes the schema canvas to an MCP client as tools for reading group frames and static blocks,
 * moving one group, moving several at once and copying a group. Each tool passes its body to
 * Invoke, which hands the tool name, the body and a parameter summary to McpToolInvoker with this
 * class's logger. Each body then calls the matching INeuroBotIntegration method and wraps its
 * result in McpToolResponse.Ok. SetLayout parses its JSON argument itself with System.Text.Json
 * instead of going through ToolJson. For the same reason the class has its own CountOrZero to
 * build the log summary. Apart from the injected dependencies the class holds no state.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// MCP tool wrappers for laying out a project's schema: where each group of cubes sits on the canvas.
/// </summary>
public class LayoutTools
{
    /// <summary>
    /// All layout reads and writes go through this integration. Coordinates are neither checked nor
    /// cached in this class.
    /// </summary>
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<LayoutTools> _logger;

    public LayoutTools(INeuroBotIntegration neuroBotIntegration, ILogger<LayoutTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns the frame of every group on the schema: groupId, label, x, y, width, height and how many cubes it holds. Cubes have no coordinates of their own, they sit at their group's position in group order, so this is the whole layout. Call this BEFORE any layout write: the editor rebases the entire schema when content nears the edge of the canvas, so coordinates are only valid for the current frame and stale ones will land in the wrong place. Width is set by the theme, height grows with the cube count and the caption, which is what you need to align neighbouring groups by height or to find a free spot. 'staticBlocks' lists the other things taking up room, such as Start and notes: you cannot move those, but a group cannot be placed over one either, so count them in when looking for space.")]
    public McpToolResponse GetLayout()
    {
        return Invoke(
            nameof(GetLayout),
            () =>
            {
                // GetLayout takes no input. Groups and static blocks are returned side by side so
                // a caller can check free space against both.
                GetLayoutResult result = _neuroBotIntegration.GetLayout().Result;
                return McpToolResponse.Ok(new { groups = result.Groups, staticBlocks = result.StaticBlocks });
            });
    }

    [McpServerTool]
    [Description(
        "Moves one group so its frame's top-left corner sits at (x, y). The cubes inside and the lines attached to them move with it. Refused when the group would overlap another group or a static block such as Start, the same way the editor cancels such a drag; the error then names what was in the way and nothing has changed. A group with no cubes cannot be moved, since it has nothing drawn on the schema. Read GetLayout first to pick free coordinates. To move several groups use SetLayout, which is one redraw and one undo step rather than several.")]
    public McpToolResponse SetGroupPosition(
        [Description("ID of the group to move (from GetLayout or GetProjectStructure).")] string groupId,
        [Description("New left edge of the group's frame.")] int x,
        [Description("New top edge of the group's frame.")] int y)
    {
        return Invoke(
            nameof(SetGroupPosition),
            () =>
            {
                // x and y are forwarded exactly as given. This method does no range or overlap
                // check of its own.
                SetGroupPositionResult result = _neuroBotIntegration.SetGroupPosition(new SetGroupPositionInput
                {
                    GroupId = groupId,
                    X = x,
                    Y = y
                }).Result;
                // The reply echoes the X and Y reported in the integration's result, not the
                // values the caller requested.
                return McpToolResponse.Ok(new { x = result.X, y = result.Y });
            },
            $"groupId={groupId}, x={x}, y={y}");
    }

    [McpServerTool]
    [Description(
        "Moves many groups at once: one redraw and one undo step, which is the only practical way to align a schema of a few hundred cubes. Groups you leave out stay where they are. The whole target layout is checked before anything moves, so either every listed group is placed or none is: if any group would overlap another group or a static block, the call is refused with the conflicts listed and the schema is untouched. Returns the frames of all groups afterwards, so you can see where things actually landed, since the editor may rebase everything. Read GetLayout first.")]
    public McpToolResponse SetLayout(
        [Description("JSON array of positions, e.g. '[{\"groupId\":\"<id>\",\"x\":100,\"y\":200},{\"groupId\":\"<id2>\",\"x\":400,\"y\":200}]'. Every entry needs all three fields, and a group may appear only once.")]
        string groups)
    {
        return Invoke(
            nameof(SetLayout),
            () =>
            {
                // The declaration sits outside the try block so the parsed list stays in scope for
                // the integration call after the catch.
                List<GroupPosition> parsed;
                try
                {
                    // Web defaults make property matching case-insensitive with camelCase naming,
                    // so "groupId", "x" and "y" bind to GroupPosition's members. A bare JSON null
                    // deserializes to null and is replaced by an empty list, which is then sent on
                    // as a layout with no groups.
                    parsed = System.Text.Json.JsonSerializer.Deserialize<List<GroupPosition>>(
                                 groups,
                                 new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? new List<GroupPosition>();
                }
                catch (System.Text.Json.JsonException ex)
                {
                    // Only JsonException is caught here. It turns malformed JSON or a type
                    // mismatch, such as "x":"abc", into a failure reply before the integration is
                    // called.
                    return McpToolResponse.Fail($"Invalid groups JSON: {ex.Message}");
                }

                SetLayoutResult result = _neuroBotIntegration.SetLayout(new SetLayoutInput
                {
                    Groups = parsed
                }).Result;
                // 'applied' and the full list of group frames come straight from the integration
                // result.
                return McpToolResponse.Ok(new { applied = result.Applied, groups = result.Groups });
            },
            $"count={CountOrZero(groups)}");
    }

    [McpServerTool]
    [Description(
        "Copies a group with all its cubes and their settings inside the open project, either at (x, y) or, with both left out, at the first free spot found stepping down and to the right of the original. Copying from a different project is not available here. The copy gets new ids, which are returned, along with the coordinates it ended up at. Cubes that only make sense as a pair with something else are not duplicated: a captcha wait is dropped and an asynchronous recognise is turned synchronous, matching what pasting in the editor does. Refused when the coordinates you gave would overlap another group or a static block, or when no free spot was found nearby, and the error then names what was in the way; pass x and y explicitly to place it yourself.")]
    public McpToolResponse CopyGroup(
        [Description("ID of the group to copy (from GetLayout or GetProjectStructure).")] string groupId,
        [Description("Optional left edge for the copy. Pass together with y, or leave both out to have a free spot found near the original.")] int? x = null,
        [Description("Optional top edge for the copy.")] int? y = null)
    {
        // Only groupId goes into the log summary; the optional coordinates are not recorded.
        return Invoke(
            nameof(CopyGroup),
            () =>
            {
                // A null x or y is forwarded as null. This method does not check that both are
                // given together.
                CopyGroupResult result = _neuroBotIntegration.CopyGroup(new CopyGroupInput
                {
                    GroupId = groupId,
                    X = x,
                    Y = y
                }).Result;
                // The new group id, the ids of the copied cubes and the final position are passed
                // back as the integration reports them.
                return McpToolResponse.Ok(new
                {
                    newGroupId = result.NewGroupId,
                    actionIds = result.ActionIds,
                    x = result.X,
                    y = result.Y
                });
            },
            $"groupId={groupId}");
    }

    /// <summary>
    /// This counts the top-level elements of a JSON array for the log summary and falls back to 0
    /// for anything else. For example, "[{...},{...}]" gives 2 and "{}" gives 0. Unparsable text,
    /// or a null raw string, throws inside Parse, and the catch turns that into 0.
    /// </summary>
    private static int CountOrZero(string raw)
    {
        try
        {
            // The using declaration disposes the JsonDocument, which holds pooled buffers, as soon
            // as the count is read.
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                ? doc.RootElement.GetArrayLength()
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// This is the same forwarding helper as InputSettingsTools.Invoke, bound to this class's
    /// logger.
    /// </summary>
    private McpToolResponse Invoke(
        string toolName,
        Func<McpToolResponse> action,
        string? parameters = null)
    {
        return McpToolInvoker.Invoke(_logger, toolName, action, parameters);
    }
}
