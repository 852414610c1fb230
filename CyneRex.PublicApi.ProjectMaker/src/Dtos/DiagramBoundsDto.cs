namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>
    /// A rectangle in drawing-space units.
    /// </summary>
    public class DiagramBoundsDto
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }
    }
}
