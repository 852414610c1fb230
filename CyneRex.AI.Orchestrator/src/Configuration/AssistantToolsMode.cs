namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// Determines whether callers may request model-driven function calling.
    /// Editor is informational only: behavior is fixed by this mode.
    /// </summary>
    public enum AssistantToolsMode
    {
        /// <summary>Assistant: MCP tool calling disabled.</summary>
        None,
        /// <summary>Assistant: callers may request tools (visible/safe subset).</summary>
        ReadOnly,
        /// <summary>Agent: full toolset.</summary>
        Full
    }
}
