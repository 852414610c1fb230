using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker.Rendering
{
    /// <summary>
    /// What the planner decided the image looks like: which rectangle of the drawing the bitmap shows, the scale
    /// the drawing is multiplied by, the resulting bitmap size in pixels, and whether the region had to be cut
    /// to stay within the bitmap size limit. A caller needs both the pixel size and the region: the size to
    /// allocate, the region to map a pixel back onto a schema coordinate.
    /// </summary>
    public sealed class DiagramFrame
    {
        /// <summary>
        /// The drawing-space rectangle the bitmap shows. In <see cref="DiagramImageMode.Full"/> it is the whole
        /// graph's bounding box; in <see cref="DiagramImageMode.Visible"/> it is the part under the editor's
        /// viewport.
        /// </summary>
        public DiagramBoundsDto Region { get; set; }

        /// <summary>The drawing-space-to-pixel multiplier.</summary>
        public float Scale { get; set; }

        /// <summary>Width of the planned bitmap in pixels, capped at <see cref="DiagramFramePlanner.MaxImageSide"/>.</summary>
        public int PixelWidth { get; set; }

        /// <summary>Height of the planned bitmap in pixels, capped at <see cref="DiagramFramePlanner.MaxImageSide"/>.</summary>
        public int PixelHeight { get; set; }

        /// <summary>
        /// True when <see cref="Region"/> had to give up the part of the drawing below or right of what fits
        /// so the bitmap stays within the pixel limit. Always together with <see cref="Note"/>.
        /// </summary>
        public bool IsTruncated { get; set; }

        /// <summary>
        /// States what the caller is actually getting wherever the result is not the exact request: cut off,
        /// or drawn whole instead of as the visible window, or an empty canvas.
        /// </summary>
        public string Note { get; set; }
    }
}
