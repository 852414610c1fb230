using Microsoft.SemanticKernel;
using System.Net.Http;
using System.Threading.Tasks;

namespace CyneRex.AI.Orchestrator.Infrastructure.Interfaces
{
    public interface IKernelFactory
    {
        /// <summary>
        /// Builds an uncached kernel with no session bookkeeping; the session overloads below
        /// handle reuse and rebuilds when the model changes.
        /// </summary>
        Kernel Build(string modelId, string token, string serverEndpoint, HttpClient httpClient = null);
        /// <summary>
        /// Returns cached kernel for session or rebuilds it when model changed. If the server endpoint
        /// set changed (a session's servers list was edited mid-session) or the token rotates per request,
        /// the underlying HttpClient is recreated and the stale connection pool drained.
        /// </summary>
        Task<SessionKernelInfo> GetOrRebuildKernelAsync(string sessionId, string modelId, string token, string serverEndpoint, bool usesRotatingBearer);
        /// <summary>
        /// Same as above but lets the caller force the Responses API path
        /// even when the model id does not match the OpenAI catalogue — used
        /// by the UI ChatModel selector for OpenAI-compatible servers.
        /// </summary>
        Task<SessionKernelInfo> GetOrRebuildKernelAsync(string sessionId, string modelId, string token, string serverEndpoint, bool usesRotatingBearer, bool forceResponses);
        /// <summary>
        /// Call when a session ends so its cached kernel and HttpClient are released and later
        /// calls rebuild from scratch.
        /// </summary>
        Task DisposeSessionAsync(string sessionId);
    }
}
