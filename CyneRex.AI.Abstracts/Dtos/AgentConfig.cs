namespace CyneRex.AI.Abstracts.Dtos
{
    /// <summary>What a module hands the agent host to reach its LLM provider.</summary>
    public sealed class AgentConfig
    {
        public string Token { get; set; }

        public string ServerEndpoint { get; set; }

        /// <summary>True when the token is replaced while a session runs.</summary>
        public bool UsesRotatingBearer { get; set; }
    }
}
