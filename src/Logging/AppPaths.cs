using System;
using System.IO;

namespace Allevo.Core.Logging
{
    /// <summary>Veri klasörleri.</summary>
    public static class AppPaths
    {
        /// <summary>Marka klasörü — tüm veri klasörleri bunun altında.</summary>
        public const string VendorFolder = "VeltaVio";

        /// <summary>%LocalAppData%\AllevoYazilim — günlükler gibi makineye özel veriler.</summary>
        public static string LocalData
        {
            // Each getter call tries to create the folder, so callers can write to the returned
            // path directly.
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorFolder)); }
        }

        /// <summary>%AppData%\AllevoYazilim — taşınan profilde birlikte gitsin diye Roaming.</summary>
        public static string RoamingData
        {
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VendorFolder)); }
        }

        /// <summary>%ProgramData%\AllevoYazilim — makine geneli (varsayılan ayar klasörü burada).</summary>
        public static string MachineData
        {
            // CommonApplicationData is shared by every user on the machine; whether a standard
            // user may write there depends on the folder's permissions.
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VendorFolder)); }
        }

        /// <summary>Geçici iş klasörü. <paramref name="sub"/> adını kullanan ürün verir.</summary>
        public static string Temp(string sub)
        {
            return Ensure(Path.Combine(Path.GetTempPath(), VendorFolder, sub));
        }

        /// <summary>
        /// Always returns the path, even when creation fails; the failure shows up later at write
        /// time.
        /// </summary>
        public static string Ensure(string dir)
        {
            try { Directory.CreateDirectory(dir); }
            catch { /* oluşturulamıyorsa çağıran yazmayı dener, orada hata yakalanır */ }
            return dir;
        }
    }
}
