// Stand-in for the ProjectMaker editor's side of the PublicApi: the routes of the open project
// (debugger, code API, GAC references, Google spreadsheets, input settings, layout) over ProjectState.
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.PublicApi.ProjectMaker.InputSettings;
using CyneRex.PublicApi.ProjectMaker.Layout;
using static PublicApiStub.StubServer;

namespace PublicApiStub;

/// <summary>The project open in the stand-in editor.</summary>
public sealed class ProjectState
{
    public sealed class Group
    {
        public string Id = "", Label = "";
        public int X, Y;
        public List<string> Actions = [];
    }

    public const int GroupWidth = 200;
    public static int Height(Group g) => 60 + 40 * g.Actions.Count;

    public readonly List<Group> Groups =
    [
        new() { Id = "g1", Label = "Login", X = 200, Y = 100, Actions = ["a1", "a2"] },
        new() { Id = "g2", Label = "Parse", X = 200, Y = 400, Actions = ["a3", "a4", "a5"] },
        new() { Id = "g3", Label = "Unused", X = 600, Y = 100 },
    ];
    public readonly List<StaticBlockDto> StaticBlocks = [new() { Id = "start", Kind = "Start", X = 20, Y = 20, Width = 80, Height = 80 }];
    public int NextId = 6;

    public DebugState Debug = DebugState.Idle;
    public int DebugIndex = -1;
    public List<string>? GacReferences;
    public readonly List<GoogleSpreadsheetDefinition> Spreadsheets = [];
    public List<InputSettingDefinition>? InputSettings;

    public List<(string GroupId, string ActionId)> Flow() => Groups.SelectMany(g => g.Actions.Select(a => (g.Id, a))).ToList();

    public List<LayoutRect> Rects() =>
        Groups.Select(g => new LayoutRect { Id = g.Id, IsGroup = true, IsEmpty = g.Actions.Count == 0, X = g.X, Y = g.Y, Width = GroupWidth, Height = Height(g) })
            .Concat(StaticBlocks.Select(s => new LayoutRect { Id = s.Id, X = s.X, Y = s.Y, Width = s.Width, Height = s.Height }))
            .ToList();

    public List<GroupFrameDto> Frames() =>
        Groups.Select(g => new GroupFrameDto { GroupId = g.Id, Label = g.Label, X = g.X, Y = g.Y, Width = GroupWidth, Height = Height(g), Count = g.Actions.Count }).ToList();
}

internal static class ProjectMakerRoutes
{
    private static readonly string[] InputTypes = ["Boolean", "Select", "Text", "FileName", "Number", "Label", "DropDown", "Tab", "Comment", "DropDownMultiSelect", "CaptchaModules", "SmsServices", "TranslateServices", "Password"];
    private static readonly string[] DisplayOnlyTypes = ["Label", "Tab", "Comment"];

    public static void Map(RouteGroupBuilder api, ProjectState p)
    {
        // One request at a time edits the project.
        Delegate Locked<T1>(Func<T1, IResult> f) => ([FromBody] T1 a) => { lock (p) return f(a); };
        Delegate Locked0(Func<IResult> f) => () => { lock (p) return f(); };

        MapOperation(api, "code_api_get", (string? typeName) => CodeApi(typeName));

        MapOperation(api, "debug_step", Locked0(() => DebugAdvance(p, runToEnd: false)));
        MapOperation(api, "debug_run", Locked0(() => DebugAdvance(p, runToEnd: true)));
        // Stand-in cubes finish at once, so a pause never finds a running cube.
        MapOperation(api, "debug_pause", () => Results.Json(new { accepted = true }));
        MapOperation(api, "debug_status", Locked0(() =>
        {
            var flow = p.Flow();
            var at = p.Debug == DebugState.Paused ? flow[p.DebugIndex] : default;
            return Results.Json(new DebugStatusResult { State = p.Debug, GroupId = at.GroupId, ActionId = at.ActionId });
        }));

        MapOperation(api, "gac_references_get", Locked0(() => Results.Json(new GetGacReferencesResult { References = p.GacReferences ?? [], TotalCount = p.GacReferences?.Count ?? 0 })));
        MapOperation(api, "gac_references_set", Locked((SetGacReferencesInput input) =>
        {
            bool created = p.GacReferences is null;
            p.GacReferences = (input.References ?? []).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return Results.Json(new SetGacReferencesResult { References = p.GacReferences, TotalCount = p.GacReferences.Count, BlockCreated = created });
        }));

        MapOperation(api, "google_spreadsheets_list", Locked0(() => Results.Json(new GetGoogleSpreadsheetsResult { GoogleSpreadsheets = p.Spreadsheets })));
        MapOperation(api, "google_spreadsheets_add", Locked((AddGoogleSpreadsheetsInput input) => Batch(input.GoogleSpreadsheets, d => d.Name, d =>
            FindSheet(p, d.Name) is not null ? "already_exists" : Do(() => p.Spreadsheets.Add(d)))));
        MapOperation(api, "google_spreadsheets_update", Locked((UpdateGoogleSpreadsheetsInput input) => Batch(input.GoogleSpreadsheets, d => d.Name, d =>
        {
            var s = FindSheet(p, d.Name);
            if (s is null) return "not_found";
            if (!string.IsNullOrEmpty(d.NewName) && FindSheet(p, d.NewName) is not null) return "already_exists";
            foreach (var prop in typeof(GoogleSpreadsheetDefinition).GetProperties().Where(pr => pr.Name is not "Name" and not "NewName"))
                if (prop.GetValue(d) is { } v) prop.SetValue(s, v);
            if (!string.IsNullOrEmpty(d.NewName)) s.Name = d.NewName;
            return null;
        })));
        MapOperation(api, "google_spreadsheets_delete", Locked((RemoveGoogleSpreadsheetsInput input) => Batch(input.Names, n => n, n =>
            p.Spreadsheets.RemoveAll(s => s.Name == n) == 0 ? "not_found" : null)));

        MapOperation(api, "project_input_settings_list", Locked0(() => Results.Json(new GetInputSettingsResult
        {
            Settings = (p.InputSettings ?? []).Select(s => new InputSettingDefinition
            {
                Name = s.Name, DisplayName = InputSettingNameCodec.GetDisplayName(s.Name), Type = s.Type, Variable = s.Variable,
                DefaultValue = s.DefaultValue, Help = s.Help, Values = InputSettingNameCodec.ParseValues(s.Name),
            }).ToList(),
            TotalCount = p.InputSettings?.Count ?? 0,
            SettingsType = p.InputSettings is null ? "None" : "InputSettings",
        })));
        MapOperation(api, "project_input_settings_add", Locked((AddInputSettingsInput input) => Batch(input.Settings, d => d.Name, d =>
        {
            if (!InputTypes.Contains(d.Type)) return $"unknown type '{d.Type}'";
            if (string.IsNullOrEmpty(d.Variable) && !DisplayOnlyTypes.Contains(d.Type)) return "'variable' is required for this type";
            if (!TryStore(d.Name, d.Type, d.Values, out var stored, out var error)) return error;
            if (FindSetting(p, d.Name) is not null) return "already_exists";
            (p.InputSettings ??= []).Add(new InputSettingDefinition { Name = stored, Type = d.Type, Variable = d.Variable, DefaultValue = d.DefaultValue, Help = d.Help });
            return null;
        })));
        MapOperation(api, "project_input_settings_update", Locked((UpdateInputSettingsInput input) => Batch(input.Settings, d => d.Name, d =>
        {
            var s = FindSetting(p, d.Name);
            if (s is null) return "not_found";
            var type = d.Type ?? s.Type;
            if (!InputTypes.Contains(type)) return $"unknown type '{type}'";
            var display = string.IsNullOrEmpty(d.NewName) ? InputSettingNameCodec.GetDisplayName(s.Name) : d.NewName;
            if (!TryStore(display, type, d.Values ?? InputSettingNameCodec.ParseValues(s.Name), out var stored, out var error)) return error;
            (s.Name, s.Type) = (stored, type);
            s.Variable = d.Variable ?? s.Variable;
            s.DefaultValue = d.DefaultValue ?? s.DefaultValue;
            s.Help = d.Help ?? s.Help;
            return null;
        })));
        MapOperation(api, "project_input_settings_delete", Locked((RemoveInputSettingsInput input) => Batch(input.Names, n => n, n =>
            FindSetting(p, n) is { } s ? Do(() => p.InputSettings!.Remove(s)) : "not_found")));
        MapOperation(api, "project_input_settings_reorder", Locked((ReorderInputSettingsInput input) =>
        {
            var current = p.InputSettings ?? [];
            var ordered = (input.Names ?? []).Select(n => FindSetting(p, n)).ToList();
            if (ordered.Count != current.Count || ordered.Any(s => s is null) || ordered.Distinct().Count() != current.Count)
                return Error(409, "failed_precondition", "List every input setting exactly once.");
            p.InputSettings = ordered!;
            return Results.Json(new ReorderInputSettingsResult { Names = p.InputSettings.Select(s => s.Name).ToList() });
        }));
        MapOperation(api, "project_input_settings_block_delete", Locked0(() =>
        {
            bool removed = p.InputSettings is not null;
            p.InputSettings = null;
            return Results.Json(new RemoveInputSettingsBlockResult { Removed = removed, SettingsType = "None" });
        }));

        MapOperation(api, "layout_get", Locked0(() => Results.Json(new GetLayoutResult { Groups = p.Frames(), StaticBlocks = p.StaticBlocks })));
        MapOperation(api, "group_position_set", (string groupId, SetGroupPositionResult body) =>
        {
            lock (p) return Move(p, [new GroupPosition { GroupId = groupId, X = body.X, Y = body.Y }]) ?? Results.Json(body);
        });
        MapOperation(api, "layout_set", Locked((SetLayoutInput input) =>
        {
            var moves = input.Groups ?? [];
            if (moves.Select(m => m.GroupId).Distinct().Count() != moves.Count)
                return Error(400, "invalid_argument", "A group may appear only once.");
            return Move(p, moves) ?? Results.Json(new SetLayoutResult { Applied = true, Groups = p.Frames() });
        }));
        MapOperation(api, "group_copy", (string groupId, CopyGroupInput body) =>
        {
            lock (p) return Copy(p, groupId, body.X, body.Y);
        });
    }

    private static string? Do(Action a) { a(); return null; }

    private static IResult Batch<T>(List<T>? items, Func<T, string> name, Func<T, string?> apply) =>
        Results.Json(new BatchItemsResult
        {
            Items = (items ?? []).Select(i => apply(i) is { } error
                ? new BatchItemResult { Name = name(i), Success = false, Error = error }
                : new BatchItemResult { Name = name(i), Success = true }).ToList(),
        });

    private static GoogleSpreadsheetDefinition? FindSheet(ProjectState p, string? name) => p.Spreadsheets.FirstOrDefault(s => s.Name == name);

    // By the name as stored, or by the displayed name when only one field goes by it.
    private static InputSettingDefinition? FindSetting(ProjectState p, string? name)
    {
        var all = p.InputSettings ?? [];
        var byDisplay = all.Where(s => InputSettingNameCodec.GetDisplayName(s.Name) == name).ToList();
        return all.FirstOrDefault(s => s.Name == name) ?? (byDisplay.Count == 1 ? byDisplay[0] : null);
    }

    private static bool TryStore(string? display, string? type, IList<InputSettingValue>? values, out string stored, out string error)
    {
        bool ok = InputSettingNameCodec.TryBuildStoredName(display, values, labelsSupported: type != "Select",
            commaSpaceBreaksValues: type == "DropDownMultiSelect", out var s, out var e);
        (stored, error) = (s ?? "", e ?? "");
        return ok;
    }

    private static IResult DebugAdvance(ProjectState p, bool runToEnd)
    {
        var flow = p.Flow();
        // From Idle the run starts on the first cube; a step executes the current cube and pauses on the next.
        int next = (p.Debug == DebugState.Idle ? 0 : p.DebugIndex) + 1;
        if (runToEnd || next >= flow.Count) (p.Debug, p.DebugIndex) = (DebugState.Idle, -1);
        else (p.Debug, p.DebugIndex) = (DebugState.Paused, next);
        return Results.Json(new { accepted = true });
    }

    private static IResult? Move(ProjectState p, List<GroupPosition> moves)
    {
        foreach (var m in moves)
        {
            var g = p.Groups.FirstOrDefault(x => x.Id == m.GroupId);
            if (g is null) return Error(404, "not_found", $"Group '{m.GroupId}' does not exist.");
            if (g.Actions.Count == 0) return Error(409, "failed_precondition", $"Group '{m.GroupId}' has no cubes and cannot be moved.");
        }
        var conflicts = LayoutPlanner.FindConflicts(p.Rects(), moves);
        if (conflicts.Count > 0)
            return Error(409, "failed_precondition", "Groups would overlap: " + string.Join("; ", conflicts.Select(Describe)), conflicts);
        foreach (var m in moves)
        {
            var g = p.Groups.First(x => x.Id == m.GroupId);
            (g.X, g.Y) = (m.X, m.Y);
        }
        return null;
    }

    private static string Describe(LayoutConflictDto c) =>
        $"{c.GroupId} overlaps {string.Join(", ", c.ConflictingGroupIds.Concat(c.ConflictingStaticBlocks))}";

    private static IResult Copy(ProjectState p, string groupId, int? x, int? y)
    {
        var source = p.Groups.FirstOrDefault(g => g.Id == groupId);
        if (source is null) return Error(404, "not_found", $"Group '{groupId}' does not exist.");
        if (x.HasValue != y.HasValue) return Error(400, "invalid_argument", "Pass x and y together, or neither.");
        var rects = p.Rects();
        LayoutConflictDto? conflict = null;
        var candidate = new LayoutRect { Id = "copy", IsGroup = true, Width = ProjectState.GroupWidth, Height = ProjectState.Height(source) };
        // Given coordinates are tried as they are; otherwise step down and to the right of the original.
        var spots = x.HasValue ? [(x.Value, y!.Value)] : Enumerable.Range(1, 20).Select(step => (source.X + 40 * step, source.Y + 40 * step));
        foreach (var spot in spots)
        {
            (candidate.X, candidate.Y) = spot;
            conflict = LayoutPlanner.FindConflictsForRect(rects, candidate);
            if (conflict is null) break;
        }
        if (conflict is not null) return Error(409, "failed_precondition", "No room for the copy: " + Describe(conflict), new[] { conflict });
        var copy = new ProjectState.Group
        {
            Id = "g" + p.NextId++, Label = source.Label, X = (int)candidate.X, Y = (int)candidate.Y,
            Actions = source.Actions.Select(_ => "a" + p.NextId++).ToList(),
        };
        p.Groups.Add(copy);
        return Results.Json(new CopyGroupResult { NewGroupId = copy.Id, ActionIds = copy.Actions, X = copy.X, Y = copy.Y });
    }

    // The API digest of the PublicApi libraries the stand-in carries, read by reflection.
    private static IResult CodeApi(string? typeName)
    {
        var assemblies = new[] { typeof(InputSettingNameCodec).Assembly, typeof(CyneRex.PublicApi.Contracts.Common.ApiError).Assembly };
        var types = assemblies.SelectMany(a => a.GetExportedTypes()).ToList();
        static string Kind(Type t) => t.IsEnum ? "enum" : t.IsInterface ? "interface" : t.IsValueType ? "struct" : "class";
        if (typeName is null)
            return Results.Json(new GetCodeApiResult
            {
                Sources = assemblies.Select(a => a.GetName().Name!).ToList(),
                Types = types.Select(t => new CodeApiTypeDto { Name = t.Name, Ns = t.Namespace, Kind = Kind(t) }).ToList(),
            });
        var type = types.FirstOrDefault(t => t.FullName == typeName) ?? types.FirstOrDefault(t => t.Name == typeName);
        if (type is null) return Error(404, "not_found", $"No type '{typeName}' in the code API.");
        return Results.Json(new GetCodeApiResult
        {
            Type = new CodeApiTypeDto
            {
                Name = type.Name, FullName = type.FullName, Ns = type.Namespace, Kind = Kind(type), BaseType = type.BaseType?.FullName,
                Interfaces = type.GetInterfaces().Select(i => i.FullName ?? i.Name).ToList(),
                Members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Where(m => m is not MethodBase { IsSpecialName: true })
                    .Select(m => new CodeApiMemberDto { Kind = m.MemberType.ToString(), Name = m.Name, Signature = m.ToString() }).ToList(),
            },
        });
    }
}
