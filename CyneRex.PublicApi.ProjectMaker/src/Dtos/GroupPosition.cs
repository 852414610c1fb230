namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>
    /// Top-left corner of one group on the schema, in diagram units.
    /// </summary>
    public class GroupPosition
    {
        public string GroupId { get; set; }

        public int X { get; set; }

        public int Y { get; set; }
    }
}
