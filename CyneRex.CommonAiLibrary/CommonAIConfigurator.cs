using System.Collections.Generic;

namespace CyneRex.CommonAiLibrary
{
    /// <summary>
    /// Settings of one AI module: where its OpenAI-compatible provider is, its key, the models it
    /// ships with and the ones the user saved.
    /// </summary>
    public class CommonAIConfigurator
    {
        /// <summary>Base address of the provider's API, e.g. http://127.0.0.1:6200/v1.</summary>
        public string ServerEndpoint { get; set; }

        public string Token { get; set; }

        /// <summary>Models the user saved for this module (kept in memory).</summary>
        public List<string> DefaultModels { get; set; } = new List<string>();

        /// <summary>Models the module ships with; they cannot be removed.</summary>
        public List<string> FactoryDefaultModels { get; set; } = new List<string>();
    }
}
