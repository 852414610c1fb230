using System.Net.Http;

namespace CyneRex.AI.Chat.Api.Orchestration.Runtimes
{
    /// <summary>Presents the ingress secret on the calls to the orchestrator.</summary>
    public static class OrchestratorIngress
    {
        /// <summary>Sets the X-Zenvalor-Ai-Ingress header on every request of the client; null or empty leaves it alone.</summary>
        public static void Present(HttpClient client, string secret)
        {
            new ChatApiIngress(secret).PresentTo((name, value) =>
            {
                lock (client)
                {
                    client.DefaultRequestHeaders.Remove(name);
                    client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
                }
            });
        }
    }
}
