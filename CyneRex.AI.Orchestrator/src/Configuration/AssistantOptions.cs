namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// Options for the Assistant chat mode.
    /// </summary>
    public sealed class AssistantOptions
    {
        /// <summary>
        /// Controls which tools the Assistant mode is allowed to call.
        /// Defaults to <see cref="AssistantToolsMode.ReadOnly"/>.
        /// </summary>
        public AssistantToolsMode ToolsMode { get; set; } = AssistantToolsMode.ReadOnly;
    }
}
