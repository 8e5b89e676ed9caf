using System;
using System.IO;
using System.Text;
using Allevo.Core.Logging;
using Allevo.Core.Util;

namespace Allevo.Core.Settings
{
    /// <summary>
    /// Kalıcı ayar modeli + saklama mekanizması.
    ///   Geri uç (<see cref="ISettingsBackend"/>): ad → JSON.
    ///   Ayar modeli: <see cref="Load{T}"/> / <see cref="Save{T}"/> — grup başına ayrı JSON belgesi.
    ///   Okunamayan ayar yüzünden uygulama açılmaz; öntanımlı örnek kullanılır.
    /// </summary>
    public static class SettingsStore
    {
        /// <summary>JSON'dan okur; belge yoksa ya da okunamıyorsa öntanımlı örnek döner.</summary>
        public static T Load<T>(ISettingsBackend backend, string name) where T : new()
        {
            // Any read or parse failure produces defaults, so a corrupt settings file never blocks
            // startup.
            try
            {
                string json = backend.Read(name);
                // A null deserialization result, such as literal "null" JSON, also falls back to a
                // new instance.
                return string.IsNullOrWhiteSpace(json) ? new T() : (Json.Deserialize<T>(json) ?? new T());
            }
            catch (Exception ex)
            {
                Log.Error("Ayar okunamadı: " + name + " @ " + backend.Describe(), ex);
                return new T();
            }
        }

        public static void Save<T>(ISettingsBackend backend, string name, T value)
        {
            // Unlike Load, write failures are not caught and reach the caller.
            backend.Write(name, Json.SerializeIndented(value));
        }

        /// <summary>Düz JSON dosyası olarak dışa aktarır — elle de okunabilsin diye.</summary>
        public static void Export<T>(T value, string path)
        {
            // Written with a BOM, the same way FolderSettingsBackend writes its files.
            File.WriteAllText(path, Json.SerializeIndented(value), new UTF8Encoding(true));
        }

        public static T Import<T>(string path) where T : new()
        {
            // Unlike Load, this throws on a missing or malformed file, so the caller can report
            // the import error.
            return Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) ?? new T();
        }
    }
}
