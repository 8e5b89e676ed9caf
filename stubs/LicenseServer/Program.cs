// STAND-IN for the vendor's license server, for tests and tries on this machine only. The real
// server signs license files with the vendor's private key, which is not here, so this one answers
// LicenseClient's three calls (POST /api/addin/activate, /refresh, /deactivate) and always refuses:
// 400 without a licenseKey, otherwise 403 with a message that names the key. It never returns a
// licenseFile. Start: mono LicenseServer.exe http://127.0.0.1:PORT/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenseServerStub
{
    public static class Program
    {
        private static readonly string[] Paths = { "/api/addin/activate", "/api/addin/refresh", "/api/addin/deactivate" };

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono LicenseServer.exe http://127.0.0.1:PORT/");
                return 2;
            }
            using (Start(args[0]))
            {
                Console.WriteLine("License server stand-in on " + args[0] + " (refuses every key; Ctrl+C stops)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>Starts answering on <paramref name="prefix"/>; disposing the listener stops it.</summary>
        public static IDisposable Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    Answer(c);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimEnd('/');
            int status;
            string error, message;
            if (c.Request.HttpMethod != "POST" || !Paths.Contains(path))
            {
                status = 404; error = "NotFound"; message = "No such call: " + c.Request.HttpMethod + " " + path;
            }
            else
            {
                string key = null;
                try
                {
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        key = (string)JObject.Parse(r.ReadToEnd())["licenseKey"];
                }
                catch (JsonException) { }
                if (string.IsNullOrWhiteSpace(key)) { status = 400; error = "BadRequest"; message = "licenseKey is missing"; }
                else { status = 403; error = "Refused"; message = "This stand-in server refuses every license key; it was sent " + key; }
            }
            Console.WriteLine(c.Request.HttpMethod + " " + path + " -> " + status + " " + error);
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { error, message }));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
