using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Allevo.Core.Licensing
{
    /// <summary>
    /// Cihaz/birim kimlikleri — hepsi yerelde ÜRETİLİR, dışarıdan alınmaz (kimlik dizgesi kopyayla taşınınca
    /// başka birime lisans sızardı). MachineGuid ve sistem sürücüsü seri no kullanılıyor, IP/MAC kullanılmıyor
    /// (VPN/ofis/DHCP değişikliklerinde uygulama kendini kilitlemez).
    /// </summary>
    public static class MachineIdentity
    {
        private static string _machineId;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>Bu makineye bağlı kurulumlar için makine kimliği.</summary>
        public static string MachineBindingId()
        {
            // Cached for the process lifetime; the registry and volume are read only once.
            if (_machineId != null) return _machineId;
            _machineId = Hash("ALLEVO-M|" + ReadMachineGuid() + "|" + SystemVolumeSerial());
            return _machineId;
        }

        /// <summary>Birime bağlı lisansta birim kimliği — birim adından (aynı birim her makineden aynı kimlik verir).</summary>
        public static string VaultBindingId(string vaultName)
            => Hash("ALLEVO-V|" + (vaultName ?? "").Trim().ToUpperInvariant());

        public static string MachineName => Environment.MachineName;

        private static string Hash(string s)
        {
            using (var sha = SHA256.Create())
                return Base32.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Substring(0, 20);
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch { return Environment.MachineName; }
        }

        private static string SystemVolumeSerial()
        {
            try
            {
                uint serial;
                // Serial of the volume holding the system directory, formatted as 8 hex digits.
                if (GetVolumeInformation(System.IO.Path.GetPathRoot(Environment.SystemDirectory),
                                         null, 0, out serial, out _, out _, null, 0))
                    return serial.ToString("X8");
            }
            catch { }
            // On failure the serial part is the literal 0, so the ID then depends only on the GUID
            // part.
            return "0";
        }
    }
}
