/*
 * Tests the static VisualStudioTools helpers on files written into a fresh temporary folder that
 * Dispose deletes. They cover reading projects and configurations from .sln and .slnx files,
 * resolving a project's output file through Microsoft.Build, the values computed by
 * InstalledVisualStudio, and finding the newest installed extension through pkgdef and manifest
 * files. They also cover template extraction and install, and the library exceptions thrown by
 * queries that need Windows. Write and Zip build every input on disk before the call under test
 * runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using CyneRex.VsExt.VsTools;
using Xunit;

namespace Net48.Tests
{
    public class VisualStudioToolsTests : IDisposable
    {
        /// <summary>
        /// One project, App at App\App.csproj, with Debug and Release solution configurations, each
        /// mapped by ActiveCfg to the project configuration of the same name.
        /// </summary>
        private const string Sln = "Microsoft Visual Studio Solution File, Format Version 12.00\r\n" +
            "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{D27E361A-147A-439D-8E0D-FA45E548B25B}\"\r\nEndProject\r\n" +
            "Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n\t\tDebug|Any CPU = Debug|Any CPU\r\n\t\tRelease|Any CPU = Release|Any CPU\r\n\tEndGlobalSection\r\n" +
            "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\r\n" +
            "\t\t{D27E361A-147A-439D-8E0D-FA45E548B25B}.Debug|Any CPU.ActiveCfg = Debug|Any CPU\r\n" +
            "\t\t{D27E361A-147A-439D-8E0D-FA45E548B25B}.Release|Any CPU.ActiveCfg = Release|Any CPU\r\n\tEndGlobalSection\r\nEndGlobal\r\n";
        /// <summary>
        /// Has no Configurations element, and the tests expect Debug|Any CPU and Release|Any CPU
        /// for it.
        /// </summary>
        private const string Slnx = "<Solution><Project Path=\"App/App.csproj\" /></Solution>";
        /// <summary>
        /// {0} takes extra properties such as AssemblyName, or nothing when a test needs it
        /// missing.
        /// </summary>
        private const string SdkProject = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType>" +
            "<TargetFramework>net48</TargetFramework>{0}</PropertyGroup></Project>";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "VsTools-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once before the first test; a value already set in the environment is left as it
        /// is.
        /// </summary>
        static VisualStudioToolsTests()
        {
            // Microsoft.Build finds its tools folder through this outside Visual Studio; the app folder holds it here.
            if (Environment.GetEnvironmentVariable("MSBUILD_EXE_PATH") == null)
                Environment.SetEnvironmentVariable("MSBUILD_EXE_PATH", typeof(Microsoft.Build.Construction.ProjectRootElement).Assembly.Location);
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Creates any missing parent folders and returns the full path, so calls can be nested as
        /// arguments.
        /// </summary>
        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Entry names are used exactly as given, including ones that climb with "../". The folder
        /// is created here because Zip may run before any Write.
        /// </summary>
        private string Zip(string name, params string[] entries)
        {
            string path = Path.Combine(_dir, name);
            Directory.CreateDirectory(_dir);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write("<VSTemplate />");
            return path;
        }

        /// <summary>
        /// The third case crosses the build types with the platform, so Debug and Staging with x64
        /// give Debug|x64 and Staging|x64.
        /// </summary>
        [Theory]
        [InlineData("Demo.sln", Sln, "Debug|Any CPU,Release|Any CPU")]
        [InlineData("Demo.slnx", Slnx, "Debug|Any CPU,Release|Any CPU")]
        [InlineData("Demo.slnx", "<Solution><Configurations><BuildType Name=\"Debug\" /><BuildType Name=\"Staging\" /><Platform Name=\"x64\" />" +
                                 "</Configurations><Project Path=\"App/App.csproj\" /></Solution>", "Debug|x64,Staging|x64")]
        public void ListsProjectsAndConfigurations(string file, string text, string configurations)
        {
            string solution = Write(file, text);
            Assert.Equal(new[] { "App" }, VisualStudioTools.ListProjects(solution));
            Assert.Equal(configurations.Split(','), VisualStudioTools.ListConfigurations(solution));
        }

        [Fact]
        public void OutputFileOfSdkProjectInSlnx()
        {
            Write("App/App.csproj", string.Format(SdkProject, "<AssemblyName>App</AssemblyName>"));
            string output = VisualStudioTools.GetOutputFilename(Write("Demo.slnx", Slnx), "Release|Any CPU", "App");
            // With no OutputPath, the SDK default bin\Release\net48 applies under the project
            // folder, and OutputType Exe gives the .exe extension.
            Assert.Equal(Path.Combine(_dir, "App", "bin", "Release", "net48", "App.exe"), output);
        }

        [Fact]
        public void OutputFileTakesTheOutputPathOfTheMappedConfiguration()
        {
            // The condition uses the platform AnyCPU while the solution says Any CPU. The Release
            // mapping in Sln has to be followed to reach the out\rel\ branch.
            Write("App/App.csproj", "<Project><PropertyGroup><AssemblyName>Lib</AssemblyName><OutputType>Library</OutputType></PropertyGroup>" +
                                "<PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' \"><OutputPath>bin\\Debug\\</OutputPath></PropertyGroup>" +
                                "<PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == 'Release|AnyCPU' \"><OutputPath>out\\rel\\</OutputPath></PropertyGroup></Project>");
            string output = VisualStudioTools.GetOutputFilename(Write("Demo.sln", Sln), "Release|Any CPU", "App");
            // AssemblyName Lib with OutputType Library gives Lib.dll, and OutputPath is resolved
            // against the project folder.
            Assert.Equal(Path.Combine(_dir, "App", "out", "rel", "Lib.dll"), output);
        }

        /// <summary>
        /// The cases are: no AssemblyName, a configuration the solution lacks, and a project the
        /// solution lacks. Each message must name the missing item.
        /// </summary>
        [Theory]
        [InlineData("", "Release|Any CPU", "App", "AssemblyName")]
        [InlineData("<AssemblyName>App</AssemblyName>", "Nope|x64", "App", "Nope|x64")]
        [InlineData("<AssemblyName>App</AssemblyName>", "Release|Any CPU", "Other", "Other")]
        public void OutputFileErrorsAreLibraryExceptions(string assemblyName, string configuration, string project, string inMessage)
        {
            Write("App/App.csproj", string.Format(SdkProject, assemblyName));
            var exception = Assert.Throws<VisualStudioToolsException>(() =>
                VisualStudioTools.GetOutputFilename(Write("Demo.slnx", Slnx), configuration, project));
            Assert.Contains(inMessage, exception.Message);
        }

        [Fact]
        public void InstalledVisualStudioComputedValues()
        {
            var vs = new InstalledVisualStudio
            {
                InstallationVersion = "17.14.36310.24", ProductLineVersion = "2022", InstallationPath = _dir,
                Product = "Microsoft.VisualStudio.Product.Professional"
            };
            // "17.14.36310.24" gives major version 17, and the Professional product gives the Sku
            // "Pro".
            Assert.Equal(new object[] { 17, 2022, "Pro", true, Path.Combine(_dir, "Common7\\IDE", "devenv.exe") },
                new object[] { vs.MajorVersion, vs.ProductLine, vs.Sku, vs.IsVisualStudio, vs.DevEnvPath });
            vs.Product = "Microsoft.VisualStudio.Product.BuildTools";
            Assert.False(vs.IsVisualStudio);
            vs.ProductLineVersion = "16.0";
            // A ProductLineVersion of "16.0" still gives 16.
            Assert.Equal(16, vs.ProductLine);
        }

        [Fact]
        public void FindsTheNewestInstalledExtension()
        {
            var vs = new InstalledVisualStudio { InstallationPath = _dir, InstallationVersion = "17.0", InstanceId = "abc" };
            // Nothing is on disk yet, so no extension is found.
            Assert.Null(VisualStudioTools.FindInstalledZenvalorPosterVisualStudioExtension(vs));

            // master.pkgdef names two extension roots under $RootFolder$, the installation path.
            // The marker pkgdef files then place candidates a, b and c beneath them.
            Write(Path.Combine(@"Common7\IDE", "master.pkgdef"), "[$RootKey$\\ExtensionManager]\r\n" +
                "\"ApplicationExtensionsFolder\"=\"$RootFolder$/Extensions\"\r\n\"UserExtensionsRootFolder\"=\"$RootFolder$/UserExt\"\r\n");
            foreach (var folder in new[] { "Extensions/a", "UserExt/b", "UserExt/c" })
                Write(folder + "/ZenvalorDroidVisualStudioExtension.pkgdef", "");
            // Folder c has no manifest. Of the two with versions, b at 0.24 is the newest and is
            // the one expected.
            Write("Extensions/a/manifest.json", "{\"id\":\"ext\",\"version\":\"0.23\"}");
            Write("UserExt/b/manifest.json", "{\"id\":\"ext\",\"version\":\"0.24\"}");
            var found = VisualStudioTools.FindInstalledZenvalorPosterVisualStudioExtension(vs);
            Assert.Equal(new Version(0, 24), found.Version);
            // The test expects 0.24 to be judged not correct and 0.23 to be judged correct.
            Assert.False(VisualStudioTools.IsZenvalorPosterVisualStudioExtensionCorrect(found));
            Assert.True(VisualStudioTools.IsZenvalorPosterVisualStudioExtensionCorrect(new VisualStudioExtension { Version = new Version(0, 23) }));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExtractTemplateRefusesZipSlip(bool slip)
        {
            // The slip archive has an entry whose path climbs two levels above the extraction
            // folder.
            string zip = slip ? Zip("slip.zip", "ok.vstemplate", "../../evil.txt") : Zip("t.zip", "Tpl/App.vstemplate", "Tpl/App.csproj");
            var extract = typeof(VisualStudioTools).GetMethod("ExtractTemplate", BindingFlags.NonPublic | BindingFlags.Static);
            // The second slot is the out argument that receives the extraction folder; finally
            // deletes that folder.
            var args = new object[] { zip, null };
            try
            {
                if (slip)
                {
                    // A method called through reflection wraps its exception in
                    // TargetInvocationException, so the library exception is InnerException.
                    var exception = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, args));
                    Assert.IsType<VisualStudioToolsException>(exception.InnerException);
                    Assert.False(File.Exists(Path.GetFullPath(Path.Combine((string)args[1], "../../evil.txt"))));
                }
                else
                {
                    var template = extract.Invoke(null, args);
                    // The returned path is the .vstemplate inside the extracted folder tree.
                    Assert.Equal(Path.Combine((string)args[1], "Tpl", "App.vstemplate"), template);
                }
            }
            finally
            {
                if (Directory.Exists((string)args[1]))
                    Directory.Delete((string)args[1], true);
            }
        }

        [Fact]
        public async Task InstallsTheTemplateIntoTheUserTemplatesDir()
        {
            var vs = new InstalledVisualStudio { ProductLineVersion = "2022" };
            string templatesDir = VisualStudioTools.GetUserTemplatesDir(vs);
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Assert.Equal(Path.Combine(personal, @"Visual Studio 2022\Templates\ProjectTemplates"), templatesDir);
            // This test writes into the real user Documents folder, so it deletes the templates
            // folder only if the test created it.
            bool existed = Directory.Exists(templatesDir);
            try
            {
                // A missing archive returns false rather than throwing.
                Assert.False(await VisualStudioTools.InstallTemplate(vs, Path.Combine(_dir, "missing.zip")));
                Assert.True(await VisualStudioTools.InstallTemplate(vs, Zip("t.zip", "App.vstemplate")));
                // The template is installed under the fixed name ZenvalorDroidProject.zip,
                // whatever the source archive is called.
                Assert.True(File.Exists(Path.Combine(templatesDir, "ZenvalorDroidProject.zip")));
            }
            finally
            {
                if (!existed && Directory.Exists(templatesDir))
                    Directory.Delete(templatesDir, true);
            }
        }

        [Fact]
        public void VisualStudioQueryFailsWithLibraryExceptionWithoutWindows()
        {
            // Each of these calls must fail only with the library's own exception type, or with
            // false and null for IsVsInstalled.
            Assert.Throws<VisualStudioToolsException>(() => VisualStudioTools.GetInstalledVisualStudios());
            Assert.False(VisualStudioTools.IsVsInstalled(out var vs));
            Assert.Null(vs);
            Assert.Throws<VisualStudioToolsException>(() => VisualStudioTools.BuildSolution(Write("Demo.slnx", Slnx), "Release|Any CPU", "App"));
        }

        [Fact]
        public async Task ComDataModelRegistrationFailsWithLibraryExceptionWithoutWindows()
        {
            Assert.False(VisualStudioTools.IsComDataModelRegistered());
            await Assert.ThrowsAsync<RegisterComDataModelException>(() => VisualStudioTools.RegisterComDataModel());
            // An object with no COM type information gives an empty name.
            Assert.Equal("", ComHelper.GetTypeName(new object()));
        }
    }
}
