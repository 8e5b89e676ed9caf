/*
 * Turns JSON text into plain .NET values by loading a Newtonsoft.Json token tree and converting it
 * recursively. Objects become case-sensitive dictionaries, arrays become lists and scalars keep
 * their raw values. The typed readers then pull single keys out of such a dictionary, falling back
 * to a default when the key is missing or null. The serialize helpers pass straight through to
 * JsonConvert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allevo.Core.Util
{
    /// <summary>
    /// JSON yardımcıları (Newtonsoft.Json üzerinde). Ayrıştırılan nesneler sözlük olarak döner:
    /// iç içe nesneler <see cref="IDictionary{TKey,TValue}"/>, diziler <see cref="List{T}"/>.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// The text must hold a JSON object at the top; JObject.Load throws for anything else, so
        /// the cast never meets another type.
        /// </summary>
        public static IDictionary<string, object> ParseObject(string json)
        {
            // Dates stay strings, so LicenseInfo parses them itself.
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return (IDictionary<string, object>)ToPlain(JObject.Load(reader));
        }

        private static object ToPlain(JToken token)
        {
            switch (token)
            {
                case JObject o:
                    // Ordinal comparer: "Key" and "key" stay separate entries.
                    var d = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var p in o.Properties()) d[p.Name] = ToPlain(p.Value);
                    return d;
                case JArray a: return a.Select(ToPlain).ToList();
                // JSON null yields null; integers come back as long and fractions as double.
                case JValue v: return v.Value;
                default: return null;
            }
        }

        public static string Str(IDictionary<string, object> obj, string key, string def = null)
        {
            // Invariant culture, so 2.5 becomes "2.5" on every machine.
            return obj.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        }

        public static int Int(IDictionary<string, object> obj, string key, int def)
        {
            // Convert.ToInt32 throws OverflowException for a long beyond int range. It rounds a
            // double to even, so 2.5 gives 2, and it parses numeric strings.
            return obj.TryGetValue(key, out var v) && v != null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : def;
        }

        public static bool Bool(IDictionary<string, object> obj, string key, bool def = false)
        {
            // Strings must read "true" or "false"; numbers are true when nonzero.
            return obj.TryGetValue(key, out var v) && v != null ? Convert.ToBoolean(v, CultureInfo.InvariantCulture) : def;
        }

        public static List<string> StrList(IDictionary<string, object> obj, string key)
        {
            // A missing key or a non-array value both give an empty list; ParseObject's arrays
            // qualify because List<object> is IEnumerable<object>.
            if (!obj.TryGetValue(key, out var v) || !(v is IEnumerable<object> items)) return new List<string>();
            // Null elements become empty strings, since Convert.ToString(null) returns "".
            return items.Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)).ToList();
        }

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.None);

        public static string SerializeIndented(object value) => JsonConvert.SerializeObject(value, Formatting.Indented);

        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
