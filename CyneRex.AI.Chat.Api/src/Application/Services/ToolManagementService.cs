using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using CyneRex.AI.Chat.Api;

namespace CyneRex.AI.Application.Services
{
    /// <summary>
    /// The tools shown in the chat UI: what the chat API's MCP servers list with tools/list, one
    /// list in the order of the servers. A server that does not answer is left out.
    /// </summary>
    public sealed class ToolManagementService
    {
        public sealed class ToolInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
        }

        private readonly Uri[] _mcpEndpoints;
        private readonly ChatApiIngress _ingress;
        private readonly ILogger<ToolManagementService> _logger;

        public ToolManagementService(Uri[] mcpEndpoints, ChatApiIngress ingress, ILogger<ToolManagementService> logger)
        {
            _mcpEndpoints = mcpEndpoints;
            _ingress = ingress;
            _logger = logger;
        }

        public IReadOnlyList<ToolInfo> GetAllTools()
        {
            var tools = new List<ToolInfo>();
            foreach (var endpoint in _mcpEndpoints)
            {
                try
                {
                    tools.AddRange(ListToolsAsync(endpoint).GetAwaiter().GetResult());
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "MCP server {Endpoint} did not list its tools", endpoint);
                }
            }
            return tools.AsReadOnly();
        }

        private async Task<IEnumerable<ToolInfo>> ListToolsAsync(Uri endpoint)
        {
            var options = new HttpClientTransportOptions { Endpoint = endpoint };
            // The servers take the same ingress secret as the orchestrator.
            _ingress.PresentTo((name, value) => options.AdditionalHeaders = new Dictionary<string, string> { [name] = value });
            await using var client = await McpClient.CreateAsync(new HttpClientTransport(options)).ConfigureAwait(false);
            var tools = await client.ListToolsAsync().ConfigureAwait(false);
            return tools.Select(t => new ToolInfo { Name = t.Name, Description = t.Description });
        }
    }
}
