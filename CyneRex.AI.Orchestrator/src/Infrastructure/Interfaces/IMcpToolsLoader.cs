/*
 * Contract for loading tools from a set of MCP endpoints into a Semantic Kernel instance and
 * returning the resulting MCP clients.
 */
using Microsoft.SemanticKernel;
using ModelContextProtocol.Client;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyneRex.AI.Orchestrator.Infrastructure.Interfaces
{
    public interface IMcpToolsLoader
    {
        /// <summary>
        /// Connection headers are optional and default to null when omitted.
        /// </summary>
        Task<IReadOnlyList<IMcpClient>> LoadAsync(
            Kernel kernel,
            IEnumerable<string> mcpEndpoints,
            CancellationToken ct,
            IReadOnlyDictionary<string, string> connectionHeaders = null);
    }
}
