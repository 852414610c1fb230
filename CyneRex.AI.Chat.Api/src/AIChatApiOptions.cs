using System;

namespace CyneRex.AI.Chat.Api
{
    /// <summary>
    /// Endpoint defaults point at fixed localhost ports; the same values feed every runtime
    /// registered in AddAIChatApi.
    /// </summary>
    public sealed class AIChatApiOptions
    {
        public Uri OrchestratorHostUrl { get; set; } = new Uri("http://localhost:6111/");

        public Uri BrowserMcpEndpoint { get; set; } = new Uri("http://localhost:6108/");

        public Uri ProjectMcpEndpoint { get; set; } = new Uri("http://localhost:6107/");

        /// <summary>
        /// Passed to the runtimes as their optional runner endpoint, not in the required endpoint
        /// list.
        /// </summary>
        public Uri ZenvalorPosterMcpEndpoint { get; set; } = new Uri("http://localhost:6110/");

        /// <summary>
        /// Shared secret expected in the X-Zenvalor-Ai-Ingress header on every
        /// /api/* request. When null or empty no check is made.
        /// </summary>
        public string IngressSecret { get; set; }
    }
}
