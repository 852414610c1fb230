using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CyneRex.VsExt.DataModel
{
    /// <summary>
    /// Constants of the Visual Studio integration.
    /// </summary>
    public static class VsIntegrationConst
    {
        /// <summary>
        /// Setup catalog product ids accepted as Visual Studio.
        /// </summary>
        public static readonly List<string> VisualStudioProducts = new List<string>
        {
            "Microsoft.VisualStudio.Product.Community",
            "Microsoft.VisualStudio.Product.Professional",
            "Microsoft.VisualStudio.Product.Enterprise"
        };

        /// <summary>
        /// Marks a Visual Studio whose extension gave no SignalR port.
        /// </summary>
        public const int VsExtensionBadPort = -1;

        /// <summary>
        /// Extra devenv.exe arguments put before the launch arguments.
        /// </summary>
        public const string DevEnvArgs = "";

        /// <summary>
        /// VSIXInstaller.exe exit codes that count as installed: 0, and 1001 (already installed).
        /// </summary>
        public static readonly List<int> VsixInstallerGoodExitCode = new List<int> { 0, 1001 };

        public const string CyneRexVsExtComDataModelTlb = "CyneRex.VsExt.ComDataModel.tlb";

        /// <summary>
        /// regasm.exe of the running .NET Framework.
        /// </summary>
        public static string RegasmExe => Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "RegAsm.exe");

        /// <summary>
        /// Running object table name of the DTE of devenv process <paramref name="pid"/>.
        /// </summary>
        public static string RunningObjectName(int majorVersion, int pid) => $"VisualStudio.DTE.{majorVersion}.0:{pid}";

        public static string OpenProjectArgs(string solutionPath) => $"\"{solutionPath}\"";

        /// <summary>
        /// Per-instance folder under LocalApplicationData, without the instance id that follows it.
        /// </summary>
        public static string AppDataBasePath(int majorVersion) => $@"Microsoft\VisualStudio\{majorVersion}.0_";
    }
}
