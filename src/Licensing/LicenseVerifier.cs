/*
 * Checks a license string offline and returns its details when it passes. It splits the text at
 * the first dot into a base64url payload and a signature. It verifies the signature over the
 * payload bytes with RSA and SHA-256 against the embedded public key. It then parses the payload
 * as JSON into LicenseInfo and accepts only format version 1, reporting each failure as false with
 * a short error code instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Allevo.Core.Logging;

namespace Allevo.Core.Licensing
{
    /// <summary>
    /// Lisans dosyasını çevrimdışı doğrular: RSA imzası (public anahtar bu dosyada gömülü)
    /// ve lisans biçim sürümü.
    /// </summary>
    public static class LicenseVerifier
    {
        // Sunucunun özel anahtarıyla üretilen lisanslar buradaki public anahtar ile doğrulanır.
        private const string ModulusB64 =
            "11r4l2/Yq5vDDeYOVFzfHJ+oNL0rTGBwlKLfkzGCJEsT02aTGu5CD84WlnRf/vggz0HrTtkqY5pi6HUY8BtrcTzJzwKAuN1rLRm9QxaN" +
            "1KC3Du2KqjVa+9p+rZCHJwGWdvvRomiw0gHTblg2c1cT/RdeQX2B43raS3eKUfmO32k9mA+TA/treCRdo38laVXLiSRhDZme5GjBQeCzF" +
            "Gzf4y24li5gMl1M2GsWhocLosSVeHlHmIbQ+YFGOo5HumuLPTTH6gpLUfkwX8Yk2rc/kgcK4qOTjM8jtigdiaV0NW/8y9OhXwtLE8lz/H" +
            "Lq0yIzhlQDxMu3q40N0Tfez9gQLQ==";
        /// <summary>
        /// Public exponent of the embedded key.
        /// </summary>
        private const string ExponentB64 = "AQAB";

        /// <param name="licenseFile">"gövde.imza" biçimli imzalı dosya metni</param>
        public static bool TryVerify(string licenseFile, out LicenseInfo info, out string error)
        {
            info = null;
            error = null;
            try
            {
                var text = (licenseFile ?? "").Trim();
                int dot = text.IndexOf('.');
                // Rejects text with no dot, an empty payload or an empty signature, e.g. "abc."
                // gives "Format".
                if (dot <= 0 || dot == text.Length - 1) { error = "Format"; return false; }

                byte[] payload = Base64Url.Decode(text.Substring(0, dot));
                byte[] signature = Base64Url.Decode(text.Substring(dot + 1));

                using (var rsa = CreateVerifier())
                {
                    // The signature is checked before the payload is parsed, so JSON that does not
                    // match the signature is never read.
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    { error = "Signature"; return false; }
                }

                info = LicenseInfo.FromJson(Encoding.UTF8.GetString(payload));
                // On a version mismatch info is cleared, so callers never see a LicenseInfo
                // alongside false.
                if (info.Version != 1) { error = "Version"; info = null; return false; }
                return true;
            }
            catch (Exception ex)
            {
                // Any decoding, crypto or parse exception becomes "Format: " plus its message,
                // with info left null.
                error = "Format: " + ex.Message;
                return false;
            }
        }

        private static RSACryptoServiceProvider CreateVerifier()
        {
            var rsa = new RSACryptoServiceProvider();
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(ModulusB64),
                Exponent = Convert.FromBase64String(ExponentB64),
            });
            return rsa;
        }
    }
}
