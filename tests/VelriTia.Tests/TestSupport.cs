/*
 * Shared test helpers. Account writes the program's site config and session for a user, makes
 * unique temporary directories, builds one-paragraph PDFs with iTextSharp, checks signatures, runs
 * external tools and finds the repository root. Parallel test runs are turned off, since the tests
 * share these files and swap Console streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DesktopPdfSigner;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelriTia.Tests
{
    /// <summary>
    /// Oturum ve site ayarını programın kendi dosyalarına yazar (HOME tests/run.sh ile geçicidir).
    /// </summary>
    internal static class Account
    {
        /// <summary>
        /// Writes site key "profil-N" and session token "token-N"; tests rely on those values, such
        /// as "token-5". The default site is loopback port 9.
        /// </summary>
        public static void KeyMode(int userId, string website = "http://127.0.0.1:9/", Dictionary<string, string> settings = null)
        {
            RuntimeSiteConfig.SaveConfig(new RuntimeSiteConfig.SiteConfigData
            {
                Website = website, ApiBaseUrl = website + "api", SiteUrl = website, ApiKey = "profil-" + userId,
                UserId = userId.ToString(), ExtraSettings = settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            });
            SessionManager.SaveSession(new SessionManager.SessionData { Token = "token-" + userId, UserId = userId, BaseUrl = website });
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "velritia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static byte[] Pdf(string text)
        {
            using (var stream = new MemoryStream())
            {
                // Closing the document finishes writing the PDF into the stream before its bytes
                // are taken.
                var document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph(text));
                document.Close();
                return stream.ToArray();
            }
        }

        /// <summary>PDF'teki tek imza belgenin tamamını kapsıyor ve doğrulanıyor mu.</summary>
        public static void AssertSigned(byte[] pdf)
        {
            // Passes only if there is exactly one signature, it covers the whole document, and it
            // verifies.
            var fields = new PdfReader(pdf).AcroFields;
            var names = fields.GetSignatureNames();
            Assert.Single(names);
            Assert.True(fields.SignatureCoversWholeDocument(names[0]));
            Assert.True(fields.VerifySignature(names[0]).Verify());
        }

        public static string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit throws with the command line and the tool's error output.
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + ": " + error);
                return output;
            }
        }

        public static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "VelriTia.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }
    }
}
