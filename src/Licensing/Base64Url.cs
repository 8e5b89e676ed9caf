/*
 * Converts between bytes and URL-safe Base64 text, without padding.
 */
using System;

namespace Allevo.Core.Licensing
{
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string s)
        {
            // A null value is treated as empty, and surrounding whitespace is ignored.
            s = (s ?? "").Trim().Replace('-', '+').Replace('_', '/');
            // The stripped padding is restored from the length. A remainder of 1 can never come
            // from whole bytes, so it is rejected.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("Geçersiz base64url uzunluğu");
            }
            return Convert.FromBase64String(s);
        }
    }
}
