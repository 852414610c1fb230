/*
 * Checks LayoutPlanner's overlap detection and reflow on plain rectangles of groups and static
 * blocks. FindConflicts applies proposed group moves and reports, for each moved group, the other
 * groups and the static blocks it would overlap. FindConflictsForRect does the same for a single
 * candidate rectangle. PlanReflow pushes the groups below a grown group down by a gap. Empty
 * groups never count as obstacles, while an empty static block still does.
 */
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.PublicApi.ProjectMaker.Layout;
using Xunit;

namespace Net10.Tests;

public class LayoutPlannerTests
{
    /// <summary>
    /// G and S build group and static-block rectangles; both are 100 x 100 unless G is given a
    /// size.
    /// </summary>
    private static LayoutRect G(string id, double x, double y, double w = 100, double h = 100, bool empty = false)
        => new LayoutRect { Id = id, IsGroup = true, IsEmpty = empty, X = x, Y = y, Width = w, Height = h };

    private static LayoutRect S(string id, double x, double y, bool empty = false)
        => new LayoutRect { Id = id, IsGroup = false, IsEmpty = empty, X = x, Y = y, Width = 100, Height = 100 };

    [Fact]
    public void FindConflicts_ReportsGroupsAndStaticBlocks_IgnoresEmptyGroups()
    {
        var rects = new[] { G("a", 0, 0), G("b", 500, 0), S("note", 540, 50, empty: true), G("empty", 520, 20, empty: true), G("c", 1000, 0) };

        // Moving a to x 450 spans 450 to 550. That overlaps b at 500 and the note at 540, while
        // the empty group at 520 and c at 1000 are not reported.
        var conflicts = LayoutPlanner.FindConflicts(rects, new[] { new GroupPosition { GroupId = "a", X = 450, Y = 10 } });

        var c = Assert.Single(conflicts);
        Assert.Equal("a", c.GroupId);
        Assert.Equal(new[] { "b" }, c.ConflictingGroupIds);
        Assert.Equal(new[] { "note" }, c.ConflictingStaticBlocks);
    }

    [Fact]
    public void FindConflicts_TwoGroupsMovedIntoEachOtherAreReportedBothWays_UnknownAndStaticIdsIgnored()
    {
        var rects = new[] { G("a", 0, 0), G("b", 500, 0), S("s", 2000, 0) };
        var moves = new[]
        {
            new GroupPosition { GroupId = "a", X = 300, Y = 300 }, new GroupPosition { GroupId = "b", X = 350, Y = 350 },
            new GroupPosition { GroupId = "s", X = 0, Y = 0 }, new GroupPosition { GroupId = "zz", X = 0, Y = 0 }, null!,
        };

        var conflicts = LayoutPlanner.FindConflicts(rects, moves);

        // a at 300 to 400 and b at 350 to 450 overlap each other, so each is reported once with
        // the other. The move for the static block, the unknown id and the null entry add nothing,
        // and null arguments give an empty result rather than an exception.
        Assert.Equal(new[] { "a", "b" }, conflicts.Select(c => c.GroupId));
        Assert.Empty(LayoutPlanner.FindConflicts(null!, null!));
    }

    [Fact]
    public void FindConflictsForRect_NullWhenOnlyEmptyGroupsOverlap_ElseTheStaticBlock()
    {
        var candidate = G("a", 0, 0, 300, 300);

        // The candidate spans 0 to 300. Only an empty group overlaps it and "far" starts at 400,
        // so the result is null rather than an empty conflict.
        Assert.Null(LayoutPlanner.FindConflictsForRect(new[] { G("e", 10, 10, empty: true), G("far", 400, 0) }, candidate));
        // A static block at 200,200 does overlap, so the conflict names the candidate's id and has
        // an empty group list.
        var c = LayoutPlanner.FindConflictsForRect(new[] { S("s", 200, 200) }, candidate);
        Assert.Equal("a", c.GroupId);
        Assert.Equal(new[] { "s" }, c.ConflictingStaticBlocks);
        Assert.Empty(c.ConflictingGroupIds);
    }

    [Fact]
    public void PlanReflow_PushesSameColumnGroupsDownInChain_LeavesOthers()
    {
        // The empty group sits just below grown in the same column, so this list also checks that
        // empty groups are neither pushed nor push others.
        var rects = new[]
        {
            G("grown", 0, 100, 200, 300),     // bottom 400
            G("below", 50, 350, 100, 100),    // must go to 420, bottom 520
            G("chain", 0, 480, 100, 50),      // pushed by "below": 540
            G("side", 500, 200),              // other column: stays
            G("clear", 0, 900),               // already clear: stays
            G("emptyBelow", 0, 380, empty: true),
        };

        // Trace with a gap of 20: grown ends at 400, so below moves to 400 + 20 = 420 and ends at
        // 520, and then chain moves to 520 + 20 = 540. side lies outside the column and clear
        // already starts lower, so neither moves.
        var moves = LayoutPlanner.PlanReflow(rects, "grown", 20);

        Assert.Equal(new[] { ("below", 50, 420), ("chain", 0, 540) }, moves.Select(m => (m.GroupId, m.X, m.Y)));
        // Ids are matched case-sensitively: "GROWN" finds no group and no moves are planned.
        Assert.Empty(LayoutPlanner.PlanReflow(rects, "GROWN", 20));
    }
}
