using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneRex.AI.Chat.Api.Orchestration.Runtimes
{
    public static class McpEndpointResolver
    {
        /// <summary>The required MCP endpoints, then the optional runner endpoint when set and not already listed.</summary>
        public static string[] Resolve(string[] required, string optionalRunner)
        {
            var endpoints = new List<string>(required ?? Array.Empty<string>());
            if (!string.IsNullOrEmpty(optionalRunner) && !endpoints.Contains(optionalRunner, StringComparer.OrdinalIgnoreCase))
                endpoints.Add(optionalRunner);
            return endpoints.ToArray();
        }
    }
}
