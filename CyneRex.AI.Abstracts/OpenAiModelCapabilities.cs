namespace CyneRex.AI.Abstracts
{
    /// <summary>
    /// What the OpenAI models can do on which API. Other parts add their own members in further
    /// parts of this class.
    /// </summary>
    public static partial class OpenAiModelCapabilities
    {
        /// <summary>
        /// False for the OpenAI reasoning models (o1, o3, o4 series, *-pro, codex, deep-research,
        /// computer-use) whose tools go over the Responses API; true for every other model id.
        /// </summary>
        public static bool SupportsToolsOnChatCompletions(string modelId)
        {
            if (string.IsNullOrWhiteSpace(modelId)) return true;
            var id = modelId.Trim().ToLowerInvariant();
            var slash = id.LastIndexOf('/');
            if (slash >= 0) id = id.Substring(slash + 1);
            if (id.EndsWith("-pro") || id.Contains("-pro-") || id.Contains("codex")
                || id.Contains("deep-research") || id.Contains("computer-use")) return false;
            return !(id.StartsWith("o1") || id.StartsWith("o3") || id.StartsWith("o4"));
        }
    }
}
