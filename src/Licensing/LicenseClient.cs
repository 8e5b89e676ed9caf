/*
 * Sends activation, refresh and deactivation requests to a license server as JSON POST bodies and
 * turns each reply into a Result. All three public calls go through Post. Post blocks the caller
 * until a reply arrives or 20 seconds pass, and it reports failures inside the Result instead of
 * throwing. The server address is resolved again on every request, so a changed environment
 * variable or registry value applies from the next call onward.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Allevo.Core.Logging;
using Allevo.Core.Util;
using Microsoft.Win32;

namespace Allevo.Core.Licensing
{
    /// <summary>
    /// Lisans sunucusunun istemci tarafı.
    ///
    /// Sunucu adresi sırayla şuradan okunur:
    ///   1) ortam değişkeni <c>ALLEVO_LICENSE_SERVER</c>
    ///   2) HKLM\SOFTWARE\VeltaVio\LicenseServer
    ///   3) <see cref="DefaultServer"/>
    /// </summary>
    public sealed class LicenseClient
    {
        public const string DefaultServer = "https://license.example";

        public static string ServerUrl
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("ALLEVO_LICENSE_SERVER");
                if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
                try
                {
                    // The 64-bit view is requested explicitly, so a 32-bit process reads the same
                    // key as a 64-bit one instead of the redirected WOW6432Node copy.
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\VeltaVio"))
                    {
                        object v = key == null ? null : key.GetValue("LicenseServer");
                        // A value that is not a string, or is blank, is ignored and the default is
                        // used.
                        if (v is string s && !string.IsNullOrWhiteSpace(s)) return s.TrimEnd('/');
                    }
                }
                catch { }
                // Registry errors are swallowed above, so an unreadable key also leads here.
                return DefaultServer;
            }
        }

        static LicenseClient()
        {
            // Adds TLS 1.2 to the allowed protocols while keeping the ones already enabled. The
            // static constructor runs before the first request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        // ── Sonuçlar ───────────────────────────────────────────────────

        public sealed class Result
        {
            /// <summary>Başarılıysa imzalı lisans gövdesi dolar; değilse <see cref="ErrorCode"/>.</summary>
            public bool Ok;
            /// <summary>
            /// This can be null even when Ok is true, if the reply has no "licenseFile" field.
            /// </summary>
            public string LicenseFile;
            public string ErrorCode;       // sunucunun hata kodu, HTTP durum kodu ya da Network
            public string Message;
        }

        /// <summary>
        /// Besides the caller's values, the request also carries the local machine name.
        /// </summary>
        public Result Activate(string licenseKey, string bindingType, string bindingId, string appVersion)
        {
            return Post("/api/addin/activate", new Dictionary<string, object>
            {
                { "licenseKey", licenseKey }, { "bindingType", bindingType }, { "bindingId", bindingId },
                { "machineName", MachineIdentity.MachineName }, { "appVersion", appVersion }
            });
        }

        /// <summary>Lisansı sunucudan tazeler.</summary>
        public Result Refresh(string licenseKey, string bindingId)
        {
            return Post("/api/addin/refresh", new Dictionary<string, object>
            {
                { "licenseKey", licenseKey }, { "bindingId", bindingId }
            });
        }

        public Result Deactivate(string licenseKey, string bindingId)
        {
            return Post("/api/addin/deactivate", new Dictionary<string, object>
            {
                { "licenseKey", licenseKey }, { "bindingId", bindingId }
            });
        }

        private static Result Post(string path, Dictionary<string, object> body)
        {
            try
            {
                // A new client is created and disposed on every call.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(20);
                    var resp = http.PostAsync(ServerUrl + path,
                        new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    // The body is read whatever the status, so error replies can supply their own
                    // "error" and "message" fields.
                    string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // An empty body becomes an empty object, so the fallbacks below apply. If
                    // parsing throws, the catch reports it as Network.
                    var obj = string.IsNullOrWhiteSpace(raw) ? new Dictionary<string, object>() : Json.ParseObject(raw);
                    // Only 2xx statuses count as success.
                    if (resp.IsSuccessStatusCode)
                        return new Result { Ok = true, LicenseFile = Json.Str(obj, "licenseFile", null) };
                    // With no "error" field the numeric status is used, so a 404 gives ErrorCode
                    // "404" and the reason phrase as Message.
                    return new Result { Ok = false, ErrorCode = Json.Str(obj, "error", ((int)resp.StatusCode).ToString()),
                                        Message = Json.Str(obj, "message", resp.ReasonPhrase) };
                }
            }
            catch (Exception ex)
            {
                // Ağ yok / DNS / TLS ≠ "lisans geçersiz".
                Log.Warn("Lisans sunucusuna ulaşılamadı (" + path + "): " + ex.Message);
                // GetBaseException gives the innermost cause, such as the socket or TLS error
                // wrapped inside the HTTP exception.
                return new Result { Ok = false, ErrorCode = "Network", Message = ex.GetBaseException().Message };
            }
        }
    }
}
