namespace CyneRex.AI.Abstracts.Dtos
{
    /// <summary>The agent host's answer to one plain chat turn.</summary>
    public sealed class OrchestratorResponse
    {
        public string Reply { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
