/*
 * Derives per-account paths and identifiers from the active site config and session. Scope hashes
 * the site address, auth mode and user into a hex key. That key separates signed PDFs by account
 * and lets Owns match reports to the current account.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DesktopPdfSigner.Infrastructure
{
    public static class SigningPaths
    {
        public static string StateDirectory
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Falls back to the application base directory when no local app data folder is
                // available.
                return string.IsNullOrWhiteSpace(appData) ? AppDomain.CurrentDomain.BaseDirectory : Path.Combine(appData, "VelriTia");
            }
        }

        /// <summary>
        /// İmza yardımcı işleminin {id}.pdf yazdığı klasör; oturum açan hesaba göre ayrılır.
        /// </summary>
        public static string PdfDirectory => Path.Combine(StateDirectory, "signed", Scope);

        /// <summary>
        /// Oturum açan hesap (site, giriş türü, kullanıcı) için kalıcı bir kimlik. Yardımcı işlem aynı dosyalardan aynı değeri hesaplar.
        /// </summary>
        public static string Scope
        {
            get
            {
                RuntimeSiteConfig.SiteConfigData site = RuntimeSiteConfig.Current;
                SessionManager.SessionData session = SessionManager.CurrentSession;
                string authMode = site == null ? null : site.AuthMode;
                // In e-mail mode the user is the trimmed, lower-cased e-mail, so " A@x" and "a@x"
                // share a scope; otherwise it is the numeric user id, and with no session it is
                // null.
                string user = authMode == "DetayIndividual"
                    ? (session == null ? null : (session.Email ?? "").Trim().ToLowerInvariant())
                    : (session == null ? null : session.UserId.ToString());
                // Serializing the parts as a JSON array keeps them apart, so values containing
                // separators cannot merge into the same hashed text.
                return Hash(JsonConvert.SerializeObject(new[] { RuntimeSiteConfig.Website, authMode, user }));
            }
        }

        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                // Produces the 64-character lower-case hex form of the SHA-256 digest.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool Owns(BelgeItem report)
        {
            // A report must carry the current scope; in Detay mode that suffices, otherwise its
            // UserId must also equal the session's.
            if (report == null || report.OwnerScope != Scope)
                return false;
            SessionManager.SessionData session = SessionManager.CurrentSession;
            return RuntimeSiteConfig.IsDetay || (session != null && report.UserId == session.UserId);
        }
    }
}
