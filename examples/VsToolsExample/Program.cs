using System;
using CyneRex.VsExt.VsTools;

// Lists the projects and configurations of a .sln or .slnx and works out a project's output file.
// Usage: VsToolsExample.exe <solution> [<configuration> <project>]
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3)
        {
            Console.Error.WriteLine("usage: VsToolsExample.exe <solution.sln|.slnx> [<configuration> <project>]");
            return 2;
        }
        // Microsoft.Build finds its tools folder through this outside Visual Studio; the example's folder holds it.
        if (Environment.GetEnvironmentVariable("MSBUILD_EXE_PATH") == null)
            Environment.SetEnvironmentVariable("MSBUILD_EXE_PATH", typeof(Microsoft.Build.Construction.ProjectRootElement).Assembly.Location);
        try
        {
            string solution = System.IO.Path.GetFullPath(args[0]); // Microsoft.Build takes rooted paths only
            var projects = VisualStudioTools.ListProjects(solution);
            var configurations = VisualStudioTools.ListConfigurations(solution);
            Console.WriteLine("Projects: " + string.Join(", ", projects));
            Console.WriteLine("Configurations: " + string.Join(", ", configurations));
            string configuration = args.Length == 3 ? args[1] : configurations[configurations.Count - 1];
            string project = args.Length == 3 ? args[2] : projects[0];
            Console.WriteLine($"Output of {project} ({configuration}): " + VisualStudioTools.GetOutputFilename(solution, configuration, project));
            return 0;
        }
        catch (VisualStudioToolsException exception)
        {
            Console.Error.WriteLine("error: " + exception.Message);
            return 1;
        }
    }
}
