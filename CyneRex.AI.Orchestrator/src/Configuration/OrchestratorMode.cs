namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// Selects the orchestrator behavior profile. n8n is a workflow layer and is not an orchestrator mode.
    /// </summary>
    public enum OrchestratorMode
    {
        /// <summary>
        /// Agent alone corresponds to the Full tools mode.
        /// </summary>
        Assistant,
        Agent,
        AiCube
    }
}
