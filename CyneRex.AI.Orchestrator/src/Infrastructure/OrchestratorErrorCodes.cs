/*
 * Fixed string codes for model and provider failures, declared as internal constants and therefore
 * visible only inside this assembly.
 */
namespace CyneRex.AI.Orchestrator.Infrastructure
{
    internal static class OrchestratorErrorCodes
    {
        internal const string ModelToolsUnsupported = "model_tools_unsupported";
        internal const string ModelRejectsParameter = "model_rejects_parameter";
        internal const string ModelOutputBudgetExhausted = "model_output_budget_exhausted";
        internal const string ProviderStreamInterrupted = "provider_stream_interrupted";
    }
}
