namespace CyneRex.AI.MCP.ProjectMaker.Options;

/// <summary>Settings of the project tools, bound from the "ProjectTools" section.</summary>
public class ProjectToolsOptions
{
}
