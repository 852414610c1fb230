using System.Collections.Generic;

namespace CyneRex.PublicApi.ProjectMaker.Graph
{
    /// <summary>
    /// A grouped action as the graph needs it: what it is, what it does, and how control leaves it. Carries
    /// the raw transition strings rather than resolved references; resolving them is the graph's job.
    /// </summary>
    public sealed class GraphSourceAction
    {
        public string ActionId { get; set; }

        /// <summary>Stored class name. Null when none was stored.</summary>
        public string Type { get; set; }

        /// <summary>The authored action line, as stored.</summary>
        public string Action { get; set; }

        public string Comment { get; set; }

        /// <summary>The user's own words, as stored.</summary>
        public string UserText { get; set; }

        public bool Disabled { get; set; }

        public bool Breakpoint { get; set; }

        public bool Optional { get; set; }

        /// <summary>
        /// True when this action is a switch. Kept explicit rather than derived from <c>SwitchCasesRaw</c> or
        /// <c>SwitchDefaultRaw</c>, both of which a switch with no cases and no default would leave empty too.
        /// </summary>
        public bool IsSwitch { get; set; }

        /// <summary>Stored content identifier.</summary>
        public string ContentHash { get; set; }

        /// <summary><c>OnSuccessId</c> exactly as stored.</summary>
        public string OnSuccessRaw { get; set; }

        /// <summary>The id of the action that follows implicitly when no explicit success target is stored.</summary>
        public string ImplicitNextId { get; set; }

        /// <summary>The error target exactly as stored.</summary>
        public string OnErrorRaw { get; set; }

        /// <summary>Switch default target, stored raw.</summary>
        public string SwitchDefaultRaw { get; set; }

        /// <summary>Switch case targets, stored raw; in their own order.</summary>
        public IReadOnlyList<string> SwitchCasesRaw { get; set; }
    }

    /// <summary>One action group as the graph sees it.</summary>
    public sealed class GraphSourceGroup
    {
        public string GroupId { get; set; }

        /// <summary>Stored verbatim. Null for an unnamed group.</summary>
        public string Label { get; set; }

        /// <summary>Top-left, diagram space.</summary>
        public int X { get; set; }

        public int Y { get; set; }

        /// <summary>
        /// Kept in the group's own order, which is what defines the implicit next action.
        /// </summary>
        public IReadOnlyList<GraphSourceAction> Actions { get; set; }
    }
}
