namespace CyneRex.AI.Abstracts.Dtos
{
    /// <summary>One earlier message of a chat that starts a session's history on the agent host.</summary>
    public sealed class SeedMessageDto
    {
        /// <summary>"user" or "assistant".</summary>
        public string Role { get; set; } = string.Empty;

        public string Content { get; set; } = string.Empty;
    }
}
