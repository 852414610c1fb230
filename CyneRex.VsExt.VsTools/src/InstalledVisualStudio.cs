/*
 * Describes one installed Visual Studio instance, filled in through settable properties. Further
 * values are derived from those properties on each read: the product line and major version are
 * parsed from the version strings, and the devenv.exe path is built from the installation path.
 * The SKU is shortened from the product id, and the Visual Studio check looks the product id up in
 * a shared product list.
 */
using Microsoft.VisualStudio.Setup.Configuration;
using System;
using System.Linq;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Class based on SetupConfiguration API from Microsoft
    /// </summary>
    public class InstalledVisualStudio
    {
        public string InstanceId
        {
            get;
            set;
        }

        public InstanceState InstanceState
        {
            get;
            set;
        }

        /// <summary>
        /// Example of such field value: 16.0
        /// </summary>
        public string ProductLineVersion     
        {
            get;
            set;

        }

        public int ProductLine
        {
            get
            {
                // Parses the part before the first dot as an integer, so "16.0" gives 16 and "2022"
                // gives 2022; a missing or non-numeric value yields 0.
                int productLineVersion = 0;
                if (int.TryParse(ProductLineVersion?.Split('.')[0], out productLineVersion)) 
                {
                    return productLineVersion;
                }
                return 0;
            }
        }

        /// <summary>
        /// Example: 16.2.29324.140
        /// </summary>
        public string InstallationVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Version as a single ulong number
        /// </summary>
        public ulong Version
        {
            get;
            set;
        }

        public int MajorVersion
        {
            get
            {
                // InstallationVersion must be set before this is read, since Split is called on it
                // directly; RemoveEmptyEntries skips leading or doubled dots, so "16.2.29324.140"
                // and ".16" both give 16, while a non-numeric first part returns 0.
                string[] installationVersionParts = InstallationVersion.Split(new char[] { '.' }, 
                    StringSplitOptions.RemoveEmptyEntries);

                if (installationVersionParts.Length > 0)
                {
                    var majorVersionCandidate = installationVersionParts[0];

                    int majorVersion = 0;
                    if (int.TryParse(majorVersionCandidate, out majorVersion)) 
                    {
                        return majorVersion;
                    }
                }

                return 0;
            }
        }

        
        public string InstallationPath
        {
            get;
            set;
        }

        public string DevEnvPath
        {
            get
            {
                // Appends Common7\IDE\devenv.exe under the installation path, so a path P gives
                // P\Common7\IDE\devenv.exe; Path.Combine throws if InstallationPath is null.
                return System.IO.Path.Combine( InstallationPath, "Common7\\IDE", "devenv.exe");
            }
        }

        /// <summary>
        /// Standard Marketplace id Microsoft.VisualStudio.Product.Professional
        /// </summary>
        public string Product
        {
            get;
            set;
        }

        /// <summary>
        /// For example, Pro
        /// </summary>
        public string Sku
        {
            get
            {
                // Strips the marketplace prefix, so Microsoft.VisualStudio.Product.Professional
                // becomes Professional and then Pro, matched case-insensitively; any other
                // remainder such as Community is returned unchanged, and a null Product gives
                // null.
                string sku = Product?.Replace("Microsoft.VisualStudio.Product.", "");
                if (sku != null && sku.StartsWith("Pro", StringComparison.InvariantCultureIgnoreCase))
                {
                    return "Pro";
                }
                else
                {
                    return sku;
                }
            }
        }

        
        public bool IsVisualStudio
        {
            get
            {
                // Matches the full product id, not the shortened Sku, against the shared list of
                // Visual Studio products.
                return DataModel.VsIntegrationConst.VisualStudioProducts.Contains(Product);
            }
        }
    }

}
