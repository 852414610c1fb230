namespace CyneRex.PublicApi.Contracts.Operations
{
    /// <summary>One documented query-string parameter of an operation.</summary>
    public sealed class QueryParameter
    {
        public QueryParameter(string name, string type, string description)
        {
            Name = name;
            Type = type;
            Description = description;
        }

        public string Name { get; }

        /// <summary>"integer", "string" or "boolean".</summary>
        public string Type { get; }

        public string Description { get; }
    }
}
