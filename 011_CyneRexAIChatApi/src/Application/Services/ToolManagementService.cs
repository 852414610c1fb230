using System.Collections.Generic;

namespace CyneRex.AI.Application.Services
{
    /// <summary>
    /// The tools shown in the chat UI. The tools themselves live on the MCP servers the
    /// orchestrator connects to; this build has no source that lists them here, so the list is empty.
    /// </summary>
    public sealed class ToolManagementService
    {
        public sealed class ToolInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
        }

        private readonly List<ToolInfo> _tools = new List<ToolInfo>();

        public IReadOnlyList<ToolInfo> GetAllTools()
        {
            return _tools.AsReadOnly();
        }
    }
}
