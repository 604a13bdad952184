/*
 * Holds the site profile that the desktop signer works with. A key pasted by the user is unwrapped
 * from a URL query, plain JSON, base64 JSON or an AES-CBC payload, mapped into a SiteConfigData,
 * written through ProtectedStore under LocalApplicationData and cached in _current. Getters such
 * as Website, ApiBaseUrl and DesktopApiKey go through GetSetting, which prefers the cached profile
 * and otherwise returns the app.config value the getter passes in. The With... helpers return deep
 * copies made by a JSON round trip, so a caller can change a profile and the cache only changes
 * once SaveConfig stores it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Text;
using DesktopPdfSigner.Infrastructure;

namespace DesktopPdfSigner
{
    public static class RuntimeSiteConfig
    {
        /// <summary>
        /// Taken only around the file write in Save; reads of _current and Load run outside it.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Null until Current first loads the file; SaveConfig and Reload replace it.
        /// </summary>
        private static SiteConfigData _current;

        /// <summary>
        /// Serialized with Json.NET as the content of site-config.json, so renaming a property
        /// changes the file format.
        /// </summary>
        public class SiteConfigData
        {
            public string Website { get; set; }
            public string ApiBaseUrl { get; set; }
            public string ApiKey { get; set; }
            public string CompanyApiKey { get; set; }
            public string AuthMode { get; set; }
            public string UserId { get; set; }
            public string UserEmail { get; set; }
            public string UserName { get; set; }
            public string UserSurname { get; set; }
            public string SiteUrl { get; set; }
            public string ConfiguredAt { get; set; }
            /// <summary>
            /// Created with a case-insensitive comparer, but JSON that sets it to null leaves it
            /// null, which is why the With... helpers recreate it.
            /// </summary>
            public Dictionary<string, string> ExtraSettings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static string ConfigFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "EImzaBireysel", "site-config.json");
            }
        }

        /// <summary>
        /// Load never returns null, so after the first read every later read returns the same
        /// instance until SaveConfig or Reload swaps it.
        /// </summary>
        public static SiteConfigData Current
        {
            get
            {
                if (_current == null)
                {
                    _current = Load();
                }

                return _current;
            }
        }

        /// <summary>
        /// The profile value wins over app.config "website"; either way the result is empty or an
        /// absolute URL ending in '/'.
        /// </summary>
        public static string Website
        {
            get
            {
                var fromKey = GetSetting("website", ConfigurationManager.AppSettings.Get("website"));
                return NormalizeWebsite(fromKey);
            }
        }

        public static string ApiBaseUrl
        {
            get
            {
                var appConfig = ConfigurationManager.AppSettings.Get("api_base_url");
                var fromKey = GetSetting("api_base_url", appConfig);
                return NormalizeApiBaseUrl(fromKey);
            }
        }

        /// <summary>
        /// Resolves through CompanyKeyFor(Current), so the order is company key, then ApiKey, then
        /// app.config.
        /// </summary>
        public static string DesktopApiKey
        {
            get
            {
                return GetSetting("desktop_api_key", ConfigurationManager.AppSettings.Get("desktop_api_key"));
            }
        }

        /// <summary>
        /// Returns CompanyApiKey when it has non-blank text, otherwise ApiKey; a null profile gives
        /// null.
        /// </summary>
        public static string CompanyKeyFor(SiteConfigData data)
        {
            return string.IsNullOrWhiteSpace(data?.CompanyApiKey) ? data?.ApiKey : data.CompanyApiKey;
        }

        public static bool IsDetay => Current?.AuthMode == "DetayIndividual";

        /// <summary>
        /// A blank enteredKey leaves CompanyApiKey as copied; the source object is never changed
        /// and nothing is saved here.
        /// </summary>
        public static SiteConfigData WithCompanyKey(SiteConfigData source, string enteredKey)
        {
            if (source == null) throw new InvalidOperationException("Önce bir kullanıcı profili seçin.");
            var next = JsonConvert.DeserializeObject<SiteConfigData>(JsonConvert.SerializeObject(source));
            if (!string.IsNullOrWhiteSpace(enteredKey))
            {
                enteredKey = enteredKey.Trim();
                ApiTransport.ValidateSecret(enteredKey, "Firma API anahtarı");
                next.CompanyApiKey = enteredKey;
            }
            if (next.ExtraSettings == null) next.ExtraSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return next;
        }

        /// <summary>
        /// Looks for the company key at four paths in the login response; every non-blank string
        /// found must be identical, so "A" at company_api_key and "A" at config.company_api_key is
        /// accepted while "A" and "B" throws ApiFailure.
        /// </summary>
        public static SiteConfigData WithVerifiedLoginSettings(SiteConfigData source, JObject response)
        {
            if (source == null || response == null) throw new InvalidOperationException("Doğrulanmış profil ayarları eksik.");
            var next = JsonConvert.DeserializeObject<SiteConfigData>(JsonConvert.SerializeObject(source));
            if (next.ExtraSettings == null) next.ExtraSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string returnedKey = null;
            var keyPaths = new[] { "company_api_key", "desktop_config.company_api_key", "config.company_api_key", "settings.company_api_key" };
            foreach (var path in keyPaths)
            {
                var token = response.SelectToken(path);
                if (token == null || token.Type == JTokenType.Null) continue;
                // A present key of any non-string type is rejected outright rather than converted
                // to text.
                if (token.Type != JTokenType.String) throw new ApiFailure("Sunucunun firma API anahtarı alanı geçersiz.", 0);
                var value = token.Value<string>();
                if (string.IsNullOrWhiteSpace(value)) continue;
                ApiTransport.ValidateSecret(value, "Sunucunun firma API anahtarı");
                if (returnedKey != null && returnedKey != value) throw new ApiFailure("Sunucu birbiriyle uyuşmayan firma API ayarları döndürdü.", 0);
                returnedKey = value;
            }
            // DetayIndividual profiles keep the company key they already had; others take the
            // server's key only when one was found.
            if (next.AuthMode != "DetayIndividual" && returnedKey != null) next.CompanyApiKey = returnedKey;
            // SFTP values from the response are merged into the copy, not into the cached profile.
            MergeExtraSettings(next, response);
            return next;
        }

        /// <summary>
        /// Order: desktop_user_id from the profile (ExtraSettings, then UserId), then app.config,
        /// then the saved UserId, then the session's numeric UserId; "0" when none is usable.
        /// </summary>
        public static string DesktopUserId
        {
            get
            {
                var fromAppConfig = GetSetting("desktop_user_id", ConfigurationManager.AppSettings.Get("desktop_user_id"));
                if (!string.IsNullOrWhiteSpace(fromAppConfig))
                {
                    return fromAppConfig.Trim();
                }

                var savedUserId = Current?.UserId;
                if (!string.IsNullOrWhiteSpace(savedUserId))
                {
                    return savedUserId.Trim();
                }

                var sessionUserId = SessionManager.CurrentSession?.UserId ?? 0;
                // A missing session or a UserId of zero or below both yield "0".
                if (sessionUserId <= 0) return "0";
                return sessionUserId.ToString();
            }
        }

        /// <summary>
        /// Order: desktop_route_id from ExtraSettings or app.config, then the desktop_user_id
        /// chain, then the session's UserId, else "0".
        /// </summary>
        public static string RouteUserId
        {
            get
            {
                var fromAppConfig = GetSetting("desktop_route_id", ConfigurationManager.AppSettings.Get("desktop_route_id"));
                if (!string.IsNullOrWhiteSpace(fromAppConfig))
                {
                    return fromAppConfig.Trim();
                }

                var fromUserOverride = GetSetting("desktop_user_id", ConfigurationManager.AppSettings.Get("desktop_user_id"));
                if (!string.IsNullOrWhiteSpace(fromUserOverride))
                {
                    return fromUserOverride.Trim();
                }

                var sessionUserId = SessionManager.CurrentSession?.UserId ?? 0;
                if (sessionUserId <= 0) return "0";
                return sessionUserId.ToString();
            }
        }

        public static bool HasWebsite
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Website);
            }
        }

        /// <summary>
        /// A whitespace-only profile value counts as missing; the fallback is returned unchanged
        /// and may be null.
        /// </summary>
        public static string GetSetting(string key, string fallback = null)
        {
            var runtime = GetRuntimeSetting(Current, key);
            if (!string.IsNullOrWhiteSpace(runtime))
            {
                return runtime;
            }

            return fallback;
        }

        /// <summary>
        /// Parsing runs before saving, so a key that fails to parse leaves the stored file and
        /// cache untouched.
        /// </summary>
        public static SiteConfigData ApplyKey(string rawInput)
        {
            var parsed = ParseKey(rawInput);
            SaveConfig(parsed);
            return parsed;
        }

        public static SiteConfigData ParseKey(string rawInput)
        {
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                throw new ArgumentException("Firma key bos olamaz.");
            }

            var json = DecodeInput(rawInput);
            var parsed = BuildConfig(json);
            if (string.IsNullOrWhiteSpace(parsed.Website))
            {
                throw new InvalidOperationException("Key icinde site_url veya api_url bulunamadi.");
            }

            // Local time in the sortable "s" pattern, with no offset.
            parsed.ConfiguredAt = DateTime.Now.ToString("s");
            return parsed;
        }

        /// <summary>
        /// Keeps an existing ConfiguredAt; the file is written before _current is replaced, so a
        /// failed write leaves the cache as it was.
        /// </summary>
        public static void SaveConfig(SiteConfigData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.Website))
            {
                throw new InvalidOperationException("Kaydedilecek site ayari gecersiz.");
            }

            data.ConfiguredAt = string.IsNullOrWhiteSpace(data.ConfiguredAt) ? DateTime.Now.ToString("s") : data.ConfiguredAt;
            Save(data);
            _current = data;
        }

        /// <summary>
        /// Reads the top level first, then the nested config, settings and sftp objects; because
        /// AddExtra overwrites, a value found in a later object replaces an earlier one.
        /// </summary>
        public static void MergeExtraSettings(SiteConfigData data, JObject json)
        {
            if (data == null || json == null)
            {
                return;
            }

            AddSftpExtras(data, json);

            var config = json["config"] as JObject;
            if (config != null)
            {
                AddSftpExtras(data, config);
            }

            var settings = json["settings"] as JObject;
            if (settings != null)
            {
                AddSftpExtras(data, settings);
            }

            var sftp = json["sftp"] as JObject;
            if (sftp != null)
            {
                AddSftpExtras(data, sftp);
            }
        }

        public static void Reload()
        {
            _current = Load();
        }

        /// <summary>
        /// A missing file, content that fails to read or parse, and a JSON null all give an empty
        /// profile; exceptions are swallowed here.
        /// </summary>
        private static SiteConfigData Load()
        {
            try
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return new SiteConfigData();
                }

                string json = ProtectedStore.ReadJson(ConfigFilePath);
                return JsonConvert.DeserializeObject<SiteConfigData>(json) ?? new SiteConfigData();
            }
            catch
            {
                return new SiteConfigData();
            }
        }

        private static void Save(SiteConfigData data)
        {
            lock (LockObject)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                ProtectedStore.WriteJson(ConfigFilePath, json);
            }
        }

        /// <summary>
        /// The extracted text is parsed directly when it is wrapped in braces, otherwise
        /// base64-decoded first; either way DecodeJsonObject may unwrap one encrypted layer.
        /// </summary>
        private static JObject DecodeInput(string rawInput)
        {
            string extracted = ExtractKey(rawInput);
            if (LooksLikeJson(extracted))
            {
                return DecodeJsonObject(JObject.Parse(extracted));
            }

            return DecodeJsonObject(JObject.Parse(DecodeBase64Json(extracted)));
        }

        /// <summary>
        /// Tries in order: query parameters of an absolute URL, a JSON object, query-string-like
        /// text, and finally the whole input URL-decoded.
        /// </summary>
        private static string ExtractKey(string rawInput)
        {
            string candidate = rawInput.Trim();

            Uri uri;
            if (Uri.TryCreate(candidate, UriKind.Absolute, out uri))
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                string queryKey = FirstNonEmpty(
                    query["key"],
                    query["mobile_key"],
                    query["encrypted_mobile_key"],
                    query["vizyon_key"],
                    query["api_key"]);

                if (!string.IsNullOrWhiteSpace(queryKey))
                {
                    return HttpUtility.UrlDecode(queryKey).Trim();
                }
            }

            // JSON that carries encrypted_key is returned whole so DecodeJsonObject can also see
            // its secret_key; otherwise an inner key value replaces it and must itself be JSON or
            // base64 JSON.
            if (LooksLikeJson(candidate))
            {
                var jsonObj = JObject.Parse(candidate);
                var encryptedKey = ReadString(jsonObj, "encrypted_key", "encrypted_mobile_key");
                if (!string.IsNullOrWhiteSpace(encryptedKey))
                {
                    return candidate;
                }

                var key = ReadString(jsonObj, "key", "mobile_key", "vizyon_key");
                if (!string.IsNullOrWhiteSpace(key))
                {
                    return key.Trim();
                }
                return candidate;
            }

            // For example "?key=abc" yields "abc"; text with '=' but none of these names falls
            // through to the last step.
            if (candidate.Contains("="))
            {
                var parsed = HttpUtility.ParseQueryString(candidate.StartsWith("?") ? candidate.Substring(1) : candidate);
                string key = FirstNonEmpty(
                    parsed["key"],
                    parsed["encrypted_key"],
                    parsed["mobile_key"],
                    parsed["encrypted_mobile_key"],
                    parsed["vizyon_key"],
                    parsed["api_key"]);

                if (!string.IsNullOrWhiteSpace(key))
                {
                    return HttpUtility.UrlDecode(key).Trim();
                }
            }

            return HttpUtility.UrlDecode(candidate).Trim();
        }

        private static SiteConfigData BuildConfig(JObject json)
        {
            string site = ReadString(json, "site_url", "siteUrl", "website", "domain");
            string api = ReadString(json, "api_url", "apiUrl", "base_url", "baseUrl", "vizyon_base_url");

            var website = NormalizeWebsite(FirstNonEmpty(site, api));
            var apiBase = NormalizeApiBaseUrl(FirstNonEmpty(api, website));

            var data = new SiteConfigData
            {
                Website = website,
                ApiBaseUrl = apiBase,
                SiteUrl = website,
                ApiKey = ReadString(json, "api_key", "apiKey", "mobile_key", "vizyon_key"),
                UserId = ReadString(json, "user_id", "userId", "id"),
                UserEmail = ReadString(json, "user_email", "email"),
                UserName = ReadString(json, "user_full_name", "full_name", "fullName", "user_name", "name", "first_name", "firstName", "ad"),
                UserSurname = ReadString(json, "user_surname", "surname", "last_name", "lastName", "soyad", "soyisim")
            };
            AddSftpExtras(data, json);
            AddExtra(data, json, "desktop_route_id", "desktop_route_id", "route_id", "sign_route_id", "imza_route_id");
            // Because user_id is among the sources, ExtraSettings gets desktop_user_id whenever
            // the key carries a user id.
            AddExtra(data, json, "desktop_user_id", "desktop_user_id", "user_id", "userId");
            return data;
        }

        /// <summary>
        /// Each target takes the first non-blank source in its list; dotted names read the nested
        /// sftp object, and generic names such as host, port and password are tried last.
        /// </summary>
        private static void AddSftpExtras(SiteConfigData data, JObject json)
        {
            AddExtra(data, json, "sftp_host", "sftp_host", "sftp.host", "sftpHost", "ssh_host", "ftp_host", "host");
            AddExtra(data, json, "sftp_port", "sftp_port", "sftp.port", "sftpPort", "ssh_port", "ftp_port", "port");
            AddExtra(data, json, "sftp_user", "sftp_user", "sftp.user", "sftp.username", "sftpUser", "sftpUsername", "ssh_user", "ftp_user", "username");
            AddExtra(data, json, "sftp_password", "sftp_password", "sftp.password", "sftpPassword", "ssh_password", "ftp_password", "password");
            AddExtra(data, json, "sftp_key_path", "sftp_key_path", "sftp.key_path", "sftp.private_key", "sftpKeyPath", "ssh_key_path", "ftp_key_path");
            AddExtra(data, json, "sftp_key_passphrase", "sftp_key_passphrase", "sftp.key_passphrase", "sftpKeyPassphrase", "ssh_key_passphrase");
            AddExtra(data, json, "sftp_imza_path", "sftp_imza_path", "sftp.imza_path", "sftpImzaPath", "imza_path", "remote_imza_path", "signature_path");
            AddExtra(data, json, "sftp_m_imza_path", "sftp_m_imza_path", "sftp.m_imza_path", "sftpMImzaPath", "m_imza_path", "remote_m_imza_path", "mobile_signature_path");
        }

        /// <summary>
        /// A blank source leaves any existing entry in place, so values from earlier merges
        /// survive.
        /// </summary>
        private static void AddExtra(SiteConfigData data, JObject json, string targetKey, params string[] sourceKeys)
        {
            string value = ReadString(json, sourceKeys);
            if (!string.IsNullOrWhiteSpace(value))
            {
                data.ExtraSettings[targetKey] = value.Trim();
            }
        }

        /// <summary>
        /// Fixed names map onto profile properties; any other key is looked up in ExtraSettings.
        /// </summary>
        private static string GetRuntimeSetting(SiteConfigData data, string key)
        {
            if (data == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            switch (key)
            {
                case "website":
                    return data.Website;
                case "api_base_url":
                case "base_url":
                case "vizyon_base_url":
                    return data.ApiBaseUrl;
                case "desktop_api_key":
                    return CompanyKeyFor(data);
                case "api_key":
                case "mobile_key":
                case "vizyon_key":
                    return data.ApiKey;
                case "desktop_user_id":
                    // An explicit desktop_user_id extra beats the profile's UserId.
                    return data.ExtraSettings != null && data.ExtraSettings.ContainsKey("desktop_user_id")
                        ? data.ExtraSettings["desktop_user_id"]
                        : data.UserId;
                case "user_id":
                    return data.UserId;
                case "desktop_route_id":
                case "route_id":
                    return data.ExtraSettings != null && data.ExtraSettings.ContainsKey("desktop_route_id")
                        ? data.ExtraSettings["desktop_route_id"]
                        : null;
            }

            if (data.ExtraSettings != null && data.ExtraSettings.TryGetValue(key, out var value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Names are tried in order and the first non-blank trimmed text wins. Plain names match
        /// top-level properties ignoring case; dotted names go through SelectToken. Non-string
        /// tokens are converted with ToString, so the number 42 becomes "42".
        /// </summary>
        private static string ReadString(JObject json, params string[] names)
        {
            if (json == null || names == null)
            {
                return null;
            }

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                JToken token = null;
                if (name.Contains("."))
                {
                    token = json.SelectToken(name);
                }
                else
                {
                    var property = json.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    token = property?.Value;
                }

                if (token == null || token.Type == JTokenType.Null)
                {
                    continue;
                }

                var text = token.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores padding: a length of 10 has remainder
        /// 2 and gets "==". A remainder of 1 gets no padding, and Convert.FromBase64String then
        /// throws FormatException.
        /// </summary>
        private static string DecodeBase64Json(string keyText)
        {
            string normalized = keyText.Trim().Replace(" ", "").Replace("\r", "").Replace("\n", "");
            normalized = normalized.Replace('-', '+').Replace('_', '/');

            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }

            byte[] raw = Convert.FromBase64String(normalized);
            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Only one encrypted layer is opened: without secret_key the payload is read as base64
        /// JSON, with it the payload is decrypted; the result must parse as a JSON object.
        /// </summary>
        private static JObject DecodeJsonObject(JObject json)
        {
            var encryptedKey = ReadString(json, "encrypted_key", "encrypted_mobile_key");
            var secretKey = ReadString(json, "secret_key", "secretKey");

            if (!string.IsNullOrWhiteSpace(encryptedKey))
            {
                var decoded = string.IsNullOrWhiteSpace(secretKey)
                    ? DecodeBase64Json(encryptedKey)
                    : DecryptLaravelPayload(encryptedKey, secretKey);

                return JObject.Parse(decoded);
            }

            return json;
        }

        /// <summary>
        /// Cleans the payload the same way as DecodeBase64Json, then treats the first 16 bytes as
        /// the IV and the rest as AES-CBC ciphertext with PKCS7 padding.
        /// </summary>
        private static string DecryptLaravelPayload(string encryptedKey, string secretKey)
        {
            string payloadBase64 = encryptedKey.Trim().Replace(" ", "").Replace("\r", "").Replace("\n", "");
            payloadBase64 = payloadBase64.Replace('-', '+').Replace('_', '/');

            switch (payloadBase64.Length % 4)
            {
                case 2:
                    payloadBase64 += "==";
                    break;
                case 3:
                    payloadBase64 += "=";
                    break;
            }

            byte[] payloadBytes = Convert.FromBase64String(payloadBase64);
            // A payload of 16 bytes or fewer has no ciphertext after the IV.
            if (payloadBytes.Length <= 16)
            {
                throw new FormatException("Sifreli key payload gecersiz.");
            }

            byte[] iv = payloadBytes.Take(16).ToArray();
            byte[] encryptedData = payloadBytes.Skip(16).ToArray();

            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                // SHA-256 of the UTF-8 secret is already 32 bytes, which gives an AES-256 key.
                byte[] keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(secretKey)).Take(32).ToArray();
                aes.Key = keyBytes;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var decryptor = aes.CreateDecryptor())
                {
                    // A wrong secret normally fails here with a padding error rather than
                    // returning garbage.
                    byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                    return Encoding.UTF8.GetString(decryptedBytes);
                }
            }
        }

        /// <summary>
        /// Only the outer braces are checked; malformed JSON still fails later in JObject.Parse.
        /// </summary>
        private static bool LooksLikeJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var trimmed = text.TrimStart();
            return trimmed.StartsWith("{") && trimmed.TrimEnd().EndsWith("}");
        }

        private static string NormalizeWebsite(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string website = value.Trim();
            if (!website.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !website.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                website = "https://" + website;
            }

            website = website.TrimEnd('/');
            if (website.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                website = website.Substring(0, website.Length - 4);
            }

            return website + "/";
        }

        private static string NormalizeApiBaseUrl(string value)
        {
            string website = NormalizeWebsite(value);
            if (string.IsNullOrWhiteSpace(website))
            {
                return string.Empty;
            }

            var root = website.TrimEnd('/');
            if (!root.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                root += "/api";
            }
            return root;
        }

        /// <summary>
        /// Returns null when every value is null or blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }
    }
}
