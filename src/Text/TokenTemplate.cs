/*
 * Expands file-name templates. Render scans for brace tokens, handles the {{ and }} escapes, and
 * hands each token body to Evaluate. Evaluate splits the body into a name, an optional argument
 * after the first colon and a chain of filters. The built-in names date, user and machine are
 * answered before the caller's resolver, so a resolver cannot override them. Filters then apply
 * left to right. Tokens walks the braces the same way but only lists the names, without evaluating
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Allevo.Core.Text
{
    /// <summary>
    /// Dosya adı / yol şablon dili:
    ///
    ///   {ad}            değişkeni
    ///   {ad:desen}      parametreli değişken  — {date:yyyy-MM-dd}, {numara:0000}
    ///   {ad|filtre}     filtreli değişken     — {toplantı|ascii|upper}
    ///   {ad:desen|filtre}
    ///
    /// {{ ve }} kaçışı vardır.
    /// </summary>
    public static class TokenTemplate
    {
        /// <summary>
        /// The resolver receives the name and the argument, and the argument is null when there is
        /// no colon. For example, "{{x}}" renders as "{x}".
        /// </summary>
        public static string Render(string template, Func<string, string, string> resolver)
        {
            if (string.IsNullOrEmpty(template)) return string.Empty;
            var sb = new StringBuilder(template.Length + 16);
            int i = 0;
            while (i < template.Length)
            {
                char c = template[i];
                if (c == '{')
                {
                    if (i + 1 < template.Length && template[i + 1] == '{') { sb.Append('{'); i += 2; continue; }
                    // The first closing brace ends the token, so a token body can never contain
                    // '}'.
                    int end = template.IndexOf('}', i + 1);
                    // An opening brace with no closing brace is copied literally along with
                    // everything after it.
                    if (end < 0) { sb.Append(template, i, template.Length - i); break; }
                    sb.Append(Evaluate(template.Substring(i + 1, end - i - 1), resolver));
                    i = end + 1;
                }
                else if (c == '}' && i + 1 < template.Length && template[i + 1] == '}')
                { sb.Append('}'); i += 2; }
                else { sb.Append(c); i++; }
            }
            return sb.ToString();
        }

        /// <summary>Şablondaki değişken adları (filtre/parametre olmadan), sırayla. Yinelenenler dahil.</summary>
        public static IEnumerable<string> Tokens(string template)
        {
            if (string.IsNullOrEmpty(template)) yield break;
            for (int i = 0; i < template.Length; i++)
            {
                if (template[i] != '{') continue;
                if (i + 1 < template.Length && template[i + 1] == '{') { i++; continue; }
                int end = template.IndexOf('}', i + 1);
                if (end < 0) yield break;
                // Splitting on '|' before ':' matches Evaluate, so "{date:HH:mm|upper}" lists
                // "date".
                string body = template.Substring(i + 1, end - i - 1).Split('|')[0];
                yield return body.Split(new[] { ':' }, 2)[0].Trim();
                // The loop's increment moves past the closing brace.
                i = end;
            }
        }

        private static string Evaluate(string body, Func<string, string, string> resolver)
        {
            // The argument is cut before the first '|', so it cannot contain one. It is split only
            // at the first colon, so "date:HH:mm" gives the argument "HH:mm".
            string[] parts = body.Split('|');
            string head = parts[0];
            int colon = head.IndexOf(':');
            string name = (colon >= 0 ? head.Substring(0, colon) : head).Trim();
            // The argument is kept untrimmed, while the name and filters are trimmed.
            string arg = colon >= 0 ? head.Substring(colon + 1) : null;

            string value = BuiltIn(name, arg) ?? (resolver != null ? resolver(name, arg) : null);
            // A null value still flows through the filters, so "default" can fill it. If it is
            // still null at the end, it renders as empty.
            foreach (var f in parts.Skip(1)) value = ApplyFilter(value, f.Trim());
            return value ?? string.Empty;
        }

        private static string BuiltIn(string name, string arg)
        {
            // Built-in names match case-insensitively.
            switch (name.ToLowerInvariant())
            {
                // Uses local time with invariant formatting.
                case "date": return DateTime.Now.ToString(string.IsNullOrEmpty(arg) ? "yyyy-MM-dd" : arg, CultureInfo.InvariantCulture);
                case "user": return Environment.UserName;
                case "machine": return Environment.MachineName;
                default: return null;    // bilinmiyor — çağıranın çözücüsüne bırak
            }
        }

        private static string ApplyFilter(string v, string filter)
        {
            int eq = filter.IndexOf('=');
            // The filter name is lowercased, and its argument is the text after the first '='.
            string key = (eq >= 0 ? filter.Substring(0, eq) : filter).ToLowerInvariant();
            string arg = eq >= 0 ? filter.Substring(eq + 1) : null;
            switch (key)
            {
                // Turkish casing turns a dotted i into İ, so "liste" becomes "LİSTE".
                case "upper": return v?.ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
                case "lower": return v?.ToLower(CultureInfo.GetCultureInfo("tr-TR"));
                case "title": return v == null ? null : CultureInfo.GetCultureInfo("tr-TR").TextInfo.ToTitleCase(v.ToLower(CultureInfo.GetCultureInfo("tr-TR")));
                case "trim": return v?.Trim();
                case "ascii": return ToAscii(v);
                case "safe": return SafeFileName(v);
                // Without '=' the argument is null, so a blank value becomes null and renders
                // empty.
                case "default": return string.IsNullOrWhiteSpace(v) ? arg : v;
                case "left":
                    // "left=3" turns "abcdef" into "abc". A non-numeric count, or a string no
                    // longer than the count, leaves the value unchanged.
                    int l; return v != null && int.TryParse(arg, out l) && v.Length > l ? v.Substring(0, l) : v;
                case "right":
                    int r; return v != null && int.TryParse(arg, out r) && v.Length > r ? v.Substring(v.Length - r) : v;
                case "pad":
                    // Pads on the left with zeros, so "pad=3" turns "7" into "007".
                    int p; return v != null && int.TryParse(arg, out p) ? v.PadLeft(p, '0') : v;
                case "replace":
                    if (v == null || arg == null) return v;
                    int gt = arg.IndexOf('>');
                    // "a>b" replaces every "a" with "b", and "a>" removes them. A leading '>' has
                    // no search text, so the value is kept.
                    return gt > 0 ? v.Replace(arg.Substring(0, gt), arg.Substring(gt + 1)) : v;
                default: return v;       // bilinmeyen filtre — değeri bozmadan geç
            }
        }

        /// <summary>
        /// Maps only the twelve Turkish-specific letters. Other non-ASCII characters pass through
        /// unchanged.
        /// </summary>
        public static string ToAscii(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                switch (ch)
                {
                    case 'ç': sb.Append('c'); break;  case 'Ç': sb.Append('C'); break;
                    case 'ğ': sb.Append('g'); break;  case 'Ğ': sb.Append('G'); break;
                    case 'ı': sb.Append('i'); break;  case 'İ': sb.Append('I'); break;
                    case 'ö': sb.Append('o'); break;  case 'Ö': sb.Append('O'); break;
                    case 'ş': sb.Append('s'); break;  case 'Ş': sb.Append('S'); break;
                    case 'ü': sb.Append('u'); break;  case 'Ü': sb.Append('U'); break;
                    default: sb.Append(ch); break;
                }
            return sb.ToString();
        }

        public static string SafeFileName(string s)
        {
            if (s == null) return null;
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s) sb.Append(Array.IndexOf(bad, ch) >= 0 ? '_' : ch);
            // Characters invalid in file names become '_', then spaces are trimmed and trailing
            // dots removed, so "a/b. " becomes "a_b".
            return sb.ToString().Trim().TrimEnd('.');
        }
    }
}
