using System;
using System.IO;

namespace DesktopPdfSigner.Infrastructure
{
    /// <summary>
    /// Yerel log dosyası. Log hataları ana işlemi etkilemez; hiçbir çağrı istisna fırlatmaz.
    /// </summary>
    public static class AppLogger
    {
        private static readonly object LockObject = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (LockObject)
                {
                    Directory.CreateDirectory(SigningPaths.StateDirectory);
                    File.AppendAllText(Path.Combine(SigningPaths.StateDirectory, "velritia.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch
            {
                // Log yazılamazsa sessizce geçilir.
            }
        }
    }

    /// <summary>
    /// İmza yardımcı işleminin adımlarını aynı log dosyasına işaretler.
    /// </summary>
    public static class SignWorkerTrace
    {
        public static void Mark(string step, string detail)
        {
            AppLogger.Info("[SignWorker] " + step + " " + (detail ?? ""));
        }
    }
}
