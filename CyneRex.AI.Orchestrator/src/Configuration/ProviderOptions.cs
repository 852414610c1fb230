namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// The output-budget retry switch (on by default, so fallback applies unless configuration
    /// sets it false) and the transient-failure retry budget.
    /// </summary>
    public sealed class ProviderOptions
    {
        /// <summary>
        /// When true, try the next recognized output-budget parameter only after a concrete model rejection.
        /// </summary>
        public bool AdaptiveParameterFallback { get; set; } = true;

        /// <summary>Retries of a provider round-trip after a 429/500/503/504.</summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>First backoff delay in milliseconds; doubled on every further retry.</summary>
        public int RetryBaseDelayMs { get; set; } = 500;
    }
}
