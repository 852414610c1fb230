/*
 * Exercises the installer instructions for one product through their public surface: the product
 * description and requirements, the ordered action lists for install, uninstall, update and
 * reinstall, folder copies when upgrading, shortcuts, the program run after setup, and several
 * custom steps. Every test builds a fresh object through Create. Action lists are compared as
 * compact strings made by Steps, so a change in order or start percentage shows up as one string
 * mismatch. Some tests read the real current-user registry and run custom steps on the test
 * machine, so they expect the proxy program not to be installed there.
 */
using System;
using System.IO;
using System.Linq;
using InstInterface;
using InstInterface.InstallerActions;
using InstInterface.Requirements;
using Microsoft.Win32;
using Xunit;

namespace Net48.Tests
{
    public class InstructionsTests
    {
        private const string InstallDir = @"C:\Program Files\CyneRex\ZenvalorDroid\";
        /// <summary>
        /// Expected fresh-install sequence; the same steps appear again, rescaled, in the update
        /// and reinstall lists below.
        /// </summary>
        private const string FreshInstall = "RegisterProduct@0 Custom@10 ExtractFiles@30 ExtractFiles@80 SaveFileFromResource@89 CreateUninstaller@90 SetLicenses@95";
        private const string Uninstall = "KillProcesses@0 GetFileList@0 Custom@0 RemoveFiles@10 Custom@80 UnregisterProduct@90";

        /// <summary>
        /// A null updated product means a fresh install. oldExternalAssemblies feeds the single
        /// modules-copy step checked at the end of OldStyleUpdateCopiesUserDataAndModules.
        /// </summary>
        private static Instructions.Instructions Create(InstalledProduct updated = null, string oldExternalAssemblies = null)
        {
            return new Instructions.Instructions { InstallProductPath = InstallDir, UpdatedProduct = updated, OldExternalAssembliesPath = oldExternalAssemblies };
        }

        private static string Steps(System.Collections.Generic.IEnumerable<InstallerAction> actions)
        {
            // Removes every "Action" from the type name and appends the start percent, so a
            // CustomAction starting at 10 becomes "Custom@10". The output keeps the order of the
            // list.
            return string.Join(" ", actions.Select(a => a.GetType().Name.Replace("Action", "") + "@" + a.StartPercent));
        }

        [Fact]
        public void DescribesTheProductAndItsRequirements()
        {
            var instructions = Create();
            var description = instructions.ProductDescription;
            Assert.Equal("CyneRex ZenvalorDroid Enterprise 2.6.2.0 EN 1506", $"{description.Manufacturer} {description.Name} {description.Version} {description.Locale} {description.ProductSize}");
            Assert.Equal(16, description.Icon.Width);
            Assert.Equal(@"CyneRex\ZenvalorDroid\1", instructions.ProductAppDataPath);
            var requirements = instructions.GetRequirements();
            Assert.Equal(new[] { typeof(WindowsXPRequirement), typeof(AmountOfFreeMemoryRequirement), typeof(WMIRequirement), typeof(BitGuardWarningRequirement),
                typeof(DotNetFrameworkRequirement) }, requirements.Take(5).Select(r => r.GetType()));
            Assert.Equal("vcredist2013x86 vcredist2013x64 vcredist2015x86 vcredist2015x64",
                string.Join(" ", requirements.OfType<RedistributableRequirement>().Select(r => r.ResourceName)));
            // Pairs position by position with the resource names above: only the two x64 packages
            // have the flag set.
            Assert.Equal(new[] { false, true, false, true }, requirements.OfType<RedistributableRequirement>().Select(r => r.OnlyForx64));
        }

        [Fact]
        public void WithoutAProxifierLicenseTheConstructorSaysOneIsNeeded()
        {
            Assert.Equal("true", Create().GetCustomParam("IsNeedProxifierLicense"));
        }

        [Fact]
        public void ActionListsForAFreshInstall()
        {
            var instructions = Create();
            Assert.Equal(FreshInstall, Steps(instructions.GetInstallActions()));
            Assert.Equal(Uninstall, Steps(instructions.GetUninstallActions()));
            // The expected update list is the install list squeezed into 0–50 and then the
            // uninstall list into 50–100. For example, ExtractFiles@30 becomes 15 and
            // RemoveFiles@10 becomes 55. Halves are dropped, so 89 gives 44 and 95 gives 47.
            Assert.Equal("RegisterProduct@0 Custom@5 ExtractFiles@15 ExtractFiles@40 SaveFileFromResource@44 CreateUninstaller@45 SetLicenses@47 " +
                         "KillProcesses@50 GetFileList@50 Custom@50 RemoveFiles@55 Custom@90 UnregisterProduct@95", Steps(instructions.GetUpdateActions()));
            // A reinstall reverses the halves: the uninstall list fills 0–50 and the install list
            // 50–100. Here 89 becomes 94 and 95 becomes 97, again with the half dropped.
            Assert.Equal("KillProcesses@0 GetFileList@0 Custom@0 RemoveFiles@5 Custom@40 UnregisterProduct@45 RegisterProduct@50 Custom@55 ExtractFiles@65 " +
                         "ExtractFiles@90 SaveFileFromResource@94 CreateUninstaller@95 SetLicenses@97", Steps(instructions.GetReinstallActions()));
            // Removal works on the list object that the file-list step fills when the host runs it.
            var uninstall = instructions.GetUninstallActions();
            Assert.Same(uninstall.OfType<GetFileListAction>().Single().PathList, uninstall.OfType<RemoveFilesAction>().Single().PathList);
        }

        [Fact]
        public void OldStyleUpdateCopiesUserDataAndModules()
        {
            var instructions = Create(new InstalledProduct { InstallDir = @"C:\Old", OldInstallStyle = true, RegistryPath = "Old" });
            var install = instructions.GetInstallActions();
            Assert.True(instructions.ImportOldSettings);
            // With an old-style product, five folder copies are slotted between the two extraction
            // steps at 71, 73, 75, 77 and 79.
            Assert.Equal("RegisterProduct@0 Custom@10 ExtractFiles@30 CopyFolder@71 CopyFolder@73 CopyFolder@75 CopyFolder@77 CopyFolder@79 ExtractFiles@80 " +
                         "SaveFileFromResource@89 CreateUninstaller@90 SetLicenses@95", Steps(install));
            Assert.Equal(new[] { @"C:\Old\Progs\Data", @"C:\Old\Progs\Settings", @"C:\Old\Progs\Snippets", @"C:\Old\Progs", @"C:\Old\Progs\ExternalAssemblies" },
                install.OfType<CopyFolderAction>().Select(c => c.FolderPath));
            // The file-list step takes its registry path from the updated product rather than from
            // the new product.
            Assert.Equal("Old", instructions.GetUninstallActions().OfType<GetFileListAction>().Single().RegistryPath);

            // With no old product, only the old external-assemblies folder is copied, into
            // Progs\ExternalAssemblies under the new install folder.
            var fresh = Create(oldExternalAssemblies: @"D:\Modules").GetInstallActions().OfType<CopyFolderAction>().Single();
            Assert.Equal(new[] { @"D:\Modules", InstallDir + @"Progs\ExternalAssemblies" }, new[] { fresh.FolderPath, fresh.CopyFolderPath });
        }

        [Fact]
        public void ShortcutsRunAfterAndPostActions()
        {
            var instructions = Create();
            var shortcuts = instructions.GetProductShortcuts();
            Assert.Equal(new[] { "User ZenvalorDroid Enterprise EN 2.6.2.0", "Global ZenvalorDroid Enterprise EN 2.6.2.0",
                "User ProjectMaker for ZenvalorDroid Enterprise EN 2.6.2.0", "Global ProjectMaker for ZenvalorDroid Enterprise EN 2.6.2.0", "Global Diagnostic" },
                shortcuts.Select(s => s.Destination + " " + s.Name));
            Assert.Equal(Path.Combine(InstallDir, @"Progs\Diagnostic.exe"), shortcuts.Last().TargetPath);
            var runAfter = instructions.GetRunAfterProcess();
            Assert.Equal(InstallDir + @"\Progs\ProjectMakerZD.exe", runAfter.Path);
            Assert.True(runAfter.Checked);
            // Only checks that post actions complete without throwing.
            instructions.PostActions();
        }

        [Fact]
        public void ProxifierStepFailsWithoutSetupAndWritesNoLicense()
        {
            var instructions = Create();
            // The key is only stored as a parameter; nothing here validates it.
            instructions.AddCustomParam("ProxifierKey", "not-a-real-key");
            var step = instructions.GetInstallActions().OfType<CustomAction>().Single(a => a.CustomName == "Proxifier Install Silent");
            // The step reports failure when the program's setup cannot run.
            Assert.False(step.DoFunc());
            // Confirms that the failed step wrote no license under the current user.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Initex\Proxifier\License"));
            Assert.Null(Instructions.Instructions.GetProxifierExePath());
            Assert.Null(Instructions.Instructions.GetProxifierVersion());
        }

        [Fact]
        public void UninstallProxifierStepLetsRemovalGoOnWithoutTheProgram()
        {
            // Returns true even when the program is absent, so removal does not stop at this step.
            Assert.True(Create().GetUninstallActions().OfType<CustomAction>().Single(a => a.CustomName == "Uninstall proxifier").DoFunc());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RoslynKillStepAlwaysLetsRemovalGoOn(bool installDirKnown)
        {
            var uninstall = Create().GetUninstallActions();
            if (installDirKnown)
                uninstall.OfType<GetFileListAction>().Single().InstallDir = Path.Combine(Path.GetTempPath(), "Instructions-" + Guid.NewGuid().ToString("N"));
            Assert.True(uninstall.OfType<CustomAction>().Single(a => a.CustomName == "Kill Roslyn Processes").DoFunc());
        }
    }
}
