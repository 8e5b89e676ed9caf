using Microsoft.Win32;
using System.IO;
using Allevo.Core.Logging;

namespace Allevo.Core.Settings
{
    /// <summary>
    /// Ayarların hangi klasörde duracağını çözer. Ürün başına bir kayıt.
    ///
    /// Paylaşılan klasör tanımlıysa herkes aynı ayarları görür; tanımlı değilse ya da
    /// erişilemiyorsa makinedeki yerel ayar klasörü kullanılır.
    ///
    /// Önce kullanıcı anahtarına, sonra makine anahtarına bakılır (64-bit görünüm).
    /// </summary>
    public static class SettingsLocation
    {
        private static string RegPath(string product) { return @"Software\VeltaVio\" + product; }

        /// <summary>Makine geneli veri klasörü altındaki ürün klasörü — varsayılan.</summary>
        public static string DefaultFolder(string product)
        {
            return System.IO.Path.Combine(AppPaths.MachineData, product);
        }

        /// <summary>Kayıttaki paylaşılan klasör; yoksa null.</summary>
        public static string GetSharedFolder(string product)
        {
            // The user hive is checked first, so a per-user folder overrides a machine-wide one.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                try
                {
                    // The 64-bit view is forced, so a 32-bit host reads the same keys as a 64-bit
                    // one.
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (RegistryKey k = root.OpenSubKey(RegPath(product)))
                    {
                        object v = k?.GetValue("SettingsFolder");
                        if (v is string s && !string.IsNullOrWhiteSpace(s)) return s;
                    }
                }
                catch { /* erişilemez hive atlanır */ }
            return null;
        }

        public static void SetSharedFolder(string product, string folder)
        {
            // Writes only under the user hive; a value under HKLM stays in effect when the user
            // value is removed.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath(product)))
            {
                // A blank folder deletes the value; false suppresses the error when it is already
                // absent.
                if (string.IsNullOrWhiteSpace(folder)) { k?.DeleteValue("SettingsFolder", false); return; }
                k?.SetValue("SettingsFolder", folder);
            }
        }

        /// <summary>
        /// Uygulamanın kullanacağı geri uç. Paylaşılan klasör erişilemezse yerele düşer.
        /// </summary>
        public static ISettingsBackend Resolve(string product)
        {
            // The shared folder is checked on every call, so a path that becomes reachable later
            // is picked up without a restart.
            string shared = GetSharedFolder(product);
            if (!string.IsNullOrWhiteSpace(shared))
                try
                {
                    // Directory.Exists also returns false on access errors, so a network path can
                    // fall back without throwing.
                    if (Directory.Exists(shared))
                        return new FolderSettingsBackend(shared);
                    Log.Warn("Ortak ayar klasörüne erişilemiyor, yerel ayarlar kullanılıyor: " + shared);
                }
                catch { /* erişilemeyen yola düş */ }
            return new FolderSettingsBackend(DefaultFolder(product));
        }
    }
}
