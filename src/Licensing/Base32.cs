/*
 * Turns bytes into text over a 32-symbol alphabet at five bits per character, most significant
 * bits first, with no padding characters; only encoding is provided.
 */
using System.Text;

namespace Allevo.Core.Licensing
{
    /// <summary>
    /// Base32 kodlama — okunaklı gösterim için, karışabilecek karakterleri dışarıda bırakan alfabeyle.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // I,O,0,1 yok

        public static string Encode(byte[] data)
        {
            // The capacity is the output length rounded up; for example, 3 bytes give (24 + 4) / 5
            // = 5 characters.
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Leftover bits are shifted to the top of a final symbol, so one byte 0xFF gives
            // indices 31 and 28.
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }
    }
}
