using System;
using System.Collections.Generic;
using System.Linq;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker.Layout
{
    /// <summary>
    /// Diagram-space rectangle math for moving and resizing action groups: finds which groups and static
    /// blocks a proposed position would overlap, and plans how groups below a grown group have to move down.
    /// </summary>
    public static class LayoutPlanner
    {
        /// <summary>
        /// Every overlap the proposed moves cause, not just the first, one entry per moved group that
        /// overlaps anything. Empty groups are never counted as obstacles.
        /// </summary>
        public static IReadOnlyList<LayoutConflictDto> FindConflicts(
            IEnumerable<LayoutRect> currentRects,
            IEnumerable<GroupPosition> moves)
        {
            // Null lists and null items are tolerated and simply ignored.
            var rects = (currentRects ?? Enumerable.Empty<LayoutRect>())
                .Where(item => item != null)
                .ToList();
            // A move without a group id can match no rectangle, so it is dropped here.
            var moveList = (moves ?? Enumerable.Empty<GroupPosition>())
                .Where(item => item != null && !string.IsNullOrEmpty(item.GroupId))
                .ToList();

            var proposed = new List<LayoutRect>(rects.Count);
            foreach (var rect in rects)
            {
                // With duplicate moves for one group, only the first is applied to the layout;
                // static blocks never move.
                var move = rect.IsGroup
                    ? moveList.FirstOrDefault(item => item.GroupId == rect.Id)
                    : null;
                proposed.Add(new LayoutRect
                {
                    Id = rect.Id,
                    IsGroup = rect.IsGroup,
                    IsEmpty = rect.IsEmpty,
                    X = move != null ? move.X : rect.X,
                    Y = move != null ? move.Y : rect.Y,
                    Width = rect.Width,
                    Height = rect.Height,
                });
            }

            var conflicts = new List<LayoutConflictDto>();
            // Every move is checked against the layout with all moves applied, so two groups moved
            // into each other are reported both ways.
            foreach (var move in moveList)
            {
                // A move for an unknown id, or for the id of a static block, produces no entry.
                var candidate = proposed.FirstOrDefault(item => item.IsGroup && item.Id == move.GroupId);
                if (candidate == null)
                    continue;

                var conflictingGroupIds = new List<string>();
                var conflictingStaticBlocks = new List<string>();
                foreach (var other in proposed)
                {
                    // Compared by reference rather than id, so only the candidate itself is
                    // skipped; another rectangle with the same id still counts.
                    if (ReferenceEquals(other, candidate))
                        continue;
                    // An empty group is no obstacle, but static blocks always count, even when
                    // flagged empty.
                    if (other.IsGroup && other.IsEmpty)
                        continue;
                    if (!Overlaps(candidate, other))
                        continue;

                    if (other.IsGroup)
                        conflictingGroupIds.Add(other.Id);
                    else
                        conflictingStaticBlocks.Add(other.Id);
                }

                if (conflictingGroupIds.Count == 0 && conflictingStaticBlocks.Count == 0)
                    continue;

                conflicts.Add(new LayoutConflictDto
                {
                    GroupId = move.GroupId,
                    ConflictingGroupIds = conflictingGroupIds,
                    ConflictingStaticBlocks = conflictingStaticBlocks,
                });
            }

            return conflicts;
        }

        /// <summary>
        /// Checks a single candidate rectangle against the current layout, for changes that alter a group's
        /// size rather than its position. Returns the same kind of conflict <c>FindConflicts</c> produces, or
        /// null when the candidate overlaps nothing but empty groups.
        /// </summary>
        public static LayoutConflictDto FindConflictsForRect(IEnumerable<LayoutRect> currentRects, LayoutRect candidate)
        {
            if (candidate == null)
                return null;

            var conflictingGroupIds = new List<string>();
            var conflictingStaticBlocks = new List<string>();
            // Unlike FindConflicts, the candidate is not skipped here; a caller checking a group's
            // new size should leave its old rectangle out of currentRects, or it reports itself.
            foreach (var other in (currentRects ?? Enumerable.Empty<LayoutRect>()).Where(item => item != null))
            {
                if (other.IsGroup && other.IsEmpty)
                    continue;
                if (!Overlaps(candidate, other))
                    continue;

                if (other.IsGroup)
                    conflictingGroupIds.Add(other.Id);
                else
                    conflictingStaticBlocks.Add(other.Id);
            }

            if (conflictingGroupIds.Count == 0 && conflictingStaticBlocks.Count == 0)
                return null;

            return new LayoutConflictDto
            {
                GroupId = candidate.Id,
                ConflictingGroupIds = conflictingGroupIds,
                ConflictingStaticBlocks = conflictingStaticBlocks,
            };
        }

        /// <summary>
        /// After a group grew, pushes down every non-empty group below it that shares some horizontal span
        /// with it, keeping at least <paramref name="minGap"/> between them. Groups are settled top to bottom,
        /// and a group that was pushed down in turn pushes the groups under it. Returns the new position of
        /// each group that actually had to move, in the order they were settled - empty when nothing moved.
        /// </summary>
        public static IReadOnlyList<GroupPosition> PlanReflow(IEnumerable<LayoutRect> currentRects, string grownGroupId, int minGap)
        {
            var moves = new List<GroupPosition>();
            if (string.IsNullOrEmpty(grownGroupId))
                return moves;

            var rects = (currentRects ?? Enumerable.Empty<LayoutRect>()).Where(item => item != null).ToList();
            // Ids compare ordinally here, and only a group can be the grown one.
            var grown = rects.FirstOrDefault(item => item.IsGroup && string.Equals(item.Id, grownGroupId, StringComparison.Ordinal));
            if (grown == null)
                return moves;

            var settled = new List<LayoutRect> { grown };
            // Only groups whose top lies strictly below the grown group's top are considered.
            // Sorting by Y, then by id, makes the result the same for any input order.
            foreach (var group in rects
                .Where(item => item.IsGroup && !item.IsEmpty && item.Y > grown.Y)
                .Where(item => !string.Equals(item.Id, grownGroupId, StringComparison.Ordinal))
                .OrderBy(item => item.Y)
                .ThenBy(item => item.Id, StringComparer.Ordinal))
            {
                var requiredY = group.Y;
                // Groups already in place, plus the grown group and every group moved so far, push
                // this one; a group left where it was is not added and so pushes nothing.
                foreach (var placed in settled)
                {
                    if (!SharesColumn(placed, group))
                        continue;
                    // Example: a group at Y 100 with height 80 and minGap 20 requires Y 200 or
                    // more for anything beneath it in the same column.
                    var bottom = placed.Y + placed.Height + minGap;
                    if (bottom > requiredY)
                        requiredY = bottom;
                }

                // A group already clear of everything above it stays put and is not reported.
                if (requiredY <= group.Y)
                    continue;

                // The rectangle at its new position, so later groups are measured against where it
                // will be.
                settled.Add(new LayoutRect
                {
                    Id = group.Id,
                    IsGroup = true,
                    X = group.X,
                    Y = requiredY,
                    Width = group.Width,
                    Height = group.Height,
                });
                moves.Add(new GroupPosition
                {
                    GroupId = group.Id,
                    X = (int)Math.Round(group.X),
                    Y = (int)Math.Round(requiredY),
                });
            }

            return moves;
        }

        private static bool SharesColumn(LayoutRect a, LayoutRect b)
            => a.X < b.X + b.Width && b.X < a.X + a.Width;

        private static bool Overlaps(LayoutRect a, LayoutRect b)
            => a.X < b.X + b.Width && b.X < a.X + a.Width
                && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
    }
}
