/*
 * Maps the JSON of the signed license body, which uses short keys, onto properties whose setters
 * are private, so the values are filled only by FromJson. Signature checking is not done here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Allevo.Core.Util;

namespace Allevo.Core.Licensing
{
    /// <summary>İmzalı lisans gövdesi.</summary>
    public sealed class LicenseInfo
    {
        public int Version { get; private set; }                 // v
        public string LicenseKey { get; private set; }           // lk
        public string Family { get; private set; }               // fam
        public string Edition { get; private set; }              // ed
        public IReadOnlyList<string> Products { get; private set; } // pr
        public IReadOnlyList<string> Features { get; private set; } // ft
        public string Customer { get; private set; }             // cus
        public string Email { get; private set; }                // em
        public int Seats { get; private set; }                   // se
        public string BindingType { get; private set; }          // bt
        public string BindingId { get; private set; }            // bi
        public DateTime IssuedAt { get; private set; }           // iat (UTC)
        public DateTime ExpiresAt { get; private set; }          // exp (UTC)
        public DateTime RefreshBy { get; private set; }          // rfb (UTC)
        public bool IsTrial { get; private set; }                // tr

        /// <summary>
        /// Missing keys get defaults: Version 0, Seats 1, empty strings, and DateTime.MinValue for
        /// the three dates.
        /// </summary>
        public static LicenseInfo FromJson(string json)
        {
            var o = Json.ParseObject(json);
            return new LicenseInfo
            {
                Version = Json.Int(o, "v", 0),
                LicenseKey = Json.Str(o, "lk", ""),
                Family = Json.Str(o, "fam", ""),
                Edition = Json.Str(o, "ed", ""),
                Products = Json.StrList(o, "pr"),
                Features = Json.StrList(o, "ft"),
                Customer = Json.Str(o, "cus", ""),
                Email = Json.Str(o, "em", ""),
                Seats = Json.Int(o, "se", 1),
                BindingType = Json.Str(o, "bt", ""),
                BindingId = Json.Str(o, "bi", ""),
                IssuedAt = ParseUtc(Json.Str(o, "iat", null)),
                ExpiresAt = ParseUtc(Json.Str(o, "exp", null)),
                RefreshBy = ParseUtc(Json.Str(o, "rfb", null)),
                IsTrial = Json.Bool(o, "tr", false)
            };
        }

        /// <summary>
        /// Text without an offset is taken as UTC. Text with an offset is converted, so 03:00+03:00
        /// becomes 00:00 UTC. Malformed text makes DateTime.Parse throw, and that exception leaves
        /// FromJson.
        /// </summary>
        private static DateTime ParseUtc(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;   // exp yoksa MinValue → her zaman geçmiş
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
