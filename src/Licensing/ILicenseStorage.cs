/*
 * Keeps each product family's license text and its trial markers, with implementations that work
 * machine-wide. FileLicenseStorage keeps one family's license as a single text file in a licenses
 * folder under AppPaths.MachineData. MachineTrialStorage keeps named marker values in two places:
 * a per-user registry key and a hidden name=value file in that same folder. SealedDate turns a UTC
 * instant into a tick string plus a truncated HMAC bound to a binding id. Its Unseal keeps only
 * the pieces whose MAC matches, so a value that MachineTrialStorage returns as two joined copies
 * is filtered before use.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Allevo.Core.Localization;
using Allevo.Core.Logging;
using Allevo.Core.UI;
using Allevo.Core.Util;

namespace Allevo.Core.Licensing
{
    /// <summary>Persistence of the license file.</summary>
    /// <remarks>Lisans dosyasının saklandığı yer (aile başına).</remarks>
    public interface ILicenseStorage
    {
        /// <summary>
        /// Returns null or empty when no license is stored, and callers treat that as "no license".
        /// </summary>
        string Load();
        void Save(string licenseFile);
        void Delete();
    }

    /// <summary>Persistence of trial markers.</summary>
    public interface ITrialStorage
    {
        string Read(string name);
        void Write(string name, string value);
    }

    public enum LicenseState { Licensed, Trial, TrialExpired, Expired, Invalid }

    /// <summary>
    /// Makine bağlamlı aileler: lisans tüm kullanıcılar için ProgramData'da.
    /// </summary>
    public sealed class FileLicenseStorage : ILicenseStorage
    {
        /// <summary>
        /// Full path of the form &lt;licenses folder&gt;/&lt;family&gt;.lic, with the family string
        /// used exactly as given.
        /// </summary>
        private readonly string _path;

        public FileLicenseStorage(string family)
        {
            // This is the same folder MachineTrialStorage uses, so the license file and the trial
            // file sit side by side.
            var dir = AppPaths.Ensure(System.IO.Path.Combine(AppPaths.MachineData, "licenses"));
            _path = System.IO.Path.Combine(dir, family + ".lic");
        }

        public string Load()
        {
            // A missing file returns null, and any read exception is logged and also returns null,
            // so an unreadable file is handled like an absent one; text is trimmed of surrounding
            // whitespace.
            try { return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null; }
            catch (Exception ex) { Log.Warn("Lisans okunamadı: " + ex.Message); return null; }
        }

        /// <summary>
        /// Overwrites the whole file; unlike Load and Delete, exceptions reach the caller.
        /// </summary>
        public void Save(string licenseFile) { File.WriteAllText(_path, licenseFile); }

        public void Delete()
        {
            // Every error is swallowed, so a failed delete leaves the old file in place without
            // any signal.
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }
    }

    /// <summary>
    /// Deneme sayacı hem kullanıcı kaydında hem ProgramData'daki gizli dosyada tutulur —
    /// ikisinden biri silinse öteki durur.
    /// </summary>
    public sealed class MachineTrialStorage : ITrialStorage
    {
        private readonly string _file;
        private readonly string _family;

        public MachineTrialStorage(string family)
        {
            _family = family;
            // Lisans klasörünün içine gizli dosya olarak
            var dir = AppPaths.Ensure(System.IO.Path.Combine(AppPaths.MachineData, "licenses"));
            // The name is the family lower-cased with a leading dot and an ".st" extension, e.g.
            // family "Pro" gives ".pro.st", while RegPath uses the family as given.
            _file = System.IO.Path.Combine(dir, "." + family.ToLowerInvariant() + ".st");
        }

        /// <summary>
        /// Lives under HKEY_CURRENT_USER, so the registry copy is per Windows user while the file
        /// copy is shared by the machine.
        /// </summary>
        private string RegPath => @"Software\AllevoYazilim\State\" + _family;

        public string Read(string name)
        {
            // Both sources are read independently; a failure in one only leaves its value null.
            string reg = null, file = null;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                    reg = key?.GetValue(name) as string;
            }
            catch { }
            try
            {
                // If the name appears on several lines, the last match wins because the loop keeps
                // overwriting file.
                if (File.Exists(_file))
                    foreach (var line in File.ReadAllLines(_file))
                        if (line.StartsWith(name + "=", StringComparison.Ordinal))
                            file = line.Substring(name.Length + 1);
            }
            catch { }
            // Example: registry "A:x" and file "B:y" give "A:x|B:y"; with one missing only the
            // other is returned, and with both missing the result is null.
            return Combine(reg, file);
        }

        public void Write(string name, string value)
        {
            // The registry and file writes are attempted separately, so one failing does not stop
            // the other.
            try { using (var key = Registry.CurrentUser.CreateSubKey(RegPath)) key?.SetValue(name, value); }
            catch { }
            try
            {
                var lines = File.Exists(_file) ? File.ReadAllLines(_file) : new string[0];
                var sb = new System.Text.StringBuilder();
                bool written = false;
                // Rebuilds the file: each line for this name becomes name=value, other non-empty
                // lines are kept, and empty lines are dropped.
                foreach (var l in lines)
                {
                    if (l.StartsWith(name + "=", StringComparison.Ordinal)) { sb.AppendLine(name + "=" + value); written = true; }
                    else if (l.Length > 0) sb.AppendLine(l);
                }
                if (!written) sb.AppendLine(name + "=" + value);
                if (File.Exists(_file)) File.SetAttributes(_file, FileAttributes.Normal); // Hidden tekrar yazılamaz
                File.WriteAllText(_file, sb.ToString());
                // Hidden is set again after each write; if the write throws, the catch leaves the
                // file with Normal attributes.
                File.SetAttributes(_file, FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>
        /// Joins with '|', which is the separator SealedDate.Unseal splits on.
        /// </summary>
        private static string Combine(string a, string b) => a == null ? b : (b == null ? a : a + "|" + b);
    }

    /// <summary>
    /// Deneme sayacı kaydı: tarih (ticks) + tarih ve bağlam üzerinden HMAC.
    /// </summary>
    internal static class SealedDate
    {
        // Gömülü HMAC sırrı (imza anahtarından ayrı)
        private static readonly byte[] Secret = System.Text.Encoding.UTF8.GetBytes("<TRIAL_SEAL_SECRET>");

        /// <summary>
        /// Produces "&lt;ticks&gt;:&lt;16-char MAC&gt;", where the MAC covers the ticks and
        /// bindingId, so the same instant sealed for another binding id fails Unseal.
        /// </summary>
        public static string Seal(DateTime utc, string bindingId)
        {
            string d = utc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return d + ":" + Mac(d + "|" + bindingId);
        }

        /// <summary>Kaydı çözer; geçersiz (kurcalanmış/başka bağlama ait) parçalar atlanır.</summary>
        public static DateTime[] Unseal(string stored, string bindingId)
        {
            // No stored value gives an empty array, which LicenseManager reads as "no record".
            if (string.IsNullOrEmpty(stored)) return new DateTime[0];
            // birden çok kayıt "|" ile birleştirilmiş olabilir — geçerli olanların hepsi döner
            var parts = stored.Split(new[] { '|' });
            var list = new System.Collections.Generic.List<DateTime>();
            foreach (var p in parts)
            {
                int i = p.IndexOf(':');
                // Skips parts with no colon or with nothing before it.
                if (i <= 0) continue;
                string d = p.Substring(0, i);
                // A part whose MAC does not match this binding is skipped rather than failing the
                // whole read.
                if (Mac(d + "|" + bindingId) != p.Substring(i + 1)) continue;
                long ticks;
                if (long.TryParse(d, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ticks))
                    list.Add(new DateTime(ticks, DateTimeKind.Utc));
            }
            return list.ToArray();
        }

        /// <summary>
        /// HMAC-SHA256 with the embedded secret, base64url-encoded and cut to its first 16
        /// characters.
        /// </summary>
        private static string Mac(string s)
        {
            using (var h = new System.Security.Cryptography.HMACSHA256(Secret))
                return Base64Url.Encode(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Substring(0, 16);
        }
    }
}
