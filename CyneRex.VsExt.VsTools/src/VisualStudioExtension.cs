using System;
using System.IO.Compression;
using CyneRex.VsExt.DataModel;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Visual Studio extension roughly.
    /// </summary>
    public class VisualStudioExtension
    {
        /// <summary>
        /// VSIX id
        /// </summary>
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// System.Version, so comparisons follow numeric components rather than string order.
        /// </summary>
        public Version Version
        {
            get;
            set;
        }
    }
}
