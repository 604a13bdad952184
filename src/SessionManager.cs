/*
 * Keeps the signed-in user's session in session.json under LocalApplicationData, read and written
 * through ProtectedStore, and caches it in _currentSession. CurrentSession loads it lazily,
 * SaveSession writes it and then replaces the cache, and Logout deletes the file and clears the
 * cache. ImzaPass is blanked before every save, and a loaded file that still holds one is
 * rewritten without it. RuntimeSiteConfig falls back to this session's UserId for its user and
 * route ids.
 */
using System;
using System.IO;
using DesktopPdfSigner.Infrastructure;
using Newtonsoft.Json;

namespace DesktopPdfSigner
{
    /// <summary>
    /// Oturum yönetimi - Kullanıcı oturumunu dosyaya kaydeder ve yükler
    /// </summary>
    public static class SessionManager
    {
        /// <summary>
        /// Stays null when no session could be loaded, so CurrentSession tries the file again on
        /// each access.
        /// </summary>
        private static SessionData _currentSession = null;

        private static string SessionFilePath
        {
            get
            {
                // LocalAppData - kullanıcı bazlı, proje klasöründen bağımsız
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "EImzaBireysel", "session.json");
            }
        }

        /// <summary>
        /// Oturum verilerini döndürür (yüklenmemişse yükler)
        /// </summary>
        public static SessionData CurrentSession
        {
            get
            {
                if (_currentSession == null)
                    _currentSession = LoadSession();
                return _currentSession;
            }
        }

        /// <summary>
        /// Kullanıcı oturum açmış mı?
        /// </summary>
        public static bool IsLoggedIn => CurrentSession?.Token != null && !string.IsNullOrEmpty(CurrentSession.Token);

        /// <summary>
        /// Oturum bilgilerini dosyaya kaydet
        /// </summary>
        public static void SaveSession(SessionData session)
        {
            // The caller's object is changed in place: ImzaPass is cleared and LoginTime reset on
            // every save, including those made by UpdateToken and UpdateEImzaInfo. Failures are
            // logged and rethrown.
            try
            {
                string dir = Path.GetDirectoryName(SessionFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                session.ImzaPass = null;
                session.LoginTime = DateTime.Now;
                string json = JsonConvert.SerializeObject(session, Formatting.Indented);
                ProtectedStore.WriteJson(SessionFilePath, json);
                _currentSession = session;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Oturum kaydetme hatasi: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Oturum bilgilerini dosyadan yükle
        /// </summary>
        public static SessionData LoadSession()
        {
            // Returns null when the file is absent or on any read or parse failure, after logging
            // the message.
            try
            {
                if (!File.Exists(SessionFilePath))
                    return null;

                string json = ProtectedStore.ReadJson(SessionFilePath);
                var session = JsonConvert.DeserializeObject<SessionData>(json);
                if (session != null && session.ImzaPass != null)
                {
                    session.ImzaPass = null;
                    // The rewrite is not indented, unlike files written by SaveSession.
                    ProtectedStore.WriteJson(SessionFilePath, JsonConvert.SerializeObject(session));
                }
                return session;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Oturum yukleme hatasi: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Oturum dosyasını sil (çıkış yap)
        /// </summary>
        public static void Logout()
        {
            // The cache is cleared only after the delete succeeds; a failing delete is logged and
            // rethrown.
            try
            {
                if (File.Exists(SessionFilePath))
                    File.Delete(SessionFilePath);
                _currentSession = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Cikis hatasi: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Token'ı güncelle
        /// </summary>
        public static void UpdateToken(string newToken)
        {
            // Works on the cached field, not CurrentSession, so nothing happens when no session
            // has been loaded yet.
            if (_currentSession != null)
            {
                _currentSession.Token = newToken;
                SaveSession(_currentSession);
            }
        }

        /// <summary>
        /// E-imza bilgilerini güncelle
        /// </summary>
        public static void UpdateEImzaInfo(string serino, string veren, string gDate)
        {
            // Like UpdateToken, this has no effect until a session is cached, and it saves all
            // three values together.
            if (_currentSession != null)
            {
                _currentSession.EImzaSerino = serino;
                _currentSession.EImzaVeren = veren;
                _currentSession.EImzaGDate = gDate;
                SaveSession(_currentSession);
            }
        }

        /// <summary>
        /// Oturum veri yapısı
        /// </summary>
        public class SessionData
        {
            public string Token { get; set; }
            public string AuthMode { get; set; }
            /// <summary>
            /// RuntimeSiteConfig treats zero or less as no user and reports "0".
            /// </summary>
            public int UserId { get; set; }
            public string UserName { get; set; }
            public string UserSurname { get; set; }
            public string Email { get; set; }
            public string TC { get; set; }
            public string ImzaPass { get; set; }
            public string EImzaSerino { get; set; }
            public string EImzaVeren { get; set; }
            public string EImzaGDate { get; set; }
            public string ApiKey { get; set; }
            public string BaseUrl { get; set; }
            public string ApiBaseUrl { get; set; }
            public DateTime? LoginTime { get; set; }
        }
    }
}
