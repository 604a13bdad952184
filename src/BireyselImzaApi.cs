/*
 * Connects a desktop signing client to a signing server in one of two modes, chosen by
 * RuntimeSiteConfig.IsDetay: a configurable key-based site API, and a fixed-host individual API
 * reached through DetayBase. Login methods check credentials and build a LoginResult. Queue reads
 * fetch the pending reports, parse them into BelgeItem lists and cache them per session binding.
 * Completion, error, upload and device calls send results back to the server. Both modes share
 * queueGate, which serializes queue reads and cache edits, and ClearCachedQueues increments
 * queueEpoch so that responses still in flight from an earlier session are rejected. Session
 * checks are repeated around each await because the active session can change while a request is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DesktopPdfSigner.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DesktopPdfSigner
{
    /// <summary>
    /// Queue caches belong to the instance, so cached results are shared only among calls made on
    /// the same BireyselImzaApi object.
    /// </summary>
    public class BireyselImzaApi : IDisposable
    {
        /// <summary>
        /// Carries every HTTP call in both modes, and Dispose disposes it even when the caller
        /// passed it in.
        /// </summary>
        private readonly ApiTransport transport;
        /// <summary>
        /// Called once per successful key login with the server-merged config, after verification
        /// has passed; defaults to RuntimeSiteConfig.SaveConfig.
        /// </summary>
        private readonly Action<RuntimeSiteConfig.SiteConfigData> persistSiteConfig;
        /// <summary>
        /// A single-permit async gate rather than a lock, so it can be held across awaits;
        /// ReadQueueAsync, ReadDetayQueue and the cache edit in ImzalandiAsync all take it.
        /// </summary>
        private readonly SemaphoreSlim queueGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Key-mode cache mapping "binding|epoch|status" to an expiry time and a result. Entries
        /// live 30 seconds, and the whole dictionary is emptied when the owning binding changes or
        /// a read fails with ApiFailure.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTimeOffset, BelgelerResult>> queueCache =
            new Dictionary<string, Tuple<DateTimeOffset, BelgelerResult>>();
        /// <summary>
        /// The "binding|epoch" string whose results the cache currently holds; a different value on
        /// the next read empties the cache.
        /// </summary>
        private string queueOwnerBinding;
        /// <summary>
        /// Incremented only by ClearCachedQueues and read with Volatile.Read. Each key-mode read
        /// captures it at the start and compares it again through EnsureQueueEpoch.
        /// </summary>
        private int queueEpoch;
        /// <summary>
        /// Every individual-mode URL is resolved against this base, and IsDetayHost accepts only
        /// this exact https host on port 443.
        /// </summary>
        public const string DetayBase = "https://signing-portal.example";
        /// <summary>
        /// Guards detayBinding, detayNextPoll and detayCached, which are read and written both
        /// inside and outside queueGate.
        /// </summary>
        private readonly object detaySync = new object();
        /// <summary>
        /// Scope plus a hash of the token, so the raw token is never kept as a cache key.
        /// </summary>
        private string detayBinding;
        /// <summary>
        /// Earliest UTC time at which ReadDetayQueue may poll the network again; default means a
        /// poll is allowed at once.
        /// </summary>
        private DateTimeOffset detayNextPoll;
        /// <summary>
        /// Last individual-mode result, failures included, returned during the 30-second throttle
        /// window.
        /// </summary>
        private BelgelerResult detayCached;
        /// <summary>
        /// ServicePointManager is process-wide, so building any instance forces TLS 1.2 for every
        /// later HttpWebRequest-based connection in the process, not only this class's.
        /// </summary>
        public BireyselImzaApi(ApiTransport transport = null,
            Action<RuntimeSiteConfig.SiteConfigData> persistSiteConfig = null)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            this.transport = transport ?? new ApiTransport();
            this.persistSiteConfig = persistSiteConfig ?? RuntimeSiteConfig.SaveConfig;
        }
        /// <summary>
        /// Passes the app.config value, or the literal fallback when app.config has none, as the
        /// default to RuntimeSiteConfig.GetSetting, which gets the first say.
        /// </summary>
        private static string Setting(string key, string fallback)
        {
            return RuntimeSiteConfig.GetSetting(key, ConfigurationManager.AppSettings[key] ?? fallback);
        }
        private static string CurrentApiKey()
        {
            return RuntimeSiteConfig.DesktopApiKey;
        }
        /// <summary>
        /// Throws rather than returning 0, so no request or ownership check ever runs with a
        /// missing user id.
        /// </summary>
        private static int CurrentUserId()
        {
            SessionManager.SessionData session = SessionManager.CurrentSession;
            int userId = session == null ? 0 : session.UserId;
            if (userId <= 0)
                throw new ApiFailure("Doğrulanmış kullanıcı oturumu bulunamadı. Profilinize yeniden giriş yapın.");
            return userId;
        }
        /// <summary>
        /// Fingerprints everything that identifies the key session: website, configured user and
        /// auth mode, session base URL, user id, email, auth mode, token and API key. The values
        /// are serialized as one JSON array and hashed, so a change in any element gives a
        /// different binding. Returns null when there is no session or token, which
        /// EnsureKeyQueueSession then rejects.
        /// </summary>
        internal static string QueueSessionBinding()
        {
            SessionManager.SessionData session = SessionManager.CurrentSession;
            if (session == null || string.IsNullOrWhiteSpace(session.Token)) return null;
            return SigningPaths.Hash(JsonConvert.SerializeObject(new[] {
                RuntimeSiteConfig.Website, RuntimeSiteConfig.Current == null ? null : RuntimeSiteConfig.Current.UserId,
                RuntimeSiteConfig.Current == null ? null : RuntimeSiteConfig.Current.AuthMode,
                session.BaseUrl, session.UserId.ToString(), session.Email, session.AuthMode, session.Token,
                CurrentApiKey()
            }));
        }
        private static void EnsureKeyQueueSession(string binding, string token)
        {
            SessionManager.SessionData current = SessionManager.CurrentSession;
            Uri configured;
            Uri session;
            int configuredUser;
            if (string.IsNullOrWhiteSpace(binding) || binding != QueueSessionBinding() ||
                RuntimeSiteConfig.IsDetay || current == null || current.UserId <= 0 ||
                current.Token != token || !int.TryParse(RuntimeSiteConfig.Current == null
                    ? null : RuntimeSiteConfig.Current.UserId, out configuredUser) ||
                configuredUser != current.UserId || !Uri.TryCreate(RuntimeSiteConfig.Website,
                    UriKind.Absolute, out configured) || !Uri.TryCreate(current.BaseUrl,
                    UriKind.Absolute, out session) || !string.Equals(configured.GetLeftPart(UriPartial.Authority),
                    session.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                throw new ApiFailure("Kullanıcı veya firma oturumu değişti ya da profil ile eşleşmiyor. Rapor isteği engellendi; profilinize yeniden giriş yapın.", 401);
        }

        /// <summary>
        /// Never throws: a key that RuntimeSiteConfig.ParseKey cannot read, or any other exception,
        /// becomes a LoginResult carrying only a message.
        /// </summary>
        public async Task<LoginResult> LoginWithKeyAsync(string rawKey)
        {
            try
            {
                return await LoginWithSiteConfigAsync(RuntimeSiteConfig.ParseKey(rawKey));
            }
            catch
            {
                return new LoginResult
                {
                    Message = "Profil anahtarı okunamadı. Sunucudan aldığınız profil bilgisini kontrol edin."
                };
            }
        }

        /// <summary>
        /// Checks the user id and profile key, then POSTs them to ApiBaseUrl plus
        /// /vizyon/verify-key. It requires success true, a returned user id equal to the configured
        /// one and a non-empty token. Only then does it persist the merged config and build the
        /// result. Every failure returns a LoginResult with a message instead of throwing.
        /// </summary>
        public async Task<LoginResult> LoginWithSiteConfigAsync(
            RuntimeSiteConfig.SiteConfigData config)
        {
            try
            {
                int userId;
                // A missing, non-numeric or non-positive user id stops the login before any
                // network call.
                if (config == null || !int.TryParse(config.UserId, out userId) || userId <= 0)
                    throw new ApiFailure("Profil kullanıcı bilgisi eksik.");
                ApiTransport.ValidateSecret(config.ApiKey, "Profil anahtarı");
                string verifyUrl = (config.ApiBaseUrl ?? "").TrimEnd('/') + "/vizyon/verify-key";
                // The body is passed as a factory, and the company key header argument may be null
                // when the profile has no company key yet.
                using (HttpResponseMessage response = await transport.SendAsync(config.Website, verifyUrl,
                    config.CompanyApiKey, null, HttpMethod.Post,
                    () => new StringContent(JsonConvert.SerializeObject(new
                    {
                        desktop_api_key = config.ApiKey,
                        user_id = config.UserId,
                        callback_url = (config.SiteUrl ?? config.Website).TrimEnd('/')
                    }), Encoding.UTF8, "application/json"), CancellationToken.None,
                    false, !string.IsNullOrWhiteSpace(config.CompanyApiKey)))
                {
                    // JObject.Parse throws on a non-object or invalid body, which the final catch
                    // turns into the "response unreadable" message.
                    var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                    JToken user = result["user"];
                    string token = result["token"] == null ? null : result["token"].ToString();
                    // A missing user.id gives null, which GetValueOrDefault turns into 0; that can
                    // never equal the already-validated positive userId, so the check below
                    // rejects it.
                    int? returnedUserId = user == null || user["id"] == null
                        ? (int?)null : user["id"].Value<int>();
                    int verifiedId = returnedUserId.GetValueOrDefault();
                    // success must be present and true; a value that cannot convert to bool throws
                    // and ends in the general catch.
                    JToken verified = result["success"];
                    if (verified == null || !verified.Value<bool>() ||
                        verifiedId != userId || string.IsNullOrWhiteSpace(token))
                        throw new ApiFailure("Profil doğrulanamadı veya kullanıcı tokenı alınamadı. Sunucu profil yetkisini kontrol edin.");
                    ApiTransport.ValidateSecret(token, "Kullanıcı oturumu");
                    // CompanyApiKeyUpdated below compares the merged config against the input, so
                    // it is true only when the server's response changed the company key.
                    var verifiedConfig = RuntimeSiteConfig.WithVerifiedLoginSettings(config, result);
                    // Runs the persistence callback on the thread pool; if it throws, the general
                    // catch returns a failure, so a login is never reported as successful without
                    // its config being saved.
                    await Task.Run(() => persistSiteConfig(verifiedConfig));
                    // Name and surname each take the first non-blank value of two server fields
                    // and then the profile value, trimmed. Email falls back to the profile only
                    // when the field is absent, and TC and serial stay null when absent.
                    return new LoginResult
                    {
                        Success = true, Token = token, UserId = verifiedId,
                        CompanyApiKeyUpdated =
                            verifiedConfig.CompanyApiKey != config.CompanyApiKey,
                        UserName = FirstNonEmpty(user == null || user["full_name"] == null
                                ? null : user["full_name"].ToString(),
                            user == null || user["name"] == null ? null : user["name"].ToString(), config.UserName),
                        UserSurname = FirstNonEmpty(user == null || user["surname"] == null
                                ? null : user["surname"].ToString(),
                            user == null || user["last_name"] == null
                                ? null : user["last_name"].ToString(), config.UserSurname),
                        Email = user == null || user["email"] == null ? config.UserEmail : user["email"].ToString(),
                        TC = user == null || user["tc"] == null ? null : user["tc"].ToString(),
                        EImzaSerino = user == null || user["e_imza_serino"] == null
                            ? null : user["e_imza_serino"].ToString(),
                        ApiKey = config.ApiKey,
                        BaseUrl = config.Website,
                        ApiBaseUrl = config.ApiBaseUrl
                    };
                }
            }
            catch (ApiFailure ex)
            {
                // For HTTP 401 or 403 with no company key configured, the message explains that
                // the key endpoint must accept the profile key on its own; other failures pass
                // their own message through.
                return new LoginResult
                {
                    Message = (ex.Status == 401 || ex.Status == 403)
                        && string.IsNullOrWhiteSpace(config == null ? null : config.CompanyApiKey)
                        ? "Profil keyi reddedildi (HTTP " + ex.Status +
                          "). Key giriş adresi, firma API anahtarı önceden girilmeden profil keyini doğrulayabilmeli. Sunucunun giriş yetkisini kontrol edin."
                        : ex.Message
                };
            }
            catch
            {
                // The saved profile stays untouched in this path because persistence runs only
                // after every verification check has passed.
                return new LoginResult
                {
                    Message = "Profil yanıtı okunamadı. Sunucu bağlantısını kontrol edin; kayıtlı profil korunur."
                };
            }
        }

        /// <summary>
        /// In individual mode this reports the success of a queue read, which may be a throttled or
        /// cached result rather than a fresh call. In key mode it GETs bireysel-verify-test and
        /// returns true only for a boolean success of true; any exception gives false.
        /// </summary>
        public async Task<bool> VerifyTokenAsync(string token)
        {
            if (RuntimeSiteConfig.IsDetay)
                return (await ReadDetayQueue(token, CancellationToken.None)).Success;
            try
            {
                using (HttpResponseMessage response = await SendAsync("bireysel-verify-test", token, HttpMethod.Get, null, CancellationToken.None))
                {
                    var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                    JToken success = result["success"];
                    return success != null && success.Value<bool>();
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Status 0 asks for reports that are still pending signature.
        /// </summary>
        public Task<BelgelerResult> GetBelgelerAsync(string token, CancellationToken cancellation = default(CancellationToken))
        {
            if (!RuntimeSiteConfig.IsDetay)
                return ReadQueueAsync(token, 0, cancellation);
            return ReadDetayQueue(token, cancellation);
        }

        /// <summary>
        /// Status 3 selects records whose signing failed; individual mode has no such list and
        /// returns an empty success.
        /// </summary>
        public Task<BelgelerResult> GetImzaHataliBelgelerAsync(string token, CancellationToken cancellation = default(CancellationToken))
        {
            if (!RuntimeSiteConfig.IsDetay)
                return ReadQueueAsync(token, 3, cancellation);
            return Task.FromResult(new BelgelerResult { Success = true });
        }

        /// <summary>
        /// The binding and epoch are captured before waiting on the gate, so a session switch or
        /// ClearCachedQueues during the wait is caught. The same checks run again after building
        /// the URL, after reading the body and after parsing, so a stale response is neither cached
        /// nor returned. A cache hit younger than 30 seconds returns the stored object itself.
        /// </summary>
        private async Task<BelgelerResult> ReadQueueAsync(string token, int status, CancellationToken cancellation)
        {
            string binding = QueueSessionBinding();
            int epoch = Volatile.Read(ref queueEpoch);
            // WaitAsync sits outside the try, so a cancelled wait throws without reaching the
            // finally and never releases a permit it did not take.
            await queueGate.WaitAsync(cancellation);
            try
            {
                EnsureKeyQueueSession(binding, token);
                EnsureQueueEpoch(epoch);
                // Because the epoch is part of the key, every ClearCachedQueues starts a new cache
                // generation even when the session is unchanged.
                string queueBinding = binding + "|" + epoch;
                if (queueOwnerBinding != queueBinding)
                {
                    queueCache.Clear();
                    queueOwnerBinding = queueBinding;
                }
                // The user id is read only after the session checks, so it belongs to the same
                // session the binding described.
                int userId = CurrentUserId();
                ApiTransport.ValidateSecret(token, "Kullanıcı oturumu");
                string key = CurrentApiKey();
                ApiTransport.ValidateSecret(key, "Firma API anahtarı");
                string website = RuntimeSiteConfig.Website;
                // Captured before the request and stamped on every returned item, so a later
                // SigningPaths.Owns can refuse a report after a user or company switch.
                string ownerScope = SigningPaths.Scope;
                string cacheKey = queueBinding + "|" + status;
                Tuple<DateTimeOffset, BelgelerResult> cached;
                // A hit returns the same BelgelerResult instance each time, which ImzalandiAsync
                // later edits in place.
                if (queueCache.TryGetValue(cacheKey, out cached) &&
                    DateTimeOffset.UtcNow < cached.Item1) return cached.Item2;
                string route = Setting("queue_endpoint", "api/imzalanacak-veriler");
                var builder = new UriBuilder(ApiTransport.Resolve(website, route));
                // Any query already present in the configured route is kept; the keys set below
                // overwrite same-named ones, and ToString URL-encodes the result.
                var query = System.Web.HttpUtility.ParseQueryString(builder.Query);
                query["user_id"] = userId.ToString(); query["status"] = "1"; query["unsigned"] = "1";
                query["imzalanmamis"] = "1"; query["include_report_fields"] = "1"; query["desktop"] = "1"; query["limit"] = "10000";
                // Both record-status parameters carry the requested status, while status=1,
                // unsigned and the other flags are fixed for every queue request.
                query["imza_record_status"] = status.ToString();
                query["signature_queue_status"] = status.ToString();
                builder.Query = query.ToString();
                EnsureKeyQueueSession(binding, token);
                EnsureQueueEpoch(epoch);
                using (HttpResponseMessage response = await transport.SendAsync(website,
                    builder.Uri.ToString(), key, token, HttpMethod.Get, null, cancellation))
                {
                    // Accepts only exactly "application/json" or a media type ending in "+json";
                    // an HTML login page or a missing content type fails with a configuration
                    // hint.
                    string mediaType = response.Content.Headers.ContentType == null
                        ? null : response.Content.Headers.ContentType.MediaType;
                    if (mediaType != "application/json" && (mediaType == null ||
                        !mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase)))
                        throw new ApiFailure("Kuyruk JSON yerine farklı içerik döndürdü. API adresini kontrol edin.");
                    string json = await response.Content.ReadAsStringAsync();
                    EnsureKeyQueueSession(binding, token);
                    EnsureQueueEpoch(epoch);
                    // Parsing runs on the thread pool; the token can only stop it from starting,
                    // not interrupt it.
                    BelgelerResult result = await Task.Run(() => ParseQueue(json, userId, status), cancellation);
                    EnsureKeyQueueSession(binding, token);
                    EnsureQueueEpoch(epoch);
                    foreach (BelgeItem item in result.Belgeler) item.OwnerScope = ownerScope;
                    // The result is cached for 30 seconds under the binding, epoch and status key.
                    queueCache[cacheKey] = Tuple.Create(DateTimeOffset.UtcNow.AddSeconds(30), result);
                    return result;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (ApiFailure ex) { queueCache.Clear(); return new BelgelerResult { Message = ex.Message, Status = ex.Status }; }
            catch { return new BelgelerResult { Message = "Kuyruk yanıtı okunamadı. Ham yanıt güvenlik nedeniyle gösterilmiyor." }; }
            finally { queueGate.Release(); }
        }

        /// <summary>
        /// Throws a 401 ApiFailure when ClearCachedQueues has run since the caller captured its
        /// epoch.
        /// </summary>
        private void EnsureQueueEpoch(int epoch)
        {
            if (epoch != Volatile.Read(ref queueEpoch))
                throw new ApiFailure("Kullanıcı kuyruğu temizlendi. Önceki isteğin yanıtı engellendi; raporları yeniden alın.", 401);
        }

        /// <summary>
        /// Accepts a bare 0 as an empty queue, an array, an object holding the list under belgeler,
        /// reports, items or data (one nesting level allowed), or a single object that looks like a
        /// report. One item of the wrong shape or owner rejects the whole list. Any error other
        /// than ApiFailure is rethrown as a generic format error, so the raw body never reaches a
        /// message.
        /// </summary>
        public static BelgelerResult ParseQueue(string json, int userId, int status)
        {
            try
            {
                JToken root = JToken.Parse(json);
                // Example: a body of exactly 0 returns a successful result without setting any
                // items.
                if (root.Type == JTokenType.Integer && root.Value<long>() == 0)
                    return new BelgelerResult { Success = true };
                // An object with success false counts as a format failure rather than an empty
                // list.
                if (root is JObject && root["success"] != null && !root["success"].Value<bool>())
                    throw new InvalidOperationException();
                JToken list = ExtractBelgeListToken(root);
                if (list == null && root is JObject && LooksLikeBelge(root))
                    list = new JArray(root);
                if (list == null || list.Type != JTokenType.Array)
                    throw new InvalidOperationException();
                List<BelgeItem> items = new List<BelgeItem>();
                foreach (JToken item in list)
                {
                    if (item.Type != JTokenType.Object)
                        throw new InvalidOperationException();
                    int owner = ReadInt(item, "user_id");
                    // Every item needs a positive user_id equal to the session user, and the
                    // nested user.id and imzaci_user_id must agree with it whenever they are
                    // present and non-blank. Example: user_id 7 with imzaci_user_id "8" throws,
                    // but user_id 7 with no other owner field passes.
                    if (owner <= 0 || owner != userId || new[] { "user.id", "imzaci_user_id" }.Any(field =>
                        FirstToken(item, field) != null && ReadInt(item, field) != owner))
                        throw new ApiFailure("Sunucu kullanıcı tokenına ait olmayan, kullanıcı bilgisi eksik veya çelişkili bir rapor döndürdü. Liste engellendi; bireysel API filtresi kontrol edilmeli.");
                    BelgeItem parsedItem = ParseBelgeItem(item);
                    // A second check on the parsed item, whose UserId uses its own fallback chain,
                    // so owner checks and the stored owner cannot disagree.
                    if (userId <= 0 || parsedItem.UserId != userId)
                        throw new ApiFailure("Sunucu kullanıcı tokenına ait olmayan veya user_id bilgisi eksik bir rapor döndürdü. İşlem engellendi; bireysel API filtresi kontrol edilmeli.");
                    // Id, FormId and Path are required; a missing one falls through to the generic
                    // format error.
                    if (parsedItem.Id <= 0 || parsedItem.FormId <= 0 || string.IsNullOrWhiteSpace(parsedItem.Path))
                        throw new InvalidOperationException();
                    // Example: asking for status 3 skips items with record status null or 0;
                    // asking for status 0 keeps items with no record status or 0 and skips 3.
                    if (status == 3 && parsedItem.ImzaRecordStatus != 3) continue;
                    if (status == 0 && parsedItem.ImzaRecordStatus.HasValue &&
                        parsedItem.ImzaRecordStatus.Value != 0) continue;
                    items.Add(parsedItem);
                }
                return new BelgelerResult { Success = true, Belgeler = items, Count = items.Count };
            }
            catch (ApiFailure) { throw; }
            catch { throw new ApiFailure("Kuyruk JSON biçimi geçersiz. Ham yanıt güvenlik nedeniyle gösterilmiyor."); }
        }

        /// <summary>
        /// In key mode the completion route must contain both placeholders; form 42 with type 1 on
        /// the default route gives api/imzalandi/42/1. After the server acknowledges, matching
        /// reports are removed from every cached key-mode list under the gate, so a cache hit
        /// within the 30-second window no longer shows them. A failed acknowledgement throws before
        /// the cache is touched.
        /// </summary>
        public async Task<bool> ImzalandiAsync(string token, int formId, int type, CancellationToken cancellation = default(CancellationToken))
        {
            if (RuntimeSiteConfig.IsDetay)
                return await NotifyDetayAsync(token, formId, type, cancellation);
            string route = Setting("completion_endpoint", "api/imzalandi/{form_id}/{type}");
            if (!route.Contains("{form_id}") || !route.Contains("{type}"))
                throw new ApiFailure("İmzalandı adresinde form_id ve type alanları eksik.");
            route = route.Replace("{form_id}", formId.ToString()).Replace("{type}", type.ToString());
            using (HttpResponseMessage response = await SendAsync(route, token, HttpMethod.Post, () => new ByteArrayContent(new byte[0]), cancellation))
            {
                await EnsureAcknowledgedAsync(response);
                // The gate is taken only after the response arrives, so it is never held during
                // this network call.
                await queueGate.WaitAsync(cancellation);
                try
                {
                    foreach (var cached in queueCache.Values)
                    {
                        // Removes by FormId and Type together, since one form can be queued under
                        // several signature types.
                        cached.Item2.Belgeler.RemoveAll(report => report.FormId == formId && report.Type == type);
                        cached.Item2.Count = cached.Item2.Belgeler.Count;
                    }
                }
                finally { queueGate.Release(); }
                return true;
            }
        }

        /// <summary>
        /// The code is URL-escaped into the path; individual mode refuses this call because its
        /// error URLs come only from the queue.
        /// </summary>
        public async Task<bool> ImzaHataliAsync(string token, int formId, int type, string code)
        {
            if (RuntimeSiteConfig.IsDetay)
                throw new ApiFailure("Durum/hata işlemi yalnız kuyrukta dönen güncel URL ile yapılabilir.");
            string route = "imza-hatasi/" + formId + "/" + Uri.EscapeDataString(code);
            using (HttpResponseMessage response = await SendAsync(route, token, HttpMethod.Get, null, CancellationToken.None))
            {
                await EnsureAcknowledgedAsync(response);
                return true;
            }
        }

        /// <summary>
        /// Refuses reports that SigningPaths.Owns rejects and files that do not exist, then POSTs a
        /// multipart form with the PDF and its identifiers. The response must pass
        /// EnsureAcknowledgedAsync.
        /// </summary>
        public async Task<SignedPdfUploadResult> UploadSignedPdfAsync(string token, string filePath,
            BelgeItem report, CancellationToken cancellation)
        {
            if (RuntimeSiteConfig.IsDetay)
                return await UploadDetayAsync(token, filePath, report, cancellation);
            if (!SigningPaths.Owns(report))
                throw new ApiFailure("Rapor aktif kullanıcıya veya firmaya ait değil.");
            if (!File.Exists(filePath))
                throw new ApiFailure("İmzalı PDF dosyası bulunamadı.");
            string route = Setting("signed_pdf_upload_endpoint", "api/imzali-pdf-yukle");
            using (HttpResponseMessage response = await SendAsync(route, token, HttpMethod.Post, () =>
            {
                // If building the form fails, the form is disposed, which also disposes any
                // content already added, including the opened file stream, before the error is
                // rethrown.
                var form = new MultipartFormDataContent();
                try
                {
                    var content = new StreamContent(File.OpenRead(filePath));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    form.Add(content, "signed_pdf", report.FormId + ".pdf");
                    // The same form id goes out under three field names, and the queue id under
                    // four below.
                    foreach (string alias in new[] { "form_id", "pdf_id", "legacy_form_id" })
                        form.Add(new StringContent(report.FormId.ToString()), alias);
                    foreach (string alias in new[] { "id", "job_id", "queue_id", "imza_id" })
                        form.Add(new StringContent(report.Id.ToString()), alias);
                    form.Add(new StringContent(report.UserId.ToString()), "user_id");
                    form.Add(new StringContent(report.Type.ToString()), "type");
                    form.Add(new StringContent(report.FormId + ".pdf"), "file_name");
                    // Type 0 targets public/rapor and other types temp. Example: form 42, type 0
                    // gives storage path public/rapor/42.pdf and relative_path rapor/42.pdf; type
                    // 1 gives temp/42.pdf for both.
                    string directory = report.Type == 0 ? "public/rapor" : "temp";
                    foreach (string alias in new[] { "directory", "target_directory" })
                        form.Add(new StringContent(directory), alias);
                    foreach (string alias in new[] { "storage_path", "target_path", "path" })
                        form.Add(new StringContent(directory + "/" + report.FormId + ".pdf"), alias);
                    form.Add(new StringContent((report.Type == 0 ? "rapor" : "temp") + "/" + report.FormId + ".pdf"), "relative_path");
                    // The report's normalized download URL is sent back under both names.
                    foreach (string alias in new[] { "source_path", "download_url" })
                        form.Add(new StringContent(report.Path), alias);
                    return form;
                }
                catch { form.Dispose(); throw; }
            }, cancellation))
            {
                await EnsureAcknowledgedAsync(response);
                return new SignedPdfUploadResult
                {
                    Success = true,
                    Message = "İmzalı PDF yüklendi."
                };
            }
        }

        /// <summary>
        /// An empty or whitespace body counts as an acknowledgement. JSON false, an object with
        /// success false, or an object whose status is "error" (case-insensitive) is rejected. So
        /// is a body that does not parse or a success value that cannot convert to bool, because
        /// the catch turns every failure into one ApiFailure.
        /// </summary>
        private static async Task EnsureAcknowledgedAsync(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body)) return;
            try
            {
                JToken result = JToken.Parse(body);
                if (result.Type == JTokenType.Boolean && !result.Value<bool>())
                    throw new InvalidOperationException();
                if (result.Type == JTokenType.Object &&
                    ((result["success"] != null && !result["success"].Value<bool>()) ||
                     "error".Equals(result["status"] == null ? null : result["status"].ToString(),
                         StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException();
            }
            catch
            {
                throw new ApiFailure("Sunucu işlemi onaylamadı veya geçersiz bir yanıt döndürdü. İmzalı dosya korundu.");
            }
        }

        /// <summary>
        /// In individual mode the four fields go to DetayDeviceAsync as imza_check2, and the
        /// returned JSON is only checked for being JSON. In key mode they are POSTed to a
        /// configurable route and must be acknowledged.
        /// </summary>
        public async Task<bool> RegisterSerialAsync(string token, string serino,
            string verilen, string veren, string gDate, CancellationToken cancellation = default(CancellationToken))
        {
            if (RuntimeSiteConfig.IsDetay)
            {
                await DetayDeviceAsync(token, "imza_check2", JObject.FromObject(new
                {
                    serino, verilen, veren, gDate
                }), cancellation);
                return true;
            }
            string route = Setting("device_registration_endpoint", "api/imza_check2");
            using (HttpResponseMessage response = await SendAsync(route, token, HttpMethod.Post, () =>
                new StringContent(JsonConvert.SerializeObject(new
                {
                    serino = serino, verilen = verilen, veren = veren, gDate = gDate
                }), Encoding.UTF8, "application/json"), cancellation))
            {
                await EnsureAcknowledgedAsync(response);
                return true;
            }
        }

        /// <summary>
        /// Individual mode only clears local caches. Key mode POSTs an empty JSON object and
        /// returns true without reading the response; transport errors propagate to the caller.
        /// </summary>
        public async Task<bool> LogoutAsync(string token)
        {
            if (RuntimeSiteConfig.IsDetay)
            {
                ClearCachedQueues();
                return true;
            }
            using (HttpResponseMessage response = await SendAsync("bireysel-logout-test", token, HttpMethod.Post, () => new StringContent("{}", Encoding.UTF8, "application/json"), CancellationToken.None))
            {
                return true;
            }
        }

        /// <summary>
        /// Key-mode helper that reads the current Website and API key at every call, so routes
        /// resolve against whatever profile is active right now.
        /// </summary>
        private Task<HttpResponseMessage> SendAsync(string route, string token, HttpMethod method, Func<HttpContent> content, CancellationToken cancellation)
        {
            return transport.SendAsync(RuntimeSiteConfig.Website, route, CurrentApiKey(), token, method, content, cancellation);
        }

        public void Dispose() { transport.Dispose(); }

        /// <summary>
        /// Snapshot of the individual session taken at request start, which EnsureCurrent compares
        /// against the live session.
        /// </summary>
        private sealed class DetayContext
        {
            public string Token, Scope, Email;
            public int UserId;
        }

        /// <summary>
        /// Example: {"data":{"items":[...]}} returns the inner array, while a list nested any
        /// deeper is not found and gives null.
        /// </summary>
        private static JToken ExtractBelgeListToken(JToken root)
        {
            if (root == null)
                return null;
            if (root.Type == JTokenType.Array)
                return root;
            JObject obj = root as JObject;
            if (obj == null)
                return null;
            JToken container = FirstToken(obj, "belgeler", "reports", "items", "data");
            if (container != null && container.Type == JTokenType.Array)
                return container;
            if (container != null && container.Type == JTokenType.Object)
            {
                JToken nested = FirstToken(container, "belgeler", "reports", "items", "data");
                if (nested != null && nested.Type == JTokenType.Array)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Each field takes the first non-blank match in its list of names; dotted names are read
        /// as JSON paths. FormAdi falls back to the report name, CertificateThumbprint falls back
        /// to the serial fields, and Pass is always null. Missing ints become 0 and missing
        /// nullable values stay null.
        /// </summary>
        private static BelgeItem ParseBelgeItem(JToken item)
        {
            int id = ReadInt(item, "id", "imza_id");
            int formId = ReadInt(item, "form_id", "report_id", "yapilan_form_id");

            string raporAdi = ReadString(item, "rapor_adi", "rapor_name", "report_name", "belge_adi", "document_name", "name", "form_adi", "form_name", "form.form_name");
            int? projectId = ReadIntNullable(item, "proje_id", "project_id", "project.id", "proje.id");

            return new BelgeItem
            {
                Id = id,
                UserId = ReadInt(item, "user_id", "user.id", "imzaci_user_id"),
                FormId = formId,
                ProjectId = projectId,
                FormAdi = ReadString(item, "form_adi", "form_name", "belge_adi", "document_name") ?? raporAdi,
                RaporAdi = raporAdi,
                ProjeAdi = ReadString(item, "proje_adi", "proje_name", "project_name", "isletme_yer", "project.name", "proje.name"),
                FirmaUnvan = ReadString(item, "firma_unvan", "firma_adi", "company_name", "company", "musteri_unvan", "musteri_adi", "firma.unvan", "firma.name"),
                Path = NormalizePdfUrl(ReadString(item, "path", "pdf_path", "pdf_url", "url", "download_url")),
                Type = ReadInt(item, "type", "imza_type"),
                Slot = ReadString(item, "slot"),
                Seri = ReadString(item, "seri", "serino", "serial", "certificate_serial"),
                CertificateThumbprint = ReadString(item, "certificate_thumbprint", "thumbprint", "seri", "serino"),
                Pass = null,
                Key = ReadString(item, "key", "usb_key"),
                CreatedAt = ReadString(item, "created_at"),
                RaporCode = ReadString(item, "rapor_code", "rapor_kodu", "report_code", "rapor_no", "report_number", "rapor_numarasi", "code", "yapilan_form_code", "form_code", "ref_code", "rapor.code", "form.rapor_code", "report.report_code"),
                Status = ReadIntNullable(item, "status", "form_status", "rapor_status", "yapilan_form_status"),
                ImzaStatus = ReadIntNullable(item, "imza_status", "signature_status", "signed_status"),
                ImzaRecordStatus = ReadImzaRecordStatus(item),
                ImzaciTc = ReadString(item, "imzaci_tc", "signer_tc", "tc", "user_tc"),
                RaporTc = ReadString(item, "rapor_tc", "report_tc", "form_user_tc", "yapilan_form_user_tc")
            };
        }

        private static int? ReadImzaRecordStatus(JToken item)
        {
            return ReadIntNullable(item, "imza_record_status", "imza_kayit_status", "imza_queue_status",
                "signature_queue_status", "queue_status");
        }

        /// <summary>
        /// True when any of these report-identifying fields is non-blank, letting a single bare
        /// report object count as a one-item list.
        /// </summary>
        private static bool LooksLikeBelge(JToken item)
        {
            return FirstToken(item, "form_id", "report_id", "yapilan_form_id", "path", "pdf_path", "pdf_url", "rapor_adi", "form_adi") != null;
        }

        private static string NormalizePdfUrl(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;
            string trimmed = path.Trim();
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return trimmed;
            string baseUrl = RuntimeSiteConfig.Website?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                return trimmed;
            if (trimmed.StartsWith("/", StringComparison.Ordinal))
                return baseUrl + trimmed;
            return baseUrl + "/" + trimmed.TrimStart('/');
        }

        /// <summary>
        /// Tries the names in order. A dotted name uses SelectToken, an exact-case path, while a
        /// plain name matches an object's property name case-insensitively. Null tokens, JSON null
        /// and values whose text is blank are skipped. Example: {"ID":"","imza_id":5} with names id
        /// then imza_id returns 5.
        /// </summary>
        private static JToken FirstToken(JToken item, params string[] names)
        {
            if (item == null || names == null)
                return null;
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                JToken value = null;
                if (name.Contains("."))
                {
                    value = item.SelectToken(name);
                }
                else if (item is JObject obj)
                {
                    value = obj.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
                }
                // A blank string counts as missing, so the next alias still gets a chance.
                if (value != null && value.Type != JTokenType.Null && !string.IsNullOrWhiteSpace(value.ToString()))
                    return value;
            }
            return null;
        }

        private static string ReadString(JToken item, params string[] names)
        {
            var token = FirstToken(item, names);
            return token == null ? null : token.ToString();
        }

        /// <summary>
        /// Missing or non-numeric values become 0, which the validation in the callers treats as
        /// absent.
        /// </summary>
        private static int ReadInt(JToken item, params string[] names)
        {
            return ReadIntNullable(item, names) ?? 0;
        }

        /// <summary>
        /// Parses the token's text, so "12" and 12 both give 12, while "12.5" or "abc" give null.
        /// </summary>
        private static int? ReadIntNullable(JToken item, params string[] names)
        {
            var token = FirstToken(item, names);
            if (token == null)
                return null;
            int value;
            return int.TryParse(token.ToString(), out value) ? (int?)value : null;
        }

        /// <summary>
        /// Accepts true or false text, or an integer where any nonzero value means true.
        /// </summary>
        private static bool? ReadBoolNullable(JToken item, params string[] names)
        {
            var token = FirstToken(item, names);
            if (token == null)
                return null;
            bool value;
            if (bool.TryParse(token.ToString(), out value))
                return value;
            int number;
            if (int.TryParse(token.ToString(), out number))
                return number != 0;
            return null;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or null when every value is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
                return null;
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            return null;
        }

        /// <summary>
        /// Requires scheme exactly https, host exactly equal to the DetayBase host and port 443; a
        /// different port or http is rejected.
        /// </summary>
        public static bool IsDetayHost(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "signing-portal.example" && uri.Port == 443;
        }

        /// <summary>
        /// Resolves relative routes and absolute queue URLs against DetayBase. It rejects paths
        /// containing a doubled /api/api/ and any URL whose unescaped form contains the token, so
        /// the token is never sent inside a URL.
        /// </summary>
        public static Uri ResolveDetay(string route, string token = null)
        {
            Uri uri = ApiTransport.Resolve(DetayBase + "/", route);
            if (uri.AbsolutePath.IndexOf("/api/api/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (!string.IsNullOrEmpty(token) && Uri.UnescapeDataString(uri.AbsoluteUri).Contains(token)))
                throw new ApiFailure("Kullanıcı API adresi geçersiz. Token URL içinde kullanılamaz.");
            return uri;
        }

        /// <summary>
        /// Requires individual mode, auth mode DetayIndividual, both Website and session BaseUrl on
        /// the individual host, a non-blank email and the exact session token; anything else is a
        /// 401. It then checks the token's form and snapshots token, scope, email and user id.
        /// </summary>
        private DetayContext DetaySession(string token = null)
        {
            SessionManager.SessionData session = SessionManager.CurrentSession;
            if (!RuntimeSiteConfig.IsDetay || session?.AuthMode != "DetayIndividual" ||
                !IsDetayHost(RuntimeSiteConfig.Website) || !IsDetayHost(session.BaseUrl) ||
                string.IsNullOrWhiteSpace(session.Email) || session.Token != token)
                throw new ApiFailure("Kullanıcı oturumu bulunamadı. Yeniden giriş yapın.", 401);
            ApiTransport.ValidateSecret(token, "Kullanıcı tokenı");
            return new DetayContext { Token = token, Scope = SigningPaths.Scope, Email = session.Email, UserId = session.UserId };
        }

        /// <summary>
        /// Compares the live session token and scope against the snapshot, so a response that
        /// arrives after a logout or account switch is refused.
        /// </summary>
        private void EnsureCurrent(DetayContext context)
        {
            if (!RuntimeSiteConfig.IsDetay || SessionManager.CurrentSession?.Token != context.Token ||
                SigningPaths.Scope != context.Scope)
                throw new ApiFailure("Kullanıcı değişti. Önceki oturumun yanıtı kullanılmadı.");
        }

        /// <summary>
        /// Checks the session before sending and again after the response arrives, disposing the
        /// response if the session changed meanwhile. A 401 from the server clears all caches
        /// before the failure is rethrown.
        /// </summary>
        private async Task<HttpResponseMessage> DetaySend(DetayContext context, string route,
            HttpMethod method, Func<HttpContent> body, CancellationToken cancellation)
        {
            EnsureCurrent(context);
            Uri uri = ResolveDetay(route, context.Token);
            try
            {
                HttpResponseMessage response = await transport.SendAsync(DetayBase + "/", uri.AbsoluteUri,
                    null, context.Token, method, body, cancellation, true, false).ConfigureAwait(false);
                try { EnsureCurrent(context); return response; }
                catch { response.Dispose(); throw; }
            }
            catch (ApiFailure ex)
            {
                if (ex.Status == 401) ClearCachedQueues();
                throw;
            }
        }

        /// <summary>
        /// Incrementing the epoch makes in-flight key-mode reads fail their epoch check, and
        /// resetting the individual fields allows the next individual poll to run at once.
        /// </summary>
        public void ClearCachedQueues()
        {
            Interlocked.Increment(ref queueEpoch);
            lock (detaySync) { detayBinding = null; detayCached = null; detayNextPoll = default(DateTimeOffset); }
        }

        /// <summary>
        /// Applies the same JSON media-type rule as the key queue, then parses. Any parse error
        /// becomes a generic ApiFailure so the raw body never appears in a message.
        /// </summary>
        private static async Task<JToken> ReadDetayJson(HttpResponseMessage response)
        {
            string mediaType = response.Content.Headers.ContentType == null
                ? null : response.Content.Headers.ContentType.MediaType;
            if (mediaType != "application/json" &&
                (mediaType == null || !mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase)))
                throw new ApiFailure("Kullanıcı API JSON yerine farklı içerik döndürdü. İşlem doğrulanamadı.");
            try { return JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); }
            catch (ApiFailure) { throw; }
            catch { throw new ApiFailure("Kullanıcı API yanıtı okunamadı. Ham yanıt gösterilmedi."); }
        }

        /// <summary>
        /// Clears all caches first, so nothing from the previous user remains even when this login
        /// fails. The token is validated before ok is read, and ok rejects the login only when it
        /// is present as boolean false. UserId is read from user.id or user_id, and the email is
        /// stored trimmed and lower-cased.
        /// </summary>
        public async Task<LoginResult> LoginDetayAsync(string email, string password, CancellationToken cancellation)
        {
            ClearCachedQueues();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                return new LoginResult { Message = "E-posta ve parola gerekli." };
            try
            {
                using (HttpResponseMessage response = await transport.SendAsync(DetayBase + "/",
                    "/api/bireysel-imza/login", null, null, HttpMethod.Post,
                    () => new StringContent(JsonConvert.SerializeObject(new { email = email.Trim(), password }),
                        Encoding.UTF8, "application/json"), cancellation, false, false).ConfigureAwait(false))
                {
                    JToken result = await ReadDetayJson(response).ConfigureAwait(false);
                    string token = result["token"] == null ? null : result["token"].ToString();
                    ApiTransport.ValidateSecret(token, "Kullanıcı tokenı");
                    if (result["ok"] != null && result["ok"].Type == JTokenType.Boolean && !result["ok"].Value<bool>())
                        throw new ApiFailure("Giriş onaylanmadı.");
                    return new LoginResult
                    {
                        Success = true,
                        AuthMode = "DetayIndividual",
                        Token = token,
                        UserId = ReadInt(result, "user.id", "user_id"),
                        UserName = ReadString(result, "user.name", "user.full_name") ?? email.Trim(),
                        Email = email.Trim().ToLowerInvariant(),
                        BaseUrl = DetayBase + "/",
                        ApiBaseUrl = DetayBase + "/api"
                    };
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (ApiFailure ex) { return new LoginResult { Message = ex.Status == 401 ? "E-posta veya parola reddedildi. Yeniden giriş yapın." : ex.Message }; }
            catch { return new LoginResult { Message = "Giriş yanıtı okunamadı. Parola ve token gösterilmedi." }; }
        }

        /// <summary>
        /// Allows at most one network poll per 30 seconds per scope and token hash. Inside that
        /// window it returns the last result or a waiting message. detayNextPoll is advanced before
        /// the request, so failed polls are throttled too, and their failure result is cached as
        /// well.
        /// </summary>
        private async Task<BelgelerResult> ReadDetayQueue(string token, CancellationToken cancellation)
        {
            await queueGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                var context = DetaySession(token);
                lock (detaySync)
                {
                    string binding = context.Scope + "|" + SigningPaths.Hash(token);
                    // A new scope or token discards the previous cache and throttle, so another
                    // user never sees the earlier result.
                    if (detayBinding != binding)
                    {
                        detayBinding = binding;
                        detayCached = null;
                        detayNextPoll = default(DateTimeOffset);
                    }
                    if (DateTimeOffset.UtcNow < detayNextPoll)
                        return detayCached ?? new BelgelerResult
                        {
                            Message = "Yeni kuyruk sorgusu için 30 saniye bekleniyor."
                        };
                    detayNextPoll = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                try
                {
                    using (HttpResponseMessage response = await DetaySend(context,
                        "/api/imzalanacak-veriler", HttpMethod.Get, null, cancellation).ConfigureAwait(false))
                    {
                        // Parses with the snapshot's user id and scope, then checks the session
                        // again before caching.
                        var result = ParseDetayQueue(await ReadDetayJson(response).ConfigureAwait(false),
                            context.UserId, context.Scope);
                        EnsureCurrent(context);
                        lock (detaySync) detayCached = result;
                        return result;
                    }
                }
                catch (ApiFailure ex)
                {
                    var result = new BelgelerResult { Message = ex.Message, Status = ex.Status };
                    lock (detaySync) detayCached = result;
                    return result;
                }
            }
            catch (ApiFailure ex) { return new BelgelerResult { Message = ex.Message, Status = ex.Status }; }
            finally { queueGate.Release(); }
        }

        /// <summary>
        /// The individual queue returns one report per poll, or 0 when there is none. form_id, a
        /// positive id, an integer type and download_url are required, and the download URL and any
        /// status, error or retry URLs must pass ResolveDetay. The user id is compared only when
        /// both sides are positive. Identifiers, owner scope, owner id and the resolved download
        /// URL are then forced onto the parsed item.
        /// </summary>
        public static BelgelerResult ParseDetayQueue(JToken json, int userId, string ownerScope)
        {
            if (json.Type == JTokenType.Integer && json.Value<long>() == 0)
                return new BelgelerResult { Success = true };
            if (json.Type != JTokenType.Object)
                throw new ApiFailure("Rapor kuyruğu tek nesne veya sayısal 0 olmalı.");
            int formId = ReadInt(json, "form_id"), reportId = ReadInt(json, "id", "imza_id", "queue_id");
            JToken typeToken = json["type"]; int type; string url = ReadString(json, "download_url");
            if (formId <= 0 || reportId <= 0 || typeToken == null || !int.TryParse(typeToken.ToString(), out type) ||
                string.IsNullOrWhiteSpace(url)) throw new ApiFailure("Rapor kuyruğunda form_id, type veya download_url eksik.");
            // Called here only to throw on an invalid download URL before any other field is
            // processed.
            ResolveDetay(url);
            int rawUserId = ReadInt(json, "user_id");
            if (userId > 0 && rawUserId > 0 && rawUserId != userId)
                throw new ApiFailure("Sunucu başka kullanıcıya atanmış rapor döndürdü. İşlem durduruldu.");
            var item = ParseBelgeItem(json);
            item.Id = reportId; item.FormId = formId; item.Type = type;
            item.Path = ResolveDetay(url).AbsoluteUri; item.DownloadUrl = item.Path; item.UserId = userId; item.OwnerScope = ownerScope; item.Pass = null;
            item.StatusUrl = ReadString(json, "status_url", "urls.status");
            item.ErrorUrl = ReadString(json, "error_url", "urls.error");
            item.RetryUrl = ReadString(json, "retry_url", "urls.retry");
            item.ErrorMethod = ReadString(json, "error_method");
            item.RetryMethod = ReadString(json, "retry_method");
            foreach (var eventUrl in new[] { item.StatusUrl, item.ErrorUrl, item.RetryUrl })
                if (!string.IsNullOrWhiteSpace(eventUrl)) ResolveDetay(eventUrl);
            return new BelgelerResult { Success = true, Count = 1, Belgeler = new List<BelgeItem> { item } };
        }

        /// <summary>
        /// Requires a content type of exactly application/pdf and a body that starts with the five
        /// ASCII bytes "%PDF-". The session is checked once more before the bytes are returned.
        /// </summary>
        public async Task<byte[]> DownloadDetayPdfAsync(string token, BelgeItem report, CancellationToken cancellation)
        {
            var context = DetaySession(token);
            CheckReport(context, report);
            using (HttpResponseMessage response = await DetaySend(context, report.DownloadUrl,
                HttpMethod.Get, null, cancellation).ConfigureAwait(false))
            {
                if (response.Content.Headers.ContentType == null ||
                    response.Content.Headers.ContentType.MediaType != "application/pdf")
                    throw new ApiFailure("PDF yerine JSON/HTML veya farklı içerik geldi. Dosya imzalanmadı.");
                byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (data.Length < 5 || Encoding.ASCII.GetString(data, 0, 5) != "%PDF-")
                    throw new ApiFailure("İndirilen içerik geçerli bir PDF değil.");
                EnsureCurrent(context); return data;
            }
        }

        /// <summary>
        /// A report stamped with another scope, or one without a positive form id, is refused
        /// before any request.
        /// </summary>
        private static void CheckReport(DetayContext context, BelgeItem report)
        {
            if (report == null || report.FormId <= 0 || report.OwnerScope != context.Scope)
                throw new ApiFailure("Rapor mevcut kullanıcı oturumuna ait değil.");
        }

        /// <summary>
        /// Sends only the file, pdf_id and type. The reply must be an object whose ok is a literal
        /// boolean true; completed is true only when it is also a literal boolean true.
        /// </summary>
        private async Task<SignedPdfUploadResult> UploadDetayAsync(string token, string path, BelgeItem report, CancellationToken cancellation)
        {
            var context = DetaySession(token); CheckReport(context, report);
            using (HttpResponseMessage response = await DetaySend(context, "/api/imzali-pdf-yukle",
                HttpMethod.Post, () =>
            {
                var form = new MultipartFormDataContent();
                try
                {
                    var content = new StreamContent(File.OpenRead(path));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    form.Add(content, "signed_pdf", report.FormId + ".pdf");
                    form.Add(new StringContent(report.FormId.ToString()), "pdf_id");
                    form.Add(new StringContent(report.Type.ToString()), "type");
                    return form;
                }
                catch { form.Dispose(); throw; }
            }, cancellation).ConfigureAwait(false))
            {
                JToken result = await ReadDetayJson(response).ConfigureAwait(false);
                if (result.Type != JTokenType.Object || result["ok"] == null ||
                    result["ok"].Type != JTokenType.Boolean || !result["ok"].Value<bool>())
                    throw new ApiFailure("PDF yüklemesi sunucu tarafından onaylanmadı (ok:true alınamadı). İmzalı dosya korundu.");
                var upload = new SignedPdfUploadResult { Success = true };
                upload.Completed = result["completed"] != null &&
                    result["completed"].Type == JTokenType.Boolean &&
                    result["completed"].Value<bool>();
                upload.Message = "İmzalı PDF yüklendi.";
                return upload;
            }
        }

        /// <summary>
        /// The acknowledgement must be the JSON string "1"; the number 1 or the string "true"
        /// fails. On success the matching report is removed from the cached individual result.
        /// </summary>
        private async Task<bool> NotifyDetayAsync(string token, int formId, int type, CancellationToken cancellation)
        {
            var context = DetaySession(token);
            using (HttpResponseMessage response = await DetaySend(context,
                "/api/imzalandi/" + formId + "/" + type, HttpMethod.Post,
                () => new ByteArrayContent(new byte[0]), cancellation).ConfigureAwait(false))
            {
                JToken ack = await ReadDetayJson(response).ConfigureAwait(false);
                if (ack.Type != JTokenType.String || ack.Value<string>() != "1")
                    throw new ApiFailure("PDF yüklendi; ek bildirim onaylanmadı (JSON string 1 bekleniyor).");
                lock (detaySync)
                {
                    if (detayCached != null)
                    {
                        detayCached.Belgeler.RemoveAll(r => r.FormId == formId && r.Type == type);
                        detayCached.Count = detayCached.Belgeler.Count;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Only four operation names are allowed, and only imza_check2 is sent as a POST with a
        /// JSON body; the rest are GETs. A payload property named like a PIN, password, token or
        /// API key, checked case-insensitively, rejects the call.
        /// </summary>
        public async Task<JToken> DetayDeviceAsync(string token, string operation, JObject payload, CancellationToken cancellation)
        {
            if (!new[] { "kapatilacaklar", "imza_check", "kontrol-edilenlenler", "imza_check2" }.Contains(operation))
                throw new ApiFailure("Bilinmeyen cihaz işlemi.");
            var context = DetaySession(token); bool post = operation == "imza_check2";
            if (payload != null && payload.Properties().Any(p => new[] { "pin", "pass", "password", "token", "api_key" }.Contains(p.Name.ToLowerInvariant())))
                throw new ApiFailure("Cihaz isteğine PIN veya kimlik bilgisi eklenemez.");
            using (HttpResponseMessage response = await DetaySend(context, "/api/" + operation,
                post ? HttpMethod.Post : HttpMethod.Get, post ? (Func<HttpContent>)(() => new StringContent((payload ?? new JObject()).ToString(Formatting.None), Encoding.UTF8, "application/json")) : null, cancellation).ConfigureAwait(false))
                return await ReadDetayJson(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps status to the report's status URL with GET, and error or retry to the
        /// queue-supplied URL and method. An unknown action, missing URL, or method other than
        /// exactly GET or POST is refused, and POSTs send an empty JSON object.
        /// </summary>
        public async Task<JToken> DetayReportActionAsync(string token, BelgeItem report, string action, CancellationToken cancellation)
        {
            var context = DetaySession(token); CheckReport(context, report);
            string url = action == "status" ? report.StatusUrl : action == "error" ? report.ErrorUrl : action == "retry" ? report.RetryUrl : null;
            string method = action == "status" ? "GET" : action == "error" ? report.ErrorMethod : report.RetryMethod;
            if (string.IsNullOrWhiteSpace(url) || (method != "GET" && method != "POST"))
                throw new ApiFailure("Kuyruk bu işlem için güncel URL ve HTTP yöntemi sağlamadı; eski adrese gidilmedi.");
            using (HttpResponseMessage response = await DetaySend(context, url, new HttpMethod(method),
                method == "POST" ? (Func<HttpContent>)(() => new StringContent("{}", Encoding.UTF8, "application/json")) : null, cancellation).ConfigureAwait(false))
                return await ReadDetayJson(response).ConfigureAwait(false);
        }
    }
}
