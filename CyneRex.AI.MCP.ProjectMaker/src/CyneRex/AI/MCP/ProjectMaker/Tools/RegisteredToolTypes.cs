using ModelContextProtocol.Server;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

// Tool classes Program registers whose tools are not part of this code base yet; they offer no tools.

[McpServerToolType]
public class ActionMetadataTools { }

[McpServerToolType]
public class ProjectTools { }

[McpServerToolType]
public class SharedCodeTools { }

[McpServerToolType]
public class ListTools { }

[McpServerToolType]
public class TableTools { }

[McpServerToolType]
public class VariableTools { }
