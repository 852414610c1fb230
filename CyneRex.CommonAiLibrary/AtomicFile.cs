using System.IO;

namespace CyneRex.CommonAiLibrary
{
    public static class AtomicFile
    {
        /// <summary>Writes a temporary file beside the target, then swaps it in, so readers never see half a file.</summary>
        public static void WriteAllText(string path, string text)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, Path.GetFileName(path) + "." + Path.GetRandomFileName() + ".tmp");
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
