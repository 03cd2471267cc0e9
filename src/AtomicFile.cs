using System.IO;
using System.Text;

namespace MouseMileage
{
    public static class AtomicFile
    {
        /// <summary>
        /// Writes a .tmp file first, so a failed write never leaves the main file half written;
        /// replacing keeps the previous file as .bak, which the readers fall back to.
        /// </summary>
        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
        }
    }
}
