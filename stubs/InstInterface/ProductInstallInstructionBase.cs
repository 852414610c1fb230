// Stand-in for the installer host's SDK (InstInterface): the base class of an instruction set. It holds the values the
// host hands over and the custom parameters; the host side reads the lists through the public Get... members.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using InstInterface.InstallerActions;
using InstInterface.Requirements;

namespace InstInterface
{
    public abstract class ProductInstallInstructionBase
    {
        private readonly Dictionary<string, string> _customParams = new Dictionary<string, string>();

        public abstract ProductDescription ProductDescription { get; }

        public abstract List<ProductRequirement> GetRequirements();

        /// <summary>User data folder, relative to the roaming application data folder.</summary>
        public abstract string ProductAppDataPath { get; }

        protected abstract List<InstallerAction> InstallActions();

        protected abstract List<InstallerAction> UninstallActions();

        protected abstract List<InstallerAction> UpdateActions();

        protected abstract List<InstallerAction> ReinstallActions();

        protected abstract List<ProductShortcut> GetShortcuts();

        public abstract void PostActions();

        public abstract RunAfterProcessDesc GetRunAfterProcess();

        // Values the host sets before it asks for the lists.
        /// <summary>The installed product being updated or removed; null on a fresh install.</summary>
        public InstalledProduct UpdatedProduct { get; set; }

        public string InstallProductPath { get; set; }

        public string OldExternalAssembliesPath { get; set; }

        public bool ImportOldSettings { get; set; }

        public List<string> Licenses { get; set; }

        // Host side.
        public List<InstallerAction> GetInstallActions() => InstallActions();

        public List<InstallerAction> GetUninstallActions() => UninstallActions();

        public List<InstallerAction> GetUpdateActions() => UpdateActions();

        public List<InstallerAction> GetReinstallActions() => ReinstallActions();

        public List<ProductShortcut> GetProductShortcuts() => GetShortcuts();

        public void AddCustomParam(string name, string value)
        {
            _customParams[name] = value;
        }

        /// <summary>The parameter's value, or null when it was never added.</summary>
        public string GetCustomParam(string name)
        {
            string value;
            return _customParams.TryGetValue(name, out value) ? value : null;
        }

        public Image Base64ToImage(string base64)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
                return new Bitmap(Image.FromStream(stream));
        }
    }

    /// <summary>An installed copy of the product, as the host found it.</summary>
    public class InstalledProduct
    {
        public string RegistryPath { get; set; }

        public bool OldInstallStyle { get; set; }

        public string InstallDir { get; set; }
    }
}
