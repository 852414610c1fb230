/*
 * Finds installed Visual Studio instances through the setup configuration COM API, builds
 * solutions with devenv, and works out the built assembly path. It gets that path by reading the
 * .sln or .slnx and then the project's MSBuild property elements. It also starts devenv and finds
 * that instance in the Running Object Table, matching by a process-specific moniker name or by
 * open solution path, then asks its service provider for an extension service to learn a SignalR
 * port. Other helpers copy a project template, create a solution from it through DTE automation,
 * install a VSIX, detect the installed extension through master.pkgdef, and register or check a
 * COM type library. COM objects taken from the Running Object Table pass between methods with
 * explicit ownership, and whoever ends up holding one releases it through ReleaseComObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.Build.Construction;
using Microsoft.VisualStudio.Setup.Configuration;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using NLog;
using Newtonsoft.Json;
using CyneRex.VsExt.AssemblyTools;
using CyneRex.VsExt.ComDataModel.Interfaces;
using CyneRex.VsExt.DataModel;
using CyneRex.VsExt.VsTools.Properties;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using File = System.IO.File;

namespace CyneRex.VsExt.VsTools
{
	public static class VisualStudioTools
	{
		private const int    REGDB_E_CLASSNOTREG = -2147221164; // 0x80040154
		/// <summary>
		/// Element and attribute names read from .slnx XML; Project elements are searched at any
		/// depth, while configuration names are read only as direct children of the first
		/// Configurations element.
		/// </summary>
		private const string SLNX_EXTENSION              = ".slnx";
		private const string SLNX_PROJECT_ELEMENT        = "Project";
		private const string SLNX_CONFIGURATIONS_ELEMENT = "Configurations";
		private const string SLNX_BUILD_TYPE_ELEMENT     = "BuildType";
		private const string SLNX_PLATFORM_ELEMENT       = "Platform";
		private const string SLNX_PATH_ATTRIBUTE         = "Path";
		private const string SLNX_NAME_ATTRIBUTE         = "Name";
		/// <summary>
		/// Solution platform spelling in .slnx configuration names; ToProjectConfiguration swaps it
		/// for the project spelling below, so 'Release|Any CPU' becomes 'Release|AnyCPU'.
		/// </summary>
		private const string ANY_CPU_PLATFORM            = "Any CPU";
		private const string ANY_CPU_PROJECT_PLATFORM    = "AnyCPU";
		/// <summary>
		/// Display-name prefix of Running Object Table entries that IsDteMonikerName treats as DTE
		/// objects.
		/// </summary>
		private const string DTE_MONIKER_PREFIX          = "VisualStudio.DTE.";

		private static readonly NLog.Logger _vsIntegrationLog = LogManager.GetLogger("VsIntergrationLogger");
		/// <summary>
		/// Used by ReadSlnxConfigurations when a .slnx lists no BuildType or no Platform names;
		/// with both missing, the solution reports 'Debug|Any CPU' and 'Release|Any CPU'.
		/// </summary>
		private static readonly List<string> _slnxDefaultBuildTypes = new List<string> { "Debug", "Release" };
		private static readonly List<string> _slnxDefaultPlatforms  = new List<string> { "Any CPU" };

		/// <summary>
		/// Returns a list of projectName's
		/// </summary>
		/// <param name="pathToSolution"></param>
		/// <returns></returns>
		public static List<string> ListProjects(string pathToSolution)
		{
			// The .slnx branch names projects by file name without extension, so an entry such as
			// src/App/App.csproj is listed as App; the .sln branch uses the project names MSBuild
			// parses.
			if (IsSlnx(pathToSolution))
				return ReadSlnxProjectPaths(pathToSolution).Select(Path.GetFileNameWithoutExtension).ToList();

			var sln      = SolutionFile.Parse(pathToSolution);
			var projects = sln.ProjectsInOrder.Select(p => p.ProjectName).ToList();
			return projects;
		}

		/// <summary>
		/// Returns a list of solutionConfiguration's
		/// </summary>
		/// <param name="pathToSolution"></param>
		/// <returns></returns>
		public static List<string> ListConfigurations(string pathToSolution)
		{
			// For .slnx the names are every BuildType|Platform pair; for .sln they are the
			// FullName of each solution configuration MSBuild parses, in the same 'Build|Platform'
			// form.
			if (IsSlnx(pathToSolution))
				return ReadSlnxConfigurations(pathToSolution);

			var sln    = SolutionFile.Parse(pathToSolution);
			var result = sln.SolutionConfigurations.Select(c => c.FullName).ToList();
			return result;
		}

		/// <summary>
		/// Runs the blocking BuildSolution through Task.Factory.StartNew; its exceptions surface
		/// when the returned task is awaited.
		/// </summary>
		public static Task<string> BuildSolutionAsync(string pathToSolution, string solutionConfiguration, string projectName)
		{
			return Task.Factory.StartNew(() => BuildSolution(pathToSolution, solutionConfiguration, projectName));
		}

		/// <summary>
		/// Resolves the built file path in three steps: find the project file and its project
		/// configuration in the solution, read properties from the project XML, then combine them.
		/// Values are the raw text of property elements in that one file, not evaluated MSBuild
		/// values.
		/// </summary>
		public static string GetOutputFilename(string pathToSolution, string solutionConfiguration, string projectName)
		{
			SolutionProjectBuild projectBuild = IsSlnx(pathToSolution)
				? ReadSlnxProjectBuild(pathToSolution, solutionConfiguration, projectName)
				: ReadSlnProjectBuild(pathToSolution, solutionConfiguration, projectName);
			var projConfigName = projectBuild.ProjectConfiguration;

			var projRoot = ProjectRootElement.Open(projectBuild.ProjectPath);
			// TargetFramework and AssemblyName are looked up with no configuration, so only an
			// unconditioned PropertyGroup supplies them; a missing TargetFramework becomes an
			// empty segment that Path.Combine skips.
			var targetFramework = ReadProperty(projRoot, "TargetFramework")?.Value ?? "";

			var assemblyName =
					ReadProperty(projRoot, "AssemblyName") ??
					throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.не_удалось_определить_assemblynam, projectName,
							pathToSolution));
			// OutputPath comes from the group whose Condition mentions the project configuration;
			// with none and a TargetFramework present, the SDK-style default is used, e.g.
			// 'Release|AnyCPU' gives bin\Release. With neither, an exception is thrown.
			var outputPathProperty = ReadProperty(projRoot, "OutputPath", projConfigName);
			string outputPath;
			if (outputPathProperty != null)
				outputPath = outputPathProperty.Value;
			else if (!string.IsNullOrWhiteSpace(targetFramework))
				outputPath = @"bin\" + projConfigName.Split('|').FirstOrDefault();
			else
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.не_удалось_определить_outputpath_,
						projectName, pathToSolution));
			// Any OutputType other than the literal 'Library', such as Exe or WinExe, switches the
			// extension to .exe; a missing element counts as Library.
			var  outputType = ReadProperty(projRoot, "OutputType", projConfigName)?.Value ?? "Library";
			string outputPathToUse;
			// Example: C:\p\App + bin\Release + net6.0 + App.dll gives
			// C:\p\App\bin\Release\net6.0\App.dll. The output path's '\' separators become the machine's own.
			outputPathToUse = Path.Combine(Path.GetDirectoryName(projectBuild.ProjectPath), outputPath.Replace('\\', Path.DirectorySeparatorChar), targetFramework, assemblyName.Value + ".dll");
			if (outputType != "Library")
				outputPathToUse = Path.ChangeExtension(outputPathToUse, ".exe");
			return outputPathToUse;
		}

		/// <summary>
		/// Case-insensitive extension test, so 'App.SLNX' counts as .slnx; every other path goes to
		/// the MSBuild SolutionFile parser.
		/// </summary>
		private static bool IsSlnx(string pathToSolution)
		{
			return SLNX_EXTENSION.Equals(Path.GetExtension(pathToSolution), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Matches the configuration and the project by exact, case-sensitive name, then reads the
		/// project configuration the solution maps it to, e.g. solution 'Release|Any CPU' to
		/// project 'Release|AnyCPU'.
		/// </summary>
		private static SolutionProjectBuild ReadSlnProjectBuild(string pathToSolution, string solutionConfiguration, string projectName)
		{
			var sln            = SolutionFile.Parse(pathToSolution);
			var solutionConfig = sln.SolutionConfigurations.Where(c => c.FullName == solutionConfiguration).FirstOrDefault();
			if (solutionConfig == null)
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.конфигурация_solutionconfiguratio,
						solutionConfiguration, pathToSolution));
			var project = sln.ProjectsInOrder.Where(p => p.ProjectName == projectName).FirstOrDefault();
			if (project == null)
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.проект_projectname_не_найден_в_ре, projectName,
						pathToSolution));
			// ProjectConfigurations is a dictionary, so FirstOrDefault without a match returns a
			// default KeyValuePair whose Value is null, which is the case the next check catches.
			var projectConfig =
					project.ProjectConfigurations.Where(c => c.Key == solutionConfig.FullName).FirstOrDefault();
			if (projectConfig.Value == null)
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.конфигурация_projconfigname_не_на,
						solutionConfig.FullName, projectName, pathToSolution));
			// The .sln writes the project path with '\', which Microsoft.Build keeps as it is off Windows.
			return new SolutionProjectBuild(project.AbsolutePath.Replace('\\', Path.DirectorySeparatorChar), projectConfig.Value.FullName);
		}

		/// <summary>
		/// Unlike the .sln path, project and configuration match case-insensitively, the first
		/// project whose file name matches wins, and the project configuration is derived from the
		/// solution name by text substitution rather than read from a mapping.
		/// </summary>
		private static SolutionProjectBuild ReadSlnxProjectBuild(string pathToSolution, string solutionConfiguration, string projectName)
		{
			var projectPath = ReadSlnxProjectPaths(pathToSolution)
				.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), projectName, StringComparison.OrdinalIgnoreCase));
			if (projectPath == null)
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.проект_projectname_не_найден_в_ре, projectName,
						pathToSolution));
			if (!ReadSlnxConfigurations(pathToSolution).Any(c => string.Equals(c, solutionConfiguration, StringComparison.OrdinalIgnoreCase)))
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.конфигурация_solutionconfiguratio,
						solutionConfiguration, pathToSolution));
			return new SolutionProjectBuild(projectPath, ToProjectConfiguration(solutionConfiguration));
		}

		/// <summary>
		/// Returns absolute project paths: each Path attribute, written with '/', gets the local
		/// separator and is resolved against the solution's folder, e.g. C:\s\a.slnx with
		/// 'src/App/App.csproj' gives C:\s\src\App\App.csproj. Project elements without a Path are
		/// dropped.
		/// </summary>
		private static List<string> ReadSlnxProjectPaths(string pathToSolution)
		{
			string solutionDir = Path.GetDirectoryName(pathToSolution);
			var document = XDocument.Load(pathToSolution);
			return document.Descendants(SLNX_PROJECT_ELEMENT)
			               .Select(p => (string)p.Attribute(SLNX_PATH_ATTRIBUTE))
			               .Where(p => !string.IsNullOrWhiteSpace(p))
			               .Select(p => Path.GetFullPath(Path.Combine(solutionDir,
					               p.Replace('/', Path.DirectorySeparatorChar))))
			               .ToList();
		}

		/// <summary>
		/// Loads the file on each call and builds the cross product with build type outermost:
		/// BuildType Debug and Release with Platform x64 and x86 give Debug|x64, Debug|x86,
		/// Release|x64, Release|x86.
		/// </summary>
		private static List<string> ReadSlnxConfigurations(string pathToSolution)
		{
			var document       = XDocument.Load(pathToSolution);
			var configurations = document.Descendants(SLNX_CONFIGURATIONS_ELEMENT).FirstOrDefault();
			var buildTypes     = ReadSlnxNames(configurations, SLNX_BUILD_TYPE_ELEMENT) ?? _slnxDefaultBuildTypes;
			var platforms      = ReadSlnxNames(configurations, SLNX_PLATFORM_ELEMENT)   ?? _slnxDefaultPlatforms;
			return buildTypes.SelectMany(buildType => platforms.Select(platform => $"{buildType}|{platform}"))
			                 .ToList();
		}

		/// <summary>
		/// Returns null rather than an empty list when the Configurations element is missing or has
		/// no named children of that kind, which lets callers fall back to the defaults with ??.
		/// </summary>
		private static List<string> ReadSlnxNames(XElement configurations, string elementName)
		{
			var names = configurations?.Elements(elementName)
			                          .Select(element => (string)element.Attribute(SLNX_NAME_ATTRIBUTE))
			                          .Where(name => !string.IsNullOrWhiteSpace(name))
			                          .ToList();
			return (names?.Count ?? 0) > 0 ? names : null;
		}

		/// <summary>
		/// Only the exact substring 'Any CPU' changes; other platforms such as x64 pass through
		/// unchanged and null stays null.
		/// </summary>
		private static string ToProjectConfiguration(string solutionConfiguration)
		{
			return solutionConfiguration?.Replace(ANY_CPU_PLATFORM, ANY_CPU_PROJECT_PLATFORM);
		}

		/// <summary>
		/// Picks the PropertyGroup to read: among groups defining the property, the one whose
		/// Condition text contains projConfigName, else the unconditioned group. Groups are keyed
		/// by Condition, so two groups defining the property under the same Condition text,
		/// including two unconditioned ones, make ToDictionary throw.
		/// </summary>
		private static ProjectPropertyElement ReadProperty(ProjectRootElement projRoot, string propertyName, string projConfigName = "")
		{
			var grPropertyElements = projRoot.PropertyGroups.Where(g => g.Properties.Any(p => p.Name == propertyName))
			                                 .ToDictionary(g => g.Condition, g => g);
			ProjectPropertyGroupElement propGroup = null;
			if (!string.IsNullOrWhiteSpace(projConfigName))
			{
				// Substring match on the raw Condition, e.g. 'Release|AnyCPU' matches "
				// '$(Configuration)|$(Platform)' == 'Release|AnyCPU' "; when several match, the
				// longest Condition wins.
				var keys = grPropertyElements.Keys.Where(k => k.Contains(projConfigName)).OrderByDescending(k => k.Length).ToList();
				if (keys.Count > 0)
					propGroup = grPropertyElements[keys[0]];
			}

			if (propGroup == null) // Если не найден нужный буилд
				propGroup = grPropertyElements.LastOrDefault(k => string.IsNullOrWhiteSpace(k.Key)).Value;
			// Returns null when no group fits, which callers treat as the property being absent;
			// within the chosen group the first element of that name wins.
			return propGroup?.Properties.FirstOrDefault(p => p.Name == propertyName);
		}

		/// <summary>
		/// Blocking build: finds the newest supported Visual Studio, runs devenv /Build for one
		/// project and configuration, and only after exit code 0 resolves the output path, which is
		/// derived from the project files and not checked on disk.
		/// </summary>
		public static string BuildSolution(string pathToSolution, string solutionConfiguration, string projectName)
		{
			var vs = GetInstalledVisualStudio();
			if (vs == null)
				throw new VisualStudioToolsException(CyneRex_VsExt_VsToolsStringResources.не_удалось_найти_visual_studio);
			int exitCode = DevEnvBuild(vs, pathToSolution, solutionConfiguration, projectName);
			if (exitCode != 0)
				throw new VisualStudioToolsException(string.Format(CyneRex_VsExt_VsToolsStringResources.ошибка_сборки_решения_pathtosolut,
						pathToSolution));
			return GetOutputFilename(pathToSolution, solutionConfiguration, projectName);
		}

		/// <summary>
		/// Creates a solution with one project from the bundled template by driving devenv through
		/// DTE: copy the template to the user templates folder, launch, create the solution, add
		/// the project from an extracted .vstemplate, save, then read back the configurations.
		/// Returns null if devenv never registers for automation.
		/// </summary>
		public static async Task<CreateSolutionResult> CreateProjectAsync(InstalledVisualStudio vs, CreateSolutionParams createParams)
		{
			using var _ = VsStage.Begin();
			var templatePath = FileSystem.PathInAppDir(@"VsExt\ZenvalorDroidProject.zip");
			using (VsStage.Begin("template"))
				await InstallTemplate(vs, templatePath);
			await Task.Delay(TimeSpan.FromSeconds(1));
			// Launched with createNoWindow set; the instance is closed by dte.Quit in the finally
			// block whatever happens in between.
			var dte = (await LaunchVisualStudio(vs, true))?.Dte as DTE;
			if (dte == null)
				return null;
			// Declared before the try, so the filter is disposed only after the finally block's
			// dte.Quit has run.
			using var filter     = OleMessageFilter.Register();
			// Declared outside the try so the finally block can delete the extraction folder;
			// ExtractTemplate sets it through the out parameter before extracting, so a failed
			// extraction is cleaned up too.
			string extractedDir = null;
			try
			{
				using var __ = VsStage.Begin("automation");
				LogUserTemplatesLocation(dte);
				var solution               = dte?.Solution as Solution2;
				var solutionFolderFullPath = Path.Combine(createParams.SolutionPath, createParams.SolutionName);
				solution.Create(solutionFolderFullPath, createParams.SolutionName);
				var projectTemplatePath =
						ExtractTemplate(templatePath, out extractedDir);
				// The project goes into a folder named after it inside the solution folder, e.g.
				// C:\work\MySln\MyApp; the final false adds it to the open solution instead of
				// replacing that solution.
				solution.AddFromTemplate(projectTemplatePath,
						Path.Combine(createParams.SolutionPath,
							createParams.SolutionName,
							createParams.ProjectName),
						createParams.ProjectName, false);
				// The configurations are parsed from the solution file on disk, so everything is
				// saved first.
				dte.ExecuteCommand("File.SaveAll");
				string solutionFileFullName = solution.FullName;
				var configurations = ListConfigurations(solutionFileFullName);
				// The first configuration whose name contains 'Release' is chosen, e.g.
				// 'Release|Any CPU'; if there is none, the literal default is used.
				return new CreateSolutionResult(solutionFileFullName, createParams.ProjectName,
						configurations.FirstOrDefault(c => c.Contains("Release")) ?? "Release|Any CPU");
			}
			finally
			{
				dte.Quit();
				DeleteQuietly(extractedDir);
			}
		}

		/// <summary>
		/// Распаковывает <paramref name="zipPath"/> в новый каталог во временной
		/// папке и возвращает полный путь к первому <c>.vstemplate</c> в нём.
		/// Вызывающий обязан удалить каталог (см. <c>out extractedDir</c>).
		/// </summary>
		private static string ExtractTemplate(string zipPath, out string extractedDir)
		{
			// Each call gets a new random folder under the temp path's CyneRex.VsExt folder,
			// assigned before anything else so the caller can delete it even if extraction throws.
			extractedDir = Path.Combine(Path.GetTempPath(), "CyneRex.VsExt", Path.GetRandomFileName());
			using (var archive = new System.IO.Compression.ZipArchive(File.OpenRead(zipPath), System.IO.Compression.ZipArchiveMode.Read))
			{
				string rootFullPath = Path.GetFullPath(extractedDir);
				// The trailing separator makes the prefix test exact: with root ...\abc, an entry
				// resolving to ...\abc2\x would pass StartsWith on ...\abc but fails against
				// ...\abc\.
				string rootWithSep  = rootFullPath + Path.DirectorySeparatorChar;
				foreach (var entry in archive.Entries)
				{
					string fullPath = Path.GetFullPath(Path.Combine(extractedDir, entry.FullName));
					if (!fullPath.StartsWith(rootWithSep, StringComparison.Ordinal))
						// zip slip: запись выходит за пределы rootDir
						throw new VisualStudioToolsException("Zip entry escapes the extract dir: " + entry.FullName);
					if (string.IsNullOrEmpty(entry.Name))
					{
						Directory.CreateDirectory(fullPath); // directory entry
						continue;
					}

					// Parent folders are created first because an archive may list a file before,
					// or without, its directory entry.
					Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
					using (var inStream = entry.Open())
					using (var outStream = File.Create(fullPath))
						inStream.CopyTo(outStream);
				}
			}

			// If several .vstemplate files exist, the first one the directory enumeration returns
			// is used, and the file system decides that order.
			string vstemplatePath = Directory.GetFiles(extractedDir, "*.vstemplate", SearchOption.AllDirectories).FirstOrDefault() ??
			                        throw new VisualStudioToolsException("No .vstemplate inside " + zipPath);
			_vsIntegrationLog.Debug("ExtractTemplate: " + vstemplatePath);
			return vstemplatePath;
		}

		/// <summary>
		/// Best-effort recursive delete for finally blocks: null is ignored and failures are only
		/// logged, so cleanup never replaces the caller's result or exception.
		/// </summary>
		private static void DeleteQuietly(string directory)
		{
			if (directory == null)
				return;
			try
			{
				Directory.Delete(directory, true);
			}
			catch (Exception exception)
			{
				_vsIntegrationLog.Debug(exception, "DeleteQuietly " + directory + ": " + exception.Message);
			}
		}

		/// <summary>
		/// Diagnostic only: logs the user project templates folder from the
		/// Environment/ProjectsAndSolution options page; any failure during the lookup is logged
		/// and ignored.
		/// </summary>
		private static void LogUserTemplatesLocation(DTE dte)
		{
			try
			{
				var value = dte.get_Properties("Environment", "ProjectsAndSolution").Item("ProjectTemplatesLocation").Value;
				_vsIntegrationLog.Debug($"VS user project templates: {value}");
			}
			catch (Exception exception)
			{
				_vsIntegrationLog.Debug(exception, "LogUserTemplatesLocation: " + exception.Message);
			}
		}

		/// <summary>
		/// Enumerates setup instances one at a time through the setup configuration COM class
		/// created from its CLSID and builds an InstalledVisualStudio for each; the list is sorted
		/// by parsed version, newest first.
		/// </summary>
		public static List<InstalledVisualStudio> GetInstalledVisualStudios()
		{
			var result = new List<InstalledVisualStudio>();
			try
			{
				var query     = (SetupConfiguration)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("177F0C4A-1CD3-4DE7-A32C-71DBBB9FA36D")));
				var instances = query.EnumAllInstances();
				var helper    = (ISetupHelper)query;
				int fetched;
				var buffer = new ISetupInstance[1];
				do
				{
					// Next asks for one instance; fetched becomes 0 when the enumeration is
					// exhausted, which ends the loop.
					instances.Next(1, buffer, out fetched);
					if (fetched > 0)
						result.Add(HandleInstance(buffer[0], helper));
				} while (fetched > 0);
			}
			catch (COMException exception) when (exception.HResult == REGDB_E_CLASSNOTREG)
			{
				// Class-not-registered means the setup configuration API itself is absent and is
				// reported as no Visual Studio installed; the general handler below does not catch
				// this, since it covers only the try block.
				throw new VisualStudioNotInstalledException(CyneRex_VsExt_VsToolsStringResources.apiзапросов_не_зарегистрировано_п);
			}
			catch (Exception exception)
			{
				// Any other failure, including one from HandleInstance, is wrapped with its
				// HRESULT in hex; an HResult of -2147467259 prints as 'Error 0x80004005'.
				throw new VisualStudioToolsException($"Error 0x{exception.HResult:x8}", exception);
			}

			return result.OrderByDescending(i => i.Version).ToList();
		}

		public static InstalledVisualStudio GetInstalledVisualStudio()
		{
			return GetInstalledVisualStudios()
			       .Where(vs => vs.InstanceState.HasFlag(InstanceState.Complete) &&
			                    vs.InstanceState.HasFlag(InstanceState.Local)    &&
			                    vs.IsVisualStudio                                &&
			                    (vs.ProductLineVersion == "2019" || vs.ProductLineVersion == "2022" || vs.ProductLineVersion == "18"))
			       .OrderBy(vs => vs.Version)
			       .LastOrDefault();
		}

		/// <summary>
		/// Never throws: any enumeration error, including the not-installed case, gives false with
		/// vs set to null.
		/// </summary>
		public static bool IsVsInstalled(out InstalledVisualStudio vs)
		{
			try
			{
				vs = GetInstalledVisualStudio();
				return vs != null;
			}
			catch
			{
				vs = null;
				return false;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
		public static Task<LaunchedVisualStudio> GetLaunchedVisualStudio(InstalledVisualStudio vs, string pidNameOrSolution)
		{
			return GetLaunchedVisualStudio(vs, pidNameOrSolution, null);
		}

		/// <summary>
		/// Runs the synchronous core and wraps its result in an already completed task; the stage
		/// is disposed when this method returns, after the core has finished.
		/// </summary>
		private static Task<LaunchedVisualStudio> GetLaunchedVisualStudio(InstalledVisualStudio vs, string pidNameOrSolution, List<object> unanswered)
		{
			using var stage = VsStage.Begin();
			return Task.FromResult(GetLaunchedVisualStudioCore(vs, pidNameOrSolution, stage, unanswered));
		}

		/// <summary>
		/// Walks the matched entries in order and returns for the first one that yields a DTE,
		/// either the entry itself or a Solution's DTE property. The port stays at
		/// VsExtensionBadPort unless the extension service is found and reports a positive SignalR
		/// port.
		/// </summary>
		private static LaunchedVisualStudio GetLaunchedVisualStudioCore(InstalledVisualStudio vs, string pidNameOrSolution, VsStage stage,
				List<object> unanswered)
		{
			var runningObjects = GetMatchedRunningObjects(pidNameOrSolution);
			stage.Note($"{runningObjects.Count} running objects matched");
			int returnedObjectIndex = -1;
			try
			{
				for (int objectIndex = 0; objectIndex < runningObjects.Count; objectIndex++)
				{
					var runningObject = runningObjects[objectIndex];
					DTE dte = runningObject is Solution solution ? solution.DTE : runningObject as DTE;
					int? port = VsIntegrationConst.VsExtensionBadPort;
					if (dte != null)
					{
						// The DTE is queried as an OLE service provider; when the returned object
						// does not implement the expected interface, its actual type name is
						// logged along with the requested GUID.
						using (var serviceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte))
						{
							object solutionService        = null;
							object extensionServiceObject = null;
							try
							{
								solutionService = serviceProvider.GetService(typeof(SVsSolution));
								var sid =
										typeof(SZenvalorPosterVisualStudioExtensionService).GUID;
								extensionServiceObject = serviceProvider.GetService(
										typeof(SZenvalorPosterVisualStudioExtensionService));
								var extensionService = extensionServiceObject as IZenvalorPosterVisualStudioExtensionService;
								if (extensionService == null)
								{
									_vsIntegrationLog.Warn("Unable to get IZenvalorPosterVisualStudioExtensionPackage service from launched visual studio: " +
									                       $"asked for {sid:B}, got '{ComHelper.GetTypeName(extensionServiceObject)}'");
								}
								else
								{
									int debugPort = extensionService.SignalRPort();
									if (debugPort > 0)
										port = debugPort;
									else
										_vsIntegrationLog.Warn($"The extension reports no SignalR port ({debugPort})");
								}
							}
							finally
							{
								// Both service objects are released even when SignalRPort throws;
								// that exception still propagates out of the method.
								ReleaseComObject(extensionServiceObject);
								ReleaseComObject(solutionService);
							}
						}

						// A DTE entry is handed to the caller and must not be released in the
						// finally block; a Solution entry is released there while the DTE taken
						// from it is returned.
						if (!(runningObject is Solution))
							returnedObjectIndex = objectIndex;

						return new LaunchedVisualStudio(dte, port);
					}

					_vsIntegrationLog.Warn(
							$"{nameof(GetLaunchedVisualStudioCore)}({pidNameOrSolution}): entry {objectIndex} matched but does not answer as a DTE yet");
					// With an unanswered list, the entry moves into it and its slot is nulled so
					// the finally block skips it; WaitForLaunch, which owns the list, releases it
					// later. Without a list the entry is released in finally.
					if (unanswered != null)
					{
						unanswered.Add(runningObject);
						runningObjects[objectIndex] = null;
					}
				}

				// No entry answered as a DTE; every matched object has been released or moved to
				// the unanswered list.
				return null;
			}
			finally
			{
				// Releases every matched object except the one handed back, including entries not
				// yet visited when an exception leaves the loop.
				for (int objectIndex = 0; objectIndex < runningObjects.Count; objectIndex++)
					if (objectIndex != returnedObjectIndex)
						ReleaseComObject(runningObjects[objectIndex]);
			}
		}

		/// <summary>
		/// Starts devenv as an automation server and waits for a Running Object Table name built
		/// from the major version and the new process id, so only this process can match. If the
		/// wait yields null, the process is killed if still running.
		/// </summary>
		public static async Task<LaunchedVisualStudio> LaunchVisualStudio(InstalledVisualStudio vs, bool createNoWindow = false)
		{
			// Trim drops the leading space when DevEnvArgs is empty, leaving just '/Embedding'.
			string args = $"{VsIntegrationConst.DevEnvArgs} /Embedding".Trim();
			_vsIntegrationLog.Info($"LaunchVisualStudio {vs.DevEnvPath} {args}");
			var vsProcess   = ProcessLauncher.SimpleLaunch(vs.DevEnvPath, args, createNoWindow);
			var launchedVis = await WaitForLaunch(vs, VsIntegrationConst.RunningObjectName(vs.MajorVersion, vsProcess.Id), vsProcess);
			if (launchedVis == null)
				KillNeverLaunched(vsProcess);
			return launchedVis;
		}

		/// <summary>
		/// Kills the process only if it is still running; errors from HasExited or Kill are logged,
		/// and the Process object is disposed in every case. The id is read before the try so the
		/// messages can include it.
		/// </summary>
		private static void KillNeverLaunched(System.Diagnostics.Process vsProcess)
		{
			int pid = vsProcess.Id;
			try
			{
				if (vsProcess.HasExited)
					return;
				_vsIntegrationLog.Warn($"Visual Studio ({pid}) never registered for automation, killing it");
				vsProcess.Kill();
			}
			catch (Exception exception)
			{
				_vsIntegrationLog.Warn(exception, $"{nameof(KillNeverLaunched)} ({pid}): {exception.Message}");
			}
			finally
			{
				vsProcess.Dispose();
			}
		}

		/// <summary>
		/// Starts devenv with the solution to open and waits for an instance found by the
		/// solution's UNC path, either as a Running Object Table name ending with it or as a DTE
		/// whose open solution has that full name.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "2#", Justification = "ok")]
		public static async Task<LaunchedVisualStudio> LaunchVisualStudio(InstalledVisualStudio vs, OpenSolutionParams openSolutionParams)
		{
			using var __ = VsStage.Begin();
			string args =
					$"{VsIntegrationConst.DevEnvArgs} {VsIntegrationConst.OpenProjectArgs(openSolutionParams.SolutionUncPath())}";
			_vsIntegrationLog.Info($"LaunchVisualStudio {vs.DevEnvPath} {args}");
			var vsProcess = ProcessLauncher.SimpleLaunch(vs.DevEnvPath, args, false);
			return await WaitForLaunch(vs, openSolutionParams.SolutionUncPath(), vsProcess);
		}

		/// <summary>
		/// Polls for the launched instance. Returns <c>null</c> as soon as the process exits without having
		/// registered, or after a minute.
		/// </summary>
		private static async Task<LaunchedVisualStudio> WaitForLaunch(InstalledVisualStudio vs, string pidNameOrSolution,
				System.Diagnostics.Process vsProcess)
		{
			using var stage = VsStage.Begin();
			// Entries that match but do not yet answer as a DTE are gathered across all polls and
			// released only when waiting ends, whatever the outcome.
			var unanswered = new List<object>();
			try
			{
				var sw      = System.Diagnostics.Stopwatch.StartNew();
				bool timeOut = false;
				int  polls   = 0;
				while (!timeOut)
				{
					// The timeout is evaluated before the poll, so one last poll still runs after
					// the minute has passed; with two-second pauses that is about thirty polls at
					// most.
					timeOut = sw.Elapsed > TimeSpan.FromMinutes(1);
					polls++;
					var launchedVis = await GetLaunchedVisualStudio(vs, pidNameOrSolution, unanswered);
					if (launchedVis != null)
					{
						stage.Note($"{polls} polls, port {launchedVis.SignalRPort}");
						return launchedVis;
					}

					// An exited process ends the wait early; if HasExited itself fails, polling
					// goes on until the timeout.
					if (HasExited(vsProcess))
					{
						stage.Note($"devenv exited after {polls} polls");
						return null;
					}

					await Task.Delay(TimeSpan.FromSeconds(2));
				}

				stage.Note($"timed out after {polls} polls");
				return null;
			}
			finally
			{
				unanswered.ForEach(ReleaseComObject);
			}
		}

		/// <summary>
		/// Treats an unreadable process state as still running and logs the failure.
		/// </summary>
		private static bool HasExited(System.Diagnostics.Process process)
		{
			try
			{
				return process.HasExited;
			}
			catch (Exception exception)
			{
				_vsIntegrationLog.Debug(exception, "HasExited: " + exception.Message);
				return false;
			}
		}

		/// <summary>
		/// Reads the extension folder templates from master.pkgdef, scans the application-wide
		/// folder and the per-user root for the extension's pkgdef, and returns the manifest with
		/// the highest version. Returns null if none is found or master.pkgdef yields no folders.
		/// </summary>
		public static VisualStudioExtension FindInstalledZenvalorPosterVisualStudioExtension(InstalledVisualStudio vs)
		{
			var extensions = new List<VisualStudioExtension>();
			var dirs       = ReadMasterPkgDef(vs); // в pkgdef записаны пути к папкам расширений, эти пути нужно обработать
			if (dirs == null)
				return null;
			extensions.AddRange(HandleExtensionsFolder(vs, dirs.ApplicationExtensionsFolder));
			extensions.AddRange(HandleExtensionsFolder(vs, dirs.UserExtensionsRootFolder));
			return extensions.OrderByDescending(m => m.Version).FirstOrDefault();
		}

		/// <summary>
		/// True only for a manifest version equal to 0.23 in every component: 0.23.1 differs,
		/// 0.23.0 also differs because a two-part Version leaves build and revision undefined, and
		/// a null extension gives false.
		/// </summary>
		public static bool IsZenvalorPosterVisualStudioExtensionCorrect(VisualStudioExtension installedExtension)
		{
			return new Version("0.23") == installedExtension?.Version;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static List<VisualStudioExtension> HandleExtensionsFolder(InstalledVisualStudio vs,
				string extensionsDir)
		{
			var extensions = new List<VisualStudioExtension>();
			if (string.IsNullOrEmpty(extensionsDir))
				return extensions;
			// The folder strings from master.pkgdef use $RootFolder$ and $AppDataLocalFolder$
			// tokens, which are replaced with the installation path and the instance's local app
			// data folder before searching.
			extensionsDir = extensionsDir.Replace("$RootFolder$", RootFolderVar(vs));
			extensionsDir = extensionsDir.Replace("$AppDataLocalFolder$", AppDataLocalFolderVar(vs));
			if (!Directory.Exists(extensionsDir)) // например, этой папки может не быть
				return extensions;
			// Every copy of the extension's pkgdef below the folder counts, so several installed
			// versions can each contribute a manifest.
			var files = Directory.GetFiles(extensionsDir, "ZenvalorDroidVisualStudioExtension.pkgdef", SearchOption.AllDirectories);
			if (files.Length == 0)
				return extensions;
			foreach (var file in files)
				try
				{
					// The manifest path is derived from the pkgdef path by
					// FileSystem.ChangeFilename; a pkgdef without that manifest is skipped
					// silently, while an unreadable or malformed manifest is logged and skipped.
					string manifestFile =
							FileSystem.ChangeFilename(file, "manifest.json");
					if (!File.Exists(manifestFile))
						continue;
					var extension = JsonConvert.DeserializeObject<VisualStudioExtension>(File.ReadAllText(manifestFile));
					// Версия не важна. важно только наличие нужного extesnion
					extensions.Add(extension);
				}
				catch (Exception exc)
				{
					_vsIntegrationLog.Error(exc, "Unable to handle " + file);
					_vsIntegrationLog.Error(exc.Message);
				}

			return extensions;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		private static string RootFolderVar(InstalledVisualStudio vs)
		{
			return vs.InstallationPath;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		private static string AppDataLocalFolderVar(InstalledVisualStudio vs)
		{
			// LocalApplicationData combined with AppDataBasePath(major) directly followed by the
			// instance id; no separator is inserted between those two.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					VsIntegrationConst.AppDataBasePath(vs.MajorVersion) + vs.InstanceId);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.IO.Directory.CreateDirectory(System.String)")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		[SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "1#", Justification = "ok")]
		private static MasterPkgDef ReadMasterPkgDef(InstalledVisualStudio vs)
		{
			// master.pkgdef is looked for in Common7\IDE under the installation path; a missing
			// file is logged and returns null, which the caller treats as no extension found.
			string masterPgdFile = Path.Combine(vs.InstallationPath, @"Common7\IDE", "master.pkgdef");
			if (!File.Exists(masterPgdFile))
			{
				_vsIntegrationLog.Error("Unable to find " + masterPgdFile);
				return null;
			}

			// Parsed as loose key=value text: only lines containing '=' are kept, split on '='
			// with empty pieces removed, and only the first two pieces are used, so a value
			// containing '=' is cut there. Keys are unquoted and lower-cased, values unquoted, and
			// a repeated key keeps its last value.
			var lines = File.ReadAllLines(masterPgdFile).Where(l => l.Contains("="));
			var pathes = new Dictionary<string, string>();
			foreach (var l in lines)
			{
				var pair = l.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
				if (pair.Length < 2)
					continue;
				var key = pair[0].Trim().Trim('\"').ToLower();
				var val = pair[1].Trim().Trim('\"');
				pathes[key] = val;
			}

			// Lookup keys are lower-cased to match the stored keys, which makes the match
			// case-insensitive; each missing folder is only a warning.
			if (!pathes.TryGetValue("ApplicationExtensionsFolder".ToLower(), out var fromApplicationExtensionsFolder))
			{
				fromApplicationExtensionsFolder = null;
				_vsIntegrationLog.Warn("ApplicationExtensionsFolder is missing in " + masterPgdFile);
			}

			if (!pathes.TryGetValue("UserExtensionsRootFolder".ToLower(), out var fromUserExtensionsRootFolder))
			{
				fromUserExtensionsRootFolder = null;
				_vsIntegrationLog.Warn("UserExtensionsRootFolder is missing in " + masterPgdFile);
			}

			// Null is returned only when both folders are missing; a single missing folder reaches
			// HandleExtensionsFolder as null and is skipped there.
			if (fromApplicationExtensionsFolder == null && fromUserExtensionsRootFolder == null)
			{
				_vsIntegrationLog.Error("Unable to read any extensions folder from " + masterPgdFile);
				return null;
			}

			var result = new MasterPkgDef
			{
				ApplicationExtensionsFolder = fromApplicationExtensionsFolder,
				UserExtensionsRootFolder    = fromUserExtensionsRootFolder
			};
			_vsIntegrationLog.Debug($"MasterPkgDef: {result}");
			return result;
		}

		/// <summary>
		/// Runs VSIXInstaller.exe from the instance's Common7\IDE for that instance's SKU and
		/// version and awaits it; returns false when the VSIX file is missing, otherwise success
		/// means the exit code is listed in VsixInstallerGoodExitCode.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static async Task<bool> InstallExtension(InstalledVisualStudio vs, string pathToExtension)
		{
			using var __ = VsStage.Begin();
			if (!File.Exists(pathToExtension))
				return false;
			string vsixInstallerPath = Path.Combine(vs.InstallationPath, @"Common7\IDE", "VSIXInstaller.exe");
			string args              = $"/skuName:\"{vs.Sku}\" /skuVersion:{vs.InstallationVersion} \"{pathToExtension}\"";
			_vsIntegrationLog.Info($"Launch {vsixInstallerPath} wtih args {args}");
			var result = await ProcessLauncher.LaunchProcessAsync(vsixInstallerPath, args, false);
			_vsIntegrationLog.Info($"VsixInstaller exit code: {result.ExitCode}");
			return VsIntegrationConst.VsixInstallerGoodExitCode.Contains(result.ExitCode);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		#pragma warning disable 1998
		public static async Task<bool> InstallTemplate(InstalledVisualStudio vs, string pathToTemplate)
		{
			try
			{
				_vsIntegrationLog.Debug("InstallTemplate " + pathToTemplate);
				if (!File.Exists(pathToTemplate))
				{
					_vsIntegrationLog.Warn("File not exists: " + pathToTemplate);
					return false;
				}

				string templateDir = GetUserTemplatesDir(vs);
				if (!Directory.Exists(templateDir)) // на 2019-й папки нет
				{
					_vsIntegrationLog.Info("Creating template directory: " + templateDir);
					Directory.CreateDirectory(templateDir);
				}

				string dstPath = Path.Combine(templateDir, "ZenvalorDroidProject.zip");
				_vsIntegrationLog.Debug("Copy " + pathToTemplate + " to " + dstPath);
				File.Copy(pathToTemplate, dstPath, true);
				return true;
			}
			catch (Exception exc)
			{
				_vsIntegrationLog.Error("Unable to InstallTemplate");
				_vsIntegrationLog.Error(exc, exc.Message);
				return false;
			}
		}
		#pragma warning restore 1998

		public static string GetUserTemplatesDir(InstalledVisualStudio vs)
		{
			string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (vs.ProductLineVersion == "18")
				return Path.Combine(dir, @"Visual Studio 18\Templates\ProjectTemplates");
			if (vs.ProductLineVersion == "2022")
				return Path.Combine(dir, @"Visual Studio 2022\Templates\ProjectTemplates");
			return Path.Combine(dir, @"Visual Studio 2019\Templates\ProjectTemplates");
		}

		/// <summary>
		/// Checks three things in order and stops at the first one missing: the .tlb file in the
		/// application folder, the TypeLib key for the assembly's type library GUID, and Interface
		/// keys for the GUIDs of both service types. Any exception counts as not registered.
		/// </summary>
		public static bool IsComDataModelRegistered()
		{
			try
			{
				string tlbPath = FileSystem.PathInAppDir(VsIntegrationConst.CyneRexVsExtComDataModelTlb);
				if (!File.Exists(tlbPath))
				{
					_vsIntegrationLog.Debug(tlbPath + " file not found");
					return false;
				}

				Guid tlbGuid = Marshal.GetTypeLibGuidForAssembly(typeof(SZenvalorPosterVisualStudioExtensionService).Assembly);
				// The 'B' format gives the braced GUID form, upper-cased to build key names such
				// as TypeLib\{...} under HKEY_CLASSES_ROOT.
				var  guidStr = $"{tlbGuid:B}".ToUpperInvariant();
				using var  typeLibKey
						= Registry.ClassesRoot.OpenSubKey("TypeLib\\" + guidStr, false);
				if (typeLibKey == null)
				{
					_vsIntegrationLog.Debug("typeLibKey == null");
					return false;
				}

				guidStr = $"{typeof(IZenvalorPosterVisualStudioExtensionService).GUID:B}".ToUpperInvariant();
				using var iServiceKey
						= Registry.ClassesRoot.OpenSubKey("Interface\\" + guidStr, false);
				if (iServiceKey == null)
				{
					_vsIntegrationLog.Debug("iServiceKey == null");
					return false;
				}

				guidStr = $"{typeof(SZenvalorPosterVisualStudioExtensionService).GUID:B}".ToUpperInvariant();
				using var sServiceKey
						= Registry.ClassesRoot.OpenSubKey("Interface\\" + guidStr, false);
				if (sServiceKey == null)
				{
					_vsIntegrationLog.Debug("sServiceKey == null");
					return false;
				}

				return true;
			}
			catch (Exception exception)
			{
				_vsIntegrationLog.Warn(exception, "IsComDataModelRegistered: " + exception.Message);
				return false;
			}
		}

		/// <summary>
		/// Runs regasm on the COM data model assembly with /tlb to write the type library into the
		/// application folder, and awaits the process. Returns true on exit code 0; every failure
		/// throws RegisterComDataModelException, so false is never returned.
		/// </summary>
		public static async Task<bool> RegisterComDataModel()
		{
			using var __ = VsStage.Begin();
			try
			{
				_vsIntegrationLog.Info("Run RegisterComDataModel");
				var regasm = VsIntegrationConst.RegasmExe;
				var comDataModelDllPath = FileSystem.PathInAppDir("CyneRex.VsExt.ComDataModel.dll");
				var outTlb = FileSystem.PathInAppDir(VsIntegrationConst.CyneRexVsExtComDataModelTlb);
				var regasmResult =
						await ProcessLauncher.LaunchProcessAsync(regasm, "\"" + comDataModelDllPath + "\" /tlb:\"" + outTlb + "\"", true);
				if (regasmResult.ExitCode == 0)
					return true;
				throw new RegisterComDataModelException($"Unable to register COM-Library. Error code {regasmResult.ExitCode}. " +
				                                        regasmResult.StdErr.Trim());
			}
			catch (RegisterComDataModelException)
			{
				// The exception built above already carries the exit code and stderr; it is
				// rethrown as it is, so the general handler does not wrap it a second time.
				throw;
			}
			catch (Exception exc)
			{
				string msg = "Unable to register COM-Library. " + exc.Message;
				_vsIntegrationLog.Error(exc, msg);
				throw new RegisterComDataModelException(msg, exc);
			}
		}

		/// <summary>
		/// Copies the identifying data of one setup instance. The installation path is read only
		/// for Local instances and the product id only for Registered ones, so either can stay
		/// null; the product line comes from the catalog's productLineVersion.
		/// </summary>
		private static InstalledVisualStudio HandleInstance(ISetupInstance instance, ISetupHelper helper)
		{
			var result = new InstalledVisualStudio();
			var inst2  = (ISetupInstance2)instance;
			result.InstanceId = inst2.GetInstanceId();
			result.InstanceState = inst2.GetState();
			_vsIntegrationLog.Debug($"InstanceId: {result.InstanceId} ({result.InstanceState})");
			result.InstallationVersion = instance.GetInstallationVersion();
			result.Version             = helper.ParseVersion(result.InstallationVersion);
			_vsIntegrationLog.Debug($"InstallationVersion: {result.InstallationVersion} ({result.Version})");
			if ((result.InstanceState & InstanceState.Local) == InstanceState.Local)
			{
				result.InstallationPath = inst2.GetInstallationPath();
				_vsIntegrationLog.Debug("InstallationPath: " + result.InstallationPath);
			}

			var cat = instance as ISetupInstanceCatalog;
			if (cat != null)
				_vsIntegrationLog.Debug($"IsPrerelease: {cat.IsPrerelease()}");
			if ((result.InstanceState & InstanceState.Registered) == InstanceState.Registered)
			{
				result.Product = inst2.GetProduct().GetId();
				_vsIntegrationLog.Debug($"Product: " + result.Product);
			}

			var presenceProps = inst2.GetProperties();
			if (presenceProps != null)
			{
				_vsIntegrationLog.Debug("Custom properties:");
				HandleProperties(presenceProps);
			}

			var catalogProps = cat?.GetCatalogInfo();
			if (catalogProps != null)
			{
				_vsIntegrationLog.Debug("Catalog properties:");
				var catalog = HandleProperties(catalogProps);
				// Uses the dictionary indexer, so a catalog without productLineVersion throws
				// KeyNotFoundException, which GetInstalledVisualStudios wraps; a present but null
				// value gives null.
				result.ProductLineVersion = catalog["productLineVersion"]?.ToString();
			}

			return result;
		}

		[SuppressMessage("Microsoft.Security", "CA2301:EmbeddableTypesInContainersRule",
				MessageId = "System.Type.InvokeMember(System.String,System.Reflection.BindingFlags,System.Reflection.Binder,System.Object,System.Object[],System.Reflection.ParameterModifier[],System.Globalization.CultureInfo,System.String[])")]
		[SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Type.InvokeMember(System.String,System.Reflection.BindingFlags,System.Reflection.Binder,System.Object,System.Object[],System.Reflection.ParameterModifier[],System.Globalization.CultureInfo,System.String[])")]
		private static Dictionary<string, object> HandleProperties(ISetupPropertyStore store)
		{
			// The query is lazy: GetValue runs for each name, in alphabetical order, only as the
			// loop below enumerates it.
			var props = store.GetNames()
			                 .OrderBy(name => name)
			                 .Select(name => new
			                 {
				                 Name  = name,
				                 Value = store.GetValue(name)
			                 });
			var result = new Dictionary<string, object>();
			foreach (var prop in props)
			{
				_vsIntegrationLog.Debug($"    {prop.Name}: {prop.Value}");
				// Assignment overwrites a repeated name instead of throwing as Add would.
				result[prop.Name] = prop.Value;
			}

			return result;
		}

		private static void PrintWorkloads(ISetupPackageReference[] packages)
		{
			foreach (var package in packages.OrderBy(package => package.GetId()))
				_vsIntegrationLog.Debug("    " + package.GetId());
		}

		/// <summary>
		/// Starts devenv.exe from the installation path with no window and blocks until it exits;
		/// the exit code is the build result that BuildSolution checks.
		/// </summary>
		private static int DevEnvBuild(InstalledVisualStudio vs, string solutionPath, string buildConfig, string projectName)
		{
			string devEnvPath = Path.Combine(vs.InstallationPath, @"Common7\IDE\devenv.exe");
			// "D:\Git\MyLib\Scripts.Vs2019\Scripts.Vs2019.sln" /Build "Debug|Any CPU" /Project "Scripts.Vs2019"
			string args = "\"" + solutionPath + "\"" + " /Build \"" + buildConfig + "\" /Project \"" + projectName + "\"";
			using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(devEnvPath , args) {
					UseShellExecute = false,
					CreateNoWindow = true
			});
			p.WaitForExit();
			return p.ExitCode;
		}

		/// <summary>
		/// Collects every Running Object Table entry whose display name ends with <paramref name="pidNameOrSolution"/>,
		/// and every DTE entry whose open solution is <paramref name="pidNameOrSolution"/>.
		/// The caller owns the returned objects and releases them.
		/// </summary>
		private static List<object> GetMatchedRunningObjects(string pidNameOrSolution)
		{
			var result          = new List<object>();
			// When the target is itself a DTE moniker name, only the suffix match applies;
			// otherwise any DTE entry may also match by its open solution path.
			bool mayMatchByDte  = !IsDteMonikerName(pidNameOrSolution);
			ComTypes.IBindCtx bc;
			// The bind context supplies the Running Object Table and is passed again to each
			// GetDisplayName; it, the table and the enumerator are released in the outer finally.
			NativeMethods.CreateBindCtx(0, out bc);
			ComTypes.IRunningObjectTable rot;
			bc.GetRunningObjectTable(out rot);
			ComTypes.IEnumMoniker enumerator;
			rot.EnumRunning(out enumerator);

			var arrayOfMonikers = new ComTypes.IMoniker[1];
			IntPtr numFetchedPtr = IntPtr.Zero; // pceltFetched in Next can only be NULL for a single element
			try
			{
				// Next returns S_OK (0) only while it fetched a moniker; any other value ends the
				// walk.
				while (enumerator.Next(1, arrayOfMonikers, numFetchedPtr) == 0)
				{
					ComTypes.IMoniker moniker = arrayOfMonikers[0];
					object            runningObjectVal = null;
					try
					{
						string itemName = null;
						try
						{
							// Entries whose display name cannot be read, or is blank, are skipped.
							moniker.GetDisplayName(bc, null, out itemName);
						}
						catch (UnauthorizedAccessException)
						{
						}

						if (string.IsNullOrWhiteSpace(itemName))
							continue;
						_vsIntegrationLog.Debug($"GetMatchedRunningObjects({pidNameOrSolution}), found '{itemName}'");

						// Case-insensitive suffix match: a solution path matches a display name
						// ending with that path, and a process-specific name matches only that
						// process's registration.
						bool matchesPidNameOrSolution = itemName.EndsWith(pidNameOrSolution, StringComparison.CurrentCultureIgnoreCase);
						if (!matchesPidNameOrSolution &&
						    (!mayMatchByDte || !IsDteMonikerName(itemName)))
							continue;

						try
						{
							rot.GetObject(moniker, out runningObjectVal);
						}
						catch (UnauthorizedAccessException)
						{
						}

						if (runningObjectVal == null)
							continue;

						// A suffix match that turns out to be a Solution object is kept only if
						// its FullName equals the target; other matched objects, such as a DTE,
						// are kept as they are.
						if (matchesPidNameOrSolution)
						{
							_vsIntegrationLog.Debug(
									$"GetMatchedRunningObjects({pidNameOrSolution}) {itemName} matched by objectDisplayName");
							var dteSolution = runningObjectVal as Solution;
							if (dteSolution != null && !string.Equals(dteSolution.FullName, pidNameOrSolution, StringComparison.InvariantCultureIgnoreCase))
							{
								_vsIntegrationLog.Debug(
										$"GetMatchedRunningObjects({pidNameOrSolution}) {itemName} unmatched by solution.FullName");
								continue;
							}

							result.Add(runningObjectVal);
							runningObjectVal = null; // ownership passes to the caller
							continue;
						}

						// Reached only for a DTE-named entry that did not match by name; it is
						// kept when its open solution has the target full name, and a DTE that
						// throws while being asked is logged and released.
						var dte      = runningObjectVal as DTE;
							if (dte != null)
						{
							Solution solution = null;
							try
							{
								solution = dte.Solution;
								if (solution != null && string.Equals(solution.FullName, pidNameOrSolution, StringComparison.InvariantCultureIgnoreCase))
								{
									_vsIntegrationLog.Debug(
											$"GetMatchedRunningObjects({pidNameOrSolution}) {itemName} matched by solution.FullName");
									result.Add(runningObjectVal);
									runningObjectVal = null; // ownership passes to the caller
								}
							}
							catch (COMException exception)
							{
								_vsIntegrationLog.Debug(exception,
										$"GetMatchedRunningObjects({pidNameOrSolution}) unable to extract solution from DTE");
							}
							finally
							{
								ReleaseComObject(solution);
							}
						}
					}
					finally
					{
						// Runs on every path, continue included: any object not handed to the
						// result, and each moniker, is released here.
						ReleaseComObject(runningObjectVal);
						ReleaseComObject(moniker);
					}
				}
			}
			finally
			{
				ReleaseComObject(enumerator);
				ReleaseComObject(rot);
				ReleaseComObject(bc);
			}
			_vsIntegrationLog.Debug($"{nameof(GetMatchedRunningObjects)}({pidNameOrSolution}), found {result.Count} matched objects");
			return result;
		}

		/// <summary>
		/// Leading '!' characters are trimmed first, so '!VisualStudio.DTE...' and
		/// 'VisualStudio.DTE...' both count.
		/// </summary>
		private static bool IsDteMonikerName(string name)
		{
			return name.TrimStart('!').StartsWith(DTE_MONIKER_PREFIX, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Releases one runtime-callable-wrapper reference; null and non-COM objects are ignored
		/// and failures are only logged, so it can run in finally blocks without masking another
		/// exception.
		/// </summary>
		private static void ReleaseComObject(object comObject)
		{
			if (comObject == null || !Marshal.IsComObject(comObject))
				return;
			try
			{
				Marshal.ReleaseComObject(comObject);
			}
			catch (Exception exception)
			{
				_vsIntegrationLog.Debug(exception, "ReleaseComObject: " + exception.Message);
			}
		}

		/// <summary>
		/// Immutable pair passed from the .sln and .slnx readers to GetOutputFilename: the absolute
		/// project file path and the project configuration name, e.g. 'Release|AnyCPU', used to
		/// pick conditioned PropertyGroups.
		/// </summary>
		private sealed class SolutionProjectBuild
		{
			public SolutionProjectBuild(string projectPath, string projectConfiguration)
			{
				ProjectPath = projectPath;
				ProjectConfiguration = projectConfiguration;
			}

			public string ProjectPath { get; }

			public string ProjectConfiguration { get; }
		}
	}
}
