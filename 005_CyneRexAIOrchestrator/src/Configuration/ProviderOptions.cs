namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// Only the output-budget retry switch lives here; it defaults to on, so fallback applies
    /// unless configuration sets it false.
    /// </summary>
    public sealed class ProviderOptions
    {
        /// <summary>
        /// When true, try the next recognized output-budget parameter only after a concrete model rejection.
        /// </summary>
        public bool AdaptiveParameterFallback { get; set; } = true;
    }
}
