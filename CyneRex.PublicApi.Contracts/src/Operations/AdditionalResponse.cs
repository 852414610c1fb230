namespace CyneRex.PublicApi.Contracts.Operations
{
    /// <summary>One documented error response of an operation besides its success response.</summary>
    public sealed class AdditionalResponse
    {
        public AdditionalResponse(int status, string code, string description)
        {
            Status = status;
            Code = code;
            Description = description;
        }

        public int Status { get; }

        public string Code { get; }

        public string Description { get; }
    }
}
