// Stand-in for the installer host's SDK (InstInterface): the actions an instruction set lists and the requirements it
// names. They hold the values the host would act on; running them is the host's work and is not done here.
using System;
using System.Collections.Generic;

namespace InstInterface.InstallerActions
{
    public abstract class InstallerAction
    {
        /// <summary>Progress percent at which the host starts this action.</summary>
        public int StartPercent { get; set; }
    }

    public class RegisterProductAction : InstallerAction { }

    public class CustomAction : InstallerAction
    {
        public string CustomName { get; set; }
        public Func<bool> DoFunc { get; set; }
    }

    public class GetFileListAction : InstallerAction
    {
        /// <summary>Registry path of the installed product; empty for this product.</summary>
        public string RegistryPath { get; set; }
        /// <summary>Filled when the action runs.</summary>
        public string InstallDir { get; set; }
        /// <summary>Filled in place when the action runs, so later actions can hold it beforehand.</summary>
        public List<string> PathList { get; } = new List<string>();
    }

    public class ExtractFilesAction : InstallerAction
    {
        public bool NeedRegister { get; set; }
        public bool FromStream { get; set; }
        public bool Overwrite { get; set; }
        public string ArchivePath { get; set; }
        public string ArchiveResource { get; set; }
        public string TargetDir { get; set; }
    }

    public class CopyFolderAction : InstallerAction
    {
        public string FolderPath { get; set; }
        public string CopyFolderPath { get; set; }
        public List<string> WhiteList { get; set; }
    }

    public class SaveFileFromResourceAction : InstallerAction
    {
        public string ResourceName { get; set; }
        public string FilePath { get; set; }
        public bool NeedRegister { get; set; }

        /// <summary>The host writes its resource to FilePath; this stand-in holds no resources and writes nothing.</summary>
        public bool Do()
        {
            InstInterface.Logger.Write("SaveFileFromResource: resource '" + ResourceName + "' is not held by this stand-in, " + FilePath + " not written",
                InstInterface.Logger.MessageStatus.WARNING);
            return false;
        }
    }

    public class CreateUninstallerAction : InstallerAction
    {
        public string UninstallDllName { get; set; }
        public string UninstallResourceName { get; set; }
    }

    public class SetLicensesAction : InstallerAction
    {
        public List<string> Licenses { get; set; }
        public string LocalExtractDirectory { get; set; }
    }

    public class KillProcessesAction : InstallerAction
    {
        public string WorkingDirectory { get; set; }
    }

    public class RemoveFilesAction : InstallerAction
    {
        public List<string> PathList { get; set; }
    }

    public class UnregisterProductAction : InstallerAction
    {
        public InstInterface.InstalledProduct Updated { get; set; }
    }
}

namespace InstInterface.Requirements
{
    public abstract class ProductRequirement { }

    public class WindowsXPRequirement : ProductRequirement
    {
        public string MinVersion { get; set; }
    }

    public class AmountOfFreeMemoryRequirement : ProductRequirement
    {
        public long NeedFreeMemory { get; set; }
    }

    public class WMIRequirement : ProductRequirement { }

    public class BitGuardWarningRequirement : ProductRequirement { }

    public class DotNetFrameworkRequirement : ProductRequirement
    {
        public string VersionDotNet { get; set; }
        public string ResourceName { get; set; }
        public string Parameters { get; set; }
        public List<int> SuccessCodes { get; set; }
        public List<int> RebootCodes { get; set; }
    }

    public class RedistributableRequirement : ProductRequirement
    {
        public string ResourceName { get; set; }
        public string Version { get; set; }
        public string Link { get; set; }
        public string Parameters { get; set; }
        public List<int> SuccessCodes { get; set; }
        public bool OnlyForx64 { get; set; }
    }
}
