using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker.Rendering
{
    /// <summary>
    /// The raw measurements the planner needs to build a <see cref="DiagramFrame"/>: the bounds of the
    /// diagram itself and the part of it the schema window shows.
    /// </summary>
    public sealed class DiagramFrameSource
    {
        /// <summary>
        /// The whole schema in drawing-space units. Null or empty when there is nothing to draw.
        /// </summary>
        public DiagramBoundsDto Content { get; set; }

        /// <summary>
        /// The part of the drawing the schema window shows right now, in the same drawing-space units as
        /// <see cref="Content"/>. Null when there is no window, or it reports no size yet.
        /// </summary>
        public DiagramBoundsDto Viewport { get; set; }

        /// <summary>
        /// The editor's own zoom, drawing-space to pixel. A <see cref="DiagramImageMode.Visible"/> image with
        /// no requested size is drawn at this factor.
        /// </summary>
        public float Zoom { get; set; }
    }
}
