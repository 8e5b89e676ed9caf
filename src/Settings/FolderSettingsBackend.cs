/*
 * Keeps each named settings document as a name.json file in one folder, read and written as UTF-8.
 */
using System.IO;
using System.Text;

namespace Allevo.Core.Settings
{
    /// <summary>Ayarları bir klasörde, ad.json dosyaları olarak tutar — yerel veya paylaşılan.</summary>
    public sealed class FolderSettingsBackend : ISettingsBackend
    {
        public FolderSettingsBackend(string folder) { Folder = folder; }
        public string Folder { get; }
        public string Describe() { return Folder; }

        public string Read(string name)
        {
            string p = System.IO.Path.Combine(Folder, name + ".json");
            // A missing file gives null rather than an exception.
            return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
        }

        /// <summary>
        /// Writes to a temporary file first, with a byte-order mark, and then swaps it into place:
        /// File.Replace when the target exists, Move otherwise. This means readers never see a
        /// half-written file.
        /// </summary>
        public void Write(string name, string json)
        {
            Directory.CreateDirectory(Folder);
            string path = System.IO.Path.Combine(Folder, name + ".json");
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(true));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
    }
}
