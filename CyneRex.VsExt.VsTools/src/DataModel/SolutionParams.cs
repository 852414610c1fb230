using System.IO;

namespace CyneRex.VsExt.DataModel
{
    /// <summary>
    /// Client of the VS extension's SignalR hub.
    /// </summary>
    public interface IVsHub
    {
    }

    public class CreateSolutionParams
    {
        /// <summary>
        /// Folder in which the solution folder is created.
        /// </summary>
        public string SolutionPath { get; set; }

        public string SolutionName { get; set; }

        public string ProjectName { get; set; }
    }

    public class CreateSolutionResult
    {
        public CreateSolutionResult(string solutionFileFullName, string projectName, string configuration)
        {
            SolutionFileFullName = solutionFileFullName;
            ProjectName = projectName;
            Configuration = configuration;
        }

        public string SolutionFileFullName { get; }

        public string ProjectName { get; }

        public string Configuration { get; }
    }

    public class OpenSolutionParams
    {
        public string SolutionPath { get; set; }

        /// <summary>
        /// Full path of the solution, as devenv reports it for an open solution.
        /// </summary>
        public string SolutionUncPath() => Path.GetFullPath(SolutionPath);
    }
}
