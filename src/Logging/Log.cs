using System;
using System.IO;
using System.Text;

namespace Allevo.Core.Logging
{
    /// <summary>
    /// Teşhis günlüğü — operatörün bir sorunu bize ilettiğinde eline tutuşturduğu dosya.
    /// </summary>
    public static class Log
    {
        private static string _path;
        private static readonly object Sync = new object();
        /// <summary>
        /// Above 5 MB the file is rotated, so at most about 10 MB is kept across the current and
        /// the ".old" file.
        /// </summary>
        private const long MaxBytes = 5 * 1024 * 1024;

        /// <summary>Günlük satırı yazıldığında (panel canlı izlesin diye). Yazan iş parçacığında gelir.</summary>
        public static event Action<string> LineWritten;

        public static string FilePath { get { return _path; } }

        /// <summary>Bir kez, en erken noktada. <paramref name="appName"/> dosya adı olur.</summary>
        public static void Init(string appName)
        {
            try
            {
                string dir = Path.Combine(AppPaths.LocalData, "logs");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, appName + ".log");
            }
            catch
            {
                _path = null;   // günlük tutulamıyorsa uygulama yine de çalışmalı
            }
        }

        public static void Info(string message) { Write("INFO ", message); }
        public static void Warn(string message) { Write("WARN ", message); }
        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : message + " | " + ex);
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            try
            {
                lock (Sync)
                {
                    // If Write runs before Init, the file name falls back to "allevo.log".
                    if (_path == null) Init("allevo");
                    if (_path != null)
                    {
                        // Büyüyen günlüğü .old olarak kenara al.
                        var fi = new FileInfo(_path);
                        // Rotation happens inside the lock, so two threads cannot move the file at
                        // the same time.
                        if (fi.Exists && fi.Length > MaxBytes)
                        {
                            string old = _path + ".old";
                            // File.Move fails if the target exists, so the previous ".old" file is
                            // removed first.
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(_path, old);
                        }
                        File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
                    }
                }
            }
            catch
            {
                // Günlük tutmak uygulamayı düşürmemeli.
            }

            // Subscribers are called outside the lock, and even when file logging failed, so the
            // live panel still receives lines.
            try { var h = LineWritten; if (h != null) h(line); } catch { }
        }
    }
}
