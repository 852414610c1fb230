using System;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.PublicApi.ProjectMaker.InputSettings;
using CyneRex.PublicApi.ProjectMaker.Layout;

// A schema with two groups and a static note; moving "login" onto "parse" and the note is refused.
var layout = new[]
{
    new LayoutRect { Id = "login", IsGroup = true, X = 0, Y = 0, Width = 200, Height = 120 },
    new LayoutRect { Id = "parse", IsGroup = true, X = 400, Y = 0, Width = 200, Height = 120 },
    new LayoutRect { Id = "note-1", IsGroup = false, X = 450, Y = 150, Width = 100, Height = 60 },
};
var move = new GroupPosition { GroupId = "login", X = 380, Y = 60 };
Console.WriteLine($"move {move.GroupId} to ({move.X},{move.Y}):");
var conflicts = LayoutPlanner.FindConflicts(layout, new[] { move });
if (conflicts.Count == 0)
    Console.WriteLine("  no conflicts");
foreach (var c in conflicts)
    Console.WriteLine($"  {c.GroupId} overlaps groups [{string.Join(", ", c.ConflictingGroupIds)}] static blocks [{string.Join(", ", c.ConflictingStaticBlocks)}]");

// Reads an InputSetting name as the settings panel stores it.
var stored = args.Length > 0 ? args[0] : "Speed{Fast:1|Slow:2}";
Console.WriteLine($"input setting '{stored}': display '{InputSettingNameCodec.GetDisplayName(stored)}', bracket '{InputSettingNameCodec.GetBracketContent(stored)}'");
var values = InputSettingNameCodec.ParseValues(stored);
if (values == null)
    Console.WriteLine("  no value list");
else
    foreach (var v in values)
        Console.WriteLine($"  label '{v.Label}' value '{v.Value}'");
