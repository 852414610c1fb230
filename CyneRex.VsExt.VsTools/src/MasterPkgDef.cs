/*
 * Carries the two extension folder settings taken from a pkgdef file; ToString joins them as
 * name=value pairs, and a null folder, which the summary allows for the application one, prints as
 * empty text.
 */
using System.IO.Compression;
using System.Linq;
using CyneRex.VsExt.DataModel;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// For serialization from pkgdef. Sometimes ApplicationExtensionsFolder may be 
    /// undefined.
    /// </summary>
    public class MasterPkgDef
    {
        public string ApplicationExtensionsFolder
        {
            get;
            set;
        }

        public string UserExtensionsRootFolder
        {
            get;
            set;
        }

        public override string ToString()
        {
            return "ApplicationExtensionsFolder=" + ApplicationExtensionsFolder +
                " UserExtensionsRootFolder=" + UserExtensionsRootFolder;
        }
    }

}
