using System;
using System.IO;

namespace CyneRex.VsExt.AssemblyTools
{
    public static class FileSystem
    {
        /// <summary>
        /// Path relative to the running application's folder.
        /// </summary>
        public static string PathInAppDir(string relativePath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);

        /// <summary>
        /// Same folder as <paramref name="filePath"/>, another file name.
        /// </summary>
        public static string ChangeFilename(string filePath, string newFileName) => Path.Combine(Path.GetDirectoryName(filePath), newFileName);
    }
}
