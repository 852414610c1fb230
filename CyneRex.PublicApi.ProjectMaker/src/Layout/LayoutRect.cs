namespace CyneRex.PublicApi.ProjectMaker.Layout
{
    /// <summary>
    /// One rectangle handed to <see cref="LayoutPlanner"/> - an action group's footprint, or one of the
    /// static blocks it has to be kept clear of.
    /// </summary>
    public sealed class LayoutRect
    {
        public string Id { get; set; }

        public bool IsGroup { get; set; }

        /// <summary>
        /// An empty group is skipped as an obstacle and is never moved by reflow.
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// X and Y give the top-left corner; Y grows downward, since reflow pushes groups to larger
        /// Y.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
