namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>Which part of the schema a diagram image shows.</summary>
    public enum DiagramImageMode
    {
        /// <summary>The whole schema, scaled to fit.</summary>
        Full,

        /// <summary>Only what the schema window shows right now.</summary>
        Visible,
    }
}
