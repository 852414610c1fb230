namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>
    /// Query of GET /projects/current/diagram. Zero means "not given" for MaxWidth, MaxHeight and Scale.
    /// </summary>
    public class GetDiagramImageInput
    {
        public DiagramImageMode Mode { get; set; }

        public int MaxWidth { get; set; }

        public int MaxHeight { get; set; }

        /// <summary>Pixels per schema unit.</summary>
        public float Scale { get; set; }
    }
}
