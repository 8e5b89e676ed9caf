using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Markup;
using Allevo.Core.Logging;
using Allevo.Core.Util;

namespace Allevo.Core.Localization
{
    /// <summary>
    /// Dil — Türkçe ve İngilizce.
    ///
    /// Seçim: HKCU Software\VeltaVio\Language (auto | tr | en); "auto" kullanıcı
    /// arayüzü kültürüne bakar.
    /// </summary>
    public static class L
    {
        /// <summary>"tr" | "en".</summary>
        public static string Language
        {
            get
            {
                // The language is resolved once and cached; only SetPreference changes it
                // afterwards.
                if (_language == null) _language = ResolveLanguage(GetPreference());
                return _language;
            }
        }

        /// <summary>Aktif dil TR mi.</summary>
        public static bool IsTurkish { get { return Language == "tr"; } }

        /// <summary>Sayı/tarih biçimi için kültür. Çeviri metni zaten tabloda hazır geliyor.</summary>
        public static CultureInfo Culture { get { return IsTurkish ? new CultureInfo("tr-TR") : new CultureInfo("en-US"); } }

        public static string GetPreference()
        {
            try
            {
                // Reads only the user hive; a missing key or value counts as "auto".
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                    return (k == null ? null : k.GetValue("Language") as string) ?? "auto";
            }
            catch { return "auto"; }
        }

        public static void SetPreference(string pref)
        {
            try { using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey)) k?.SetValue("Language", pref ?? "auto"); }
            catch (Exception ex) { Log.Warn("Dil tercihi kaydedilemedi: " + ex.Message); }
            // Takes effect in memory even when saving to the registry failed.
            _language = ResolveLanguage(pref);
            // Handler exceptions are swallowed so that a faulty window cannot break the language
            // switch.
            try { var h = LanguageChanged; if (h != null) h(); } catch { }
        }

        /// <summary>Dil değişince açık pencereler <see cref="T"/> ile yeniden çizsin diye.</summary>
        public static event Action LanguageChanged;

        private static string _language;
        private const string RegKey = @"Software\VeltaVio";

        private static string ResolveLanguage(string pref)
        {
            if (pref == "tr" || pref == "en") return pref;
            // Any UI culture other than Turkish selects English.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
        }

        public static readonly string[] Supported = { "tr", "en" };

        // Düz sözlük: "alt.tus" → çeviri.
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "tr", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "en", new Dictionary<string, string>(StringComparer.Ordinal) },
            };

        /// <summary>
        /// The library's own translations are loaded before any lookup; add-ins add theirs through
        /// Register.
        /// </summary>
        static L()
        {
            Register(typeof(L).Assembly, "Allevo.Core.i18n");
        }

        private static readonly HashSet<string> Loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Sync = new object();

        /// <summary>
        /// Gömülü JSON dil kaynaklarını okur. Aynı derleme ve önek bir kez yüklenir.
        /// <paramref name="resourcePrefix"/>: gömülü kaynak adı &lt;önek&gt;.&lt;dil&gt;.json.
        /// </summary>
        public static void Register(Assembly asm, string resourcePrefix)
        {
            lock (Sync)
            {
                // The key is the assembly name plus the prefix, so one assembly can register
                // several prefixes.
                if (!Loaded.Add(asm.FullName + "|" + resourcePrefix)) return;   // aynı derleme+önek bir kez
                foreach (string lang in Supported)
                {
                    string name = resourcePrefix + "." + lang + ".json";
                    try
                    {
                        using (Stream s = asm.GetManifestResourceStream(name))
                        {
                            // A missing language resource is skipped and that language keeps only
                            // the keys it already has.
                            if (s == null) continue;
                            using (var sr = new StreamReader(s, Encoding.UTF8))
                                Flatten(Json.ParseObject(sr.ReadToEnd()), "", Tables[lang]);
                        }
                    }
                    catch (Exception ex) { Log.Error("Dil dosyası okunamadı: " + name, ex); }
                }
            }
        }

        private static void Flatten(IDictionary<string, object> obj, string prefix, Dictionary<string, string> target)
        {
            foreach (var kv in obj)
            {
                // Nested objects join into dotted keys: {"a":{"b":"x"}} becomes "a.b" → "x".
                string key = prefix.Length == 0 ? kv.Key : prefix + "." + kv.Key;
                var nested = kv.Value as IDictionary<string, object>;
                if (nested != null) Flatten(nested, key, target);
                else target[key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Çeviri. Bulunamazsa diğer dile, o da yoksa anahtarın kendisine düşer —
        /// böylece eksik çeviri hata değil, operatörün okuyup raporlayabileceği bir metin olarak görünür.
        /// </summary>
        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string val;
            // Keys are case-sensitive, because the tables use ordinal comparison.
            if (Tables[Language].TryGetValue(key, out val)) return val;
            string other = IsTurkish ? "en" : "tr";
            if (Tables[other].TryGetValue(key, out val)) return val;
            return key;
        }

        /// <summary>Biçimli çeviri — "{0}" taşıyan metinler (ör. satır numarası).</summary>
        public static string F(string key, params object[] args)
        {
            try { return string.Format(Culture, T(key), args); }
            catch (FormatException) { return T(key); }   // şablon bozuksa biçimlenmemiş metin
        }

        /// <summary>
        /// Checks only the active language; T may still find the key through the other language.
        /// </summary>
        public static bool Has(string key) { return Tables[Language].ContainsKey(key); }

        /// <summary>C# kodundan satır içi iki dilli metin.</summary>
        public static string Pick(string tr, string en) { return IsTurkish ? (tr ?? en) : (en ?? tr); }
    }

    /// <summary>
    /// XAML'de dil bağı: <c>Text="{l:T X}"</c>.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class TExtension : MarkupExtension
    {
        public TExtension() { }
        public TExtension(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Evaluated once when the XAML loads; windows must rebuild on LanguageChanged to pick
            // up a new language.
            return L.T(Key);
        }
    }
}
