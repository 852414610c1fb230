namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// Transport-level configuration for the orchestrator host.
    ///
    /// Per-request routing (mode selection, model, endpoints) stays on <c>OrchestratorRequest</c>
    /// because the same orchestrator instance services Agent / Assistant / AiCube callers
    /// concurrently.
    /// </summary>
    public sealed class OrchestratorOptions
    {
        /// <summary>TCP port the embedded HTTP listener binds to. Default 6111.</summary>
        public int Port { get; set; } = 6111;

        /// <summary>Global switch for sending rendered diagram images to the model as vision
        /// content. Default true; set to false to suppress image dispatch entirely.</summary>
        public bool SendDiagramImagesToModel { get; set; } = true;

        /// <summary>Upper bound on how many diagram images are packed into a single model
        /// turn. Default 2.</summary>
        public int MaxDiagramImagesPerTurn { get; set; } = 2;

        /// <summary>Master switch for tool-result pruning. When true (default), older large tool
        /// results in the conversation are truncated to keep the context window bounded.</summary>
        public bool PruneLargeToolResults { get; set; } = true;

        /// <summary>Threshold in characters above which a tool result is pruned. Default 1500.</summary>
        public int ToolResultPruneThresholdChars { get; set; } = 1500;
    }
}
