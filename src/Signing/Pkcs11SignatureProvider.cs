/*
 * Reads certificates from PKCS#11 smart-card tokens and builds signature providers whose
 * certificate and private key live on the token. All library work happens under one static lock.
 * Each load of the native library releases the single cached logged-in session. Read-only lookups
 * enumerate slots that hold a token, keep certificates within their validity window and pick one
 * by a selector. FromOptions then picks exactly one certificate and confirms the PIN and key
 * through WithSession. That call leaves a logged-in session cached, which later WithSession calls
 * reuse while library path, PIN hash and selectors stay the same.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DesktopPdfSigner.Infrastructure;
using iTextSharp.text.pdf.security;

namespace DesktopPdfSigner.Signing {
    public class Pkcs11SignatureProvider : ISignatureProvider {
        /// <summary>
        /// Hash algorithm name handed to every Pkcs11ExternalSignature this class builds.
        /// </summary>
        private const string DefaultHashAlgorithm = "SHA-256";
        /// <summary>
        /// Serializes all PKCS#11 work in this class: loading, slot enumeration, login and every
        /// WithSession action run while holding it. Monitor locks are reentrant, which lets
        /// FindCertificate call WithSession while it already holds the lock.
        /// </summary>
        private static readonly object Pkcs11Lock = new object();
        /// <summary>
        /// The one logged-in session shared across calls, together with the library instance that
        /// owns it. It is read and replaced only under Pkcs11Lock. LoadLibraryLocked and
        /// ClearSessionCacheLocked reset it to null.
        /// </summary>
        private static CachedSessionContext cachedSession;

        /// <summary>
        /// Private so instances come only from FromOptions, which has already matched the
        /// certificate to a key id on the token.
        /// </summary>
        private Pkcs11SignatureProvider(X509Certificate2 certificate, IExternalSignature externalSignature) {
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            ExternalSignature = externalSignature ?? throw new ArgumentNullException(nameof(externalSignature));
        }

        public X509Certificate2 Certificate { get; private set; }
        public IExternalSignature ExternalSignature { get; private set; }

        /// <summary>
        /// Steps run in a fixed order: resolve the library file, check the PIN, then pick the
        /// certificate with FindCertificate, which also logs in and confirms the private key
        /// exists. A missing library is reported before a missing PIN.
        /// </summary>
        public static Pkcs11SignatureProvider FromOptions(string pin, string certificateSelector, string libraryPath, string tokenSelector, string slotSelector) {
            AppLogger.Info("[PKCS11] FromOptions basladi. Selector=" + Safe(certificateSelector) + " TokenSelector=" + Safe(tokenSelector) + " SlotSelector=" + Safe(slotSelector));
            var resolvedLibraryPath = ResolveLibraryPath(libraryPath);
            AppLogger.Info("[PKCS11] Kutuphane secildi. Path=" + resolvedLibraryPath);
            if (string.IsNullOrWhiteSpace(pin)) {
                throw new InvalidOperationException("PKCS#11 PIN bulunamadi. Sifreyi imza ekranindan girin.");
            }

            var selected = FindCertificate(resolvedLibraryPath, pin, certificateSelector, tokenSelector, slotSelector);
            // The slot id recorded on the chosen candidate wins. The caller's slot selector is
            // used only when the candidate carries none.
            var signingSlotSelector = string.IsNullOrWhiteSpace(selected.SlotSelector) ? slotSelector : selected.SlotSelector;
            AppLogger.Info(
                "[PKCS11] Imza sertifikasi hazirlandi. " + WindowsCertificateSignatureProvider.FormatCertificate(selected.Certificate) +
                " KeyId=" + Safe(ToHex(selected.KeyId)) +
                " Slot=" + Safe(signingSlotSelector));
            // Prefers the token serial, then the token label, then the caller's token selector.
            // The external signature therefore targets the exact token the certificate was read
            // from.
            var tokenTargetSelector = FirstNonEmpty(selected.TokenSerial, selected.TokenLabel, tokenSelector);
            return new Pkcs11SignatureProvider(selected.Certificate, new Pkcs11ExternalSignature(resolvedLibraryPath, pin, selected.KeyId, tokenTargetSelector, signingSlotSelector, DefaultHashAlgorithm));
        }

        public static X509Certificate2 ResolvePublicCertificate(string certificateSelector, string libraryPath, string tokenSelector, string slotSelector) {
            return ResolvePublicCertificateLocation(certificateSelector, libraryPath, tokenSelector, slotSelector).Certificate;
        }

        /// <summary>
        /// Uses no PIN, so it reads only certificate objects visible without login. Loading the
        /// library also drops any cached logged-in session.
        /// </summary>
        public static CertificateLocation ResolvePublicCertificateLocation(string certificateSelector, string libraryPath, string tokenSelector, string slotSelector) {
            var resolvedLibraryPath = ResolveLibraryPath(libraryPath);
            lock (Pkcs11Lock) {
                using (var pkcs11 = LoadLibraryLocked(resolvedLibraryPath)) {
                    var publicCandidates = ReadCertificateCandidatesFromMatchingSlots(pkcs11, tokenSelector, slotSelector).Where(c => IsUsableCertificate(c.Certificate)).ToList();
                    LogCertificateCandidates("[PKCS11] Public sertifika", publicCandidates);
                    if (publicCandidates.Count == 0) {
                        throw new InvalidOperationException("PKCS#11 kart uzerinde gecerli sertifika bulunamadi.");
                    }
                    // With a selector, only a matching certificate is returned. Even when just one
                    // certificate exists, a non-matching selector throws instead of falling back
                    // to it.
                    if (!string.IsNullOrWhiteSpace(certificateSelector)) {
                        var selectedByHint = publicCandidates.FirstOrDefault(c => MatchesSelector(c, certificateSelector));
                        if (selectedByHint != null) {
                            return ToLocation(selectedByHint);
                        }
                        throw new InvalidOperationException("PKCS#11 kart uzerinde secici ile eslesen sertifika bulunamadi: " + certificateSelector);
                    }
                    // Without a selector the choice is made only when exactly one valid
                    // certificate exists. For example, two valid certificates and an empty
                    // selector end in the exception below.
                    if (publicCandidates.Count == 1) {
                        return ToLocation(publicCandidates[0]);
                    }
                    throw new InvalidOperationException("PKCS#11 kart uzerinde birden fazla sertifika bulundu; sertifika secici kullanin.");
                }
            }
        }

        private static CertificateLocation ToLocation(CertificateCandidate candidate) {
            return new CertificateLocation {
                Certificate = candidate.Certificate,
                SlotSelector = candidate.SlotSelector,
                TokenSerial = candidate.TokenSerial,
                TokenLabel = candidate.TokenLabel
            };
        }

        /// <summary>
        /// Unlike GetPublicCertificateLocations, an error while reading one slot propagates here
        /// instead of being logged and skipped. No matching slot returns an empty list rather than
        /// throwing.
        /// </summary>
        public static List<X509Certificate2> GetPublicCertificates(string libraryPath, string tokenSelector, string slotSelector) {
            var resolvedLibraryPath = ResolveLibraryPath(libraryPath);
            lock (Pkcs11Lock) {
                using (var pkcs11 = LoadLibraryLocked(resolvedLibraryPath)) {
                    var slots = pkcs11.GetSlotList(SlotsType.WithTokenPresent).Where(s => MatchesSlot(s, tokenSelector, slotSelector)).ToList();
                    var certificates = new List<X509Certificate2>();
                    foreach (var slot in slots) {
                        using (var session = slot.OpenSession(SessionType.ReadOnly)) {
                            certificates.AddRange(ReadCertificateCandidates(session).Where(c => IsUsableCertificate(c.Certificate)).Select(c => new X509Certificate2(c.Certificate)));
                        }
                    }
                    return certificates;
                }
            }
        }

        /// <summary>
        /// Same slot scan as ResolvePublicCertificateLocation, but it returns every valid
        /// certificate with its slot and token identity. The caller can then pass one back as
        /// selectors.
        /// </summary>
        public static List<CertificateLocation> GetPublicCertificateLocations(string libraryPath, string tokenSelector, string slotSelector) {
            var resolvedLibraryPath = ResolveLibraryPath(libraryPath);
            lock (Pkcs11Lock) {
                using (var pkcs11 = LoadLibraryLocked(resolvedLibraryPath)) {
                    return ReadCertificateCandidatesFromMatchingSlots(pkcs11, tokenSelector, slotSelector).Where(c => IsUsableCertificate(c.Certificate)).Select(ToLocation).ToList();
                }
            }
        }

        /// <summary>
        /// Runs the action on the cached logged-in session, creating it first if needed, all under
        /// Pkcs11Lock. If the first attempt fails with a recoverable PKCS#11 code or a disposed
        /// object, the cache is cleared and the action runs once more with a fresh login. Any side
        /// effects of the action may therefore happen twice, and a second failure propagates.
        /// </summary>
        public static T WithSession<T>(string libraryPath, string pin, string tokenSelector, string slotSelector, Func<ISession, T> action) {
            if (action == null) {
                throw new ArgumentNullException(nameof(action));
            }

            lock (Pkcs11Lock) {
                try {
                    return ExecuteWithCachedSession(libraryPath, pin, tokenSelector, slotSelector, action);
                } catch (Pkcs11Exception ex) when (IsRecoverableSessionError(ex)) {
                    AppLogger.Warn("[PKCS11] Session cache gecersiz gorundu; ayni PIN ile sessiz yeniden login deneniyor. RV=" + ex.RV);
                    ClearSessionCacheLocked();
                    return ExecuteWithCachedSession(libraryPath, pin, tokenSelector, slotSelector, action);
                } catch (ObjectDisposedException ex) {
                    AppLogger.Warn("[PKCS11] Session cache dispose edilmis; ayni PIN ile sessiz yeniden login deneniyor. " + ex.Message);
                    ClearSessionCacheLocked();
                    return ExecuteWithCachedSession(libraryPath, pin, tokenSelector, slotSelector, action);
                }
            }
        }

        /// <summary>
        /// Public entry that logs out and releases the cached session and its library under the
        /// lock.
        /// </summary>
        public static void ClearSessionCache() {
            lock (Pkcs11Lock) {
                ClearSessionCacheLocked();
            }
        }

        /// <summary>
        /// Caller must hold Pkcs11Lock. The action receives the cached session itself and must not
        /// dispose it, because the cache still owns it.
        /// </summary>
        private static T ExecuteWithCachedSession<T>(string libraryPath, string pin, string tokenSelector, string slotSelector, Func<ISession, T> action) {
            var cacheContext = GetOrCreateCachedSession(libraryPath, pin, tokenSelector, slotSelector);
            SignWorkerTrace.Mark("PKCS11_CACHED_SESSION_READY", "Slot=" + Safe(cacheContext.SlotId));
            return action(cacheContext.Session);
        }

        /// <summary>
        /// Reuses the cached session only when the key string matches exactly. Otherwise it loads
        /// the library again, which releases the old cache, then resolves a single slot, opens a
        /// read-only session and logs in as the user. Success hands ownership of both library and
        /// session to cachedSession. Failure disposes whichever was created, so nothing half-built
        /// stays cached.
        /// </summary>
        private static CachedSessionContext GetOrCreateCachedSession(string libraryPath, string pin, string tokenSelector, string slotSelector) {
            var cacheKey = BuildSessionCacheKey(libraryPath, pin, tokenSelector, slotSelector);
            // A match is trusted without probing the token. A removed card or an expired session
            // shows up only when the action fails, and WithSession's retry handles it.
            if (cachedSession != null && string.Equals(cachedSession.CacheKey, cacheKey, StringComparison.Ordinal)) {
                AppLogger.Info("[PKCS11] Mevcut logged-in session cache kullaniliyor. Slot=" + Safe(cachedSession.SlotId));
                return cachedSession;
            }

            SignWorkerTrace.Mark("PKCS11_LIBRARY_LOAD_START", libraryPath);
            var library = LoadLibraryLocked(libraryPath);
            SignWorkerTrace.Mark("PKCS11_LIBRARY_LOAD_DONE", libraryPath);
            try {
                var slot = ResolveSlot(library, tokenSelector, slotSelector);
                SignWorkerTrace.Mark("PKCS11_SLOT_RESOLVED", slot.SlotId.ToString());
                var session = slot.OpenSession(SessionType.ReadOnly);
                SignWorkerTrace.Mark("PKCS11_SESSION_OPEN_DONE", slot.SlotId.ToString());
                try {
                    // Logs out first in case the token still holds a login from earlier use, since
                    // a login on an already logged-in token fails. The not-logged-in result is the
                    // normal case and is ignored.
                    try {
                        session.Logout();
                    } catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_NOT_LOGGED_IN) {
                    }

                    session.Login(CKU.CKU_USER, pin);
                    SignWorkerTrace.Mark("PKCS11_LOGIN_CALL_DONE", slot.SlotId.ToString());
                    cachedSession = new CachedSessionContext {
                        CacheKey = cacheKey,
                        Library = library,
                        Session = session,
                        SlotId = slot.SlotId.ToString()
                    };
                    AppLogger.Info("[PKCS11] Yeni logged-in session cache olusturuldu. Slot=" + Safe(cachedSession.SlotId));
                    return cachedSession;
                } catch {
                    try { session.Dispose(); } catch { }
                    throw;
                }
            } catch {
                try { library.Dispose(); } catch { }
                throw;
            }
        }

        // Kutuphane her yuklenisten once onbellekteki oturumu birakir: kapanan kutuphane (C_Finalize) o oturumu da gecersiz kilar.
        private static IPkcs11Library LoadLibraryLocked(string libraryPath) {
            ClearSessionCacheLocked();
            var factories = new Pkcs11InteropFactories();
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }

        /// <summary>
        /// Caller must hold Pkcs11Lock. Logout, session disposal and library disposal each run in
        /// their own try. A failure in one step still lets the later steps run and the field end up
        /// null.
        /// </summary>
        private static void ClearSessionCacheLocked() {
            if (cachedSession == null) {
                return;
            }

            try {
                if (cachedSession.Session != null) {
                    cachedSession.Session.Logout();
                }
            } catch {
            }

            try {
                if (cachedSession.Session != null) {
                    cachedSession.Session.Dispose();
                }
            } catch {
            }

            try {
                if (cachedSession.Library != null) {
                    cachedSession.Library.Dispose();
                }
            } catch {
            }

            cachedSession = null;
        }

        /// <summary>
        /// Joins the four inputs with "|", using the SHA-256 hex digest of the PIN rather than the
        /// PIN. For example, the same path and selectors with a different PIN give a different key
        /// and force a new login. A null selector and an empty one produce the same key.
        /// </summary>
        private static string BuildSessionCacheKey(string libraryPath, string pin, string tokenSelector, string slotSelector) {
            return string.Join("|", new[] {
                libraryPath ?? string.Empty,
                HashSecret(pin),
                tokenSelector ?? string.Empty,
                slotSelector ?? string.Empty
            });
        }

        /// <summary>
        /// A null value is hashed as the empty string. The result is always 64 uppercase hex
        /// characters.
        /// </summary>
        private static string HashSecret(string value) {
            using (var sha = SHA256.Create()) {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)));
            }
        }

        /// <summary>
        /// These codes mark a cached session that may have gone stale, such as an invalid handle, a
        /// lost login, or a removed or failing device. Any other code bypasses WithSession's retry.
        /// </summary>
        private static bool IsRecoverableSessionError(Pkcs11Exception ex) {
            if (ex == null) {
                return false;
            }

            return ex.RV == CKR.CKR_SESSION_HANDLE_INVALID ||
                ex.RV == CKR.CKR_SESSION_CLOSED ||
                ex.RV == CKR.CKR_USER_NOT_LOGGED_IN ||
                ex.RV == CKR.CKR_OBJECT_HANDLE_INVALID ||
                ex.RV == CKR.CKR_TOKEN_NOT_PRESENT ||
                ex.RV == CKR.CKR_GENERAL_ERROR ||
                ex.RV == CKR.CKR_DEVICE_REMOVED ||
                ex.RV == CKR.CKR_DEVICE_ERROR;
        }

        private static T WithSessionWithoutLogin<T>(string libraryPath, string tokenSelector, string slotSelector, Func<ISession, T> action) {
            if (action == null) {
                throw new ArgumentNullException(nameof(action));
            }

            lock (Pkcs11Lock) {
                using (var pkcs11 = LoadLibraryLocked(libraryPath)) {
                    var slot = ResolveSlot(pkcs11, tokenSelector, slotSelector);
                    using (var session = slot.OpenSession(SessionType.ReadOnly)) {
                        return action(session);
                    }
                }
            }
        }

        /// <summary>
        /// Searches for private-key objects, narrowed by CKA_ID when a key id is given. With a key
        /// id and several matches, the first match is returned. Without a key id, only a single
        /// private key on the token is accepted.
        /// </summary>
        public static IObjectHandle FindPrivateKey(ISession session, byte[] keyId) {
            var attributes = new List<IObjectAttribute> {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
            };
            if (keyId != null && keyId.Length > 0) {
                attributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, keyId));
            }
            var matches = session.FindAllObjects(attributes);
            if (matches.Count == 0) {
                throw new InvalidOperationException("PKCS#11 uzerinde sertifikaya ait private key bulunamadi.");
            }
            if (matches.Count > 1 && (keyId == null || keyId.Length == 0)) {
                throw new InvalidOperationException("PKCS#11 uzerinde birden fazla private key bulundu; sertifika secici kullanin.");
            }
            AppLogger.Info("[PKCS11] Eşleşen özel anahtar sayısı: " + matches.Count);
            return matches[0];
        }

        /// <summary>
        /// Holds the lock across both phases. The unauthenticated scan must leave exactly one valid
        /// candidate after the optional selector filter, and that candidate must have a non-empty
        /// key id. The scan's library is disposed before WithSession logs in and checks that a
        /// private key with that id exists. A missing key throws from FindPrivateKey, and the
        /// logged-in session stays cached for later use.
        /// </summary>
        private static CertificateCandidate FindCertificate(string libraryPath, string pin, string selector, string tokenSelector, string slotSelector) {
            CertificateCandidate selected;
            lock (Pkcs11Lock) {
                using (var pkcs11 = LoadLibraryLocked(libraryPath)) {
                    var signingCandidates = ReadCertificateCandidatesFromMatchingSlots(pkcs11, tokenSelector, slotSelector).Where(c => IsUsableCertificate(c.Certificate)).ToList();
                    signingCandidates = !string.IsNullOrWhiteSpace(selector) ? signingCandidates.Where(c => MatchesSelector(c, selector)).ToList() : signingCandidates;
                    if (signingCandidates.Count != 1) {
                        throw new InvalidOperationException("Seçili kartın sertifikası tek olarak bulunamadı. Kartı yeniden tarayıp doğru sertifikayı seçin.");
                    }

                    selected = signingCandidates[0];
                    // An empty key id would make FindPrivateKey match private keys by class alone,
                    // so the certificate could not be tied to its own key.
                    if (selected.KeyId == null || selected.KeyId.Length == 0) {
                        throw new InvalidOperationException("Sertifika ile özel anahtar eşleştirilemiyor.");
                    }
                }
                WithSession(libraryPath, pin, FirstNonEmpty(selected.TokenSerial, selected.TokenLabel, tokenSelector), selected.SlotSelector, session => {
                    FindPrivateKey(session, selected.KeyId);
                    return true;
                });
            }
            return selected;
        }

        /// <summary>
        /// Throws when no slot holds a token, and throws again when no token-bearing slot matches
        /// the selectors. A slot whose certificates cannot be read, for example because a value is
        /// not valid DER, is logged and skipped. Each candidate is stamped with its slot and token
        /// identity so later calls can find the same token again.
        /// </summary>
        private static List<CertificateCandidate> ReadCertificateCandidatesFromMatchingSlots(IPkcs11Library pkcs11, string tokenSelector, string slotSelector, bool logSlotDetails = false) {
            var allSlots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
            if (allSlots.Count == 0) {
                throw new InvalidOperationException("PKCS#11 token takili slot bulunamadi.");
            }
            var matchedSlots = allSlots.Where(s => MatchesSlot(s, tokenSelector, slotSelector)).ToList();
            if (matchedSlots.Count == 0) {
                throw new InvalidOperationException("PKCS#11 token/slot secici ile eslesen token bulunamadi.");
            }
            AppLogger.Info("[PKCS11] Aktif token slotlari bulundu. Total=" + allSlots.Count + " Matched=" + matchedSlots.Count);

            var candidates = new List<CertificateCandidate>();
            foreach (var slot in matchedSlots) {
                // The snapshot is taken before opening a session, so the slot and token identity
                // is still available for the warning if reading fails.
                var snapshot = CreateSlotSnapshot(slot);
                if (logSlotDetails) {
                    AppLogger.Info("[PKCS11] Slot taraniyor." +
                        " Slot=" + Safe(snapshot.SlotId) +
                        " Description=" + Safe(snapshot.SlotDescription) +
                        " TokenLabel=" + Safe(snapshot.TokenLabel) +
                        " TokenSerial=" + Safe(snapshot.TokenSerial));
                }

                try {
                    using (var session = slot.OpenSession(SessionType.ReadOnly)) {
                        var slotCandidates = ReadCertificateCandidates(session);
                        foreach (var candidate in slotCandidates) {
                            candidate.SlotSelector = snapshot.SlotId;
                            candidate.SlotDescription = snapshot.SlotDescription;
                            candidate.TokenLabel = snapshot.TokenLabel;
                            candidate.TokenSerial = snapshot.TokenSerial;
                        }
                        candidates.AddRange(slotCandidates);
                    }
                } catch (Exception ex) {
                    AppLogger.Warn("[PKCS11] Slot sertifika okuma hatasi." +
                        " Slot=" + Safe(snapshot.SlotId) +
                        " TokenLabel=" + Safe(snapshot.TokenLabel) +
                        " Error=" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Reads CKA_ID, CKA_LABEL and CKA_VALUE per certificate object. The attribute list comes
        /// back in the same order, which is why indexes 0, 1 and 2 are used. Objects whose value is
        /// unreadable or empty are skipped, and an unreadable id becomes an empty array.
        /// </summary>
        private static List<CertificateCandidate> ReadCertificateCandidates(ISession session) {
            var objectSearch = new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
            var certificates = session.FindAllObjects(objectSearch);
            var result = new List<CertificateCandidate>();
            foreach (var cert in certificates) {
                var attributes = session.GetAttributeValue(cert, new List<CKA> { CKA.CKA_ID, CKA.CKA_LABEL, CKA.CKA_VALUE });
                var keyId = attributes[0].CannotBeRead ? new byte[0] : attributes[0].GetValueAsByteArray();
                var label = attributes[1].CannotBeRead ? string.Empty : attributes[1].GetValueAsString();
                var value = attributes[2].CannotBeRead ? null : attributes[2].GetValueAsByteArray();
                if (value == null || value.Length == 0) {
                    continue;
                }
                result.Add(new CertificateCandidate {
                    Certificate = new X509Certificate2(value),
                    KeyId = keyId ?? new byte[0],
                    Label = TrimTokenString(label)
                });
            }
            return result;
        }

        private static bool HasPrivateKey(ISession session, byte[] keyId) {
            try {
                return FindPrivateKey(session, keyId) != null;
            } catch {
                return false;
            }
        }

        private static bool HasPrivateKey(IPkcs11Library pkcs11, string pin, CertificateCandidate candidate) {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.SlotSelector)) {
                return false;
            }

            using (var session = ResolveCandidateSlot(pkcs11, candidate).OpenSession(SessionType.ReadOnly)) {
                Login(session, pin);
                try {
                    return HasPrivateKey(session, candidate.KeyId);
                } finally {
                    try {
                        session.Logout();
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Compares against local time. Both bounds are inclusive, so a certificate is usable at
        /// the exact moment it becomes valid or expires.
        /// </summary>
        private static bool IsUsableCertificate(X509Certificate2 certificate) {
            if (certificate == null) {
                return false;
            }
            var now = DateTime.Now;
            return certificate.NotBefore <= now && certificate.NotAfter >= now;
        }

        /// <summary>
        /// Tries the shared certificate matcher first. After that it compares the normalized
        /// selector for equality with the object label, the key id in hex and the token serial.
        /// Token label alone allows a substring match. For example, selector "01 a2" normalizes to
        /// "01A2" and matches key id bytes {0x01, 0xA2}.
        /// </summary>
        private static bool MatchesSelector(CertificateCandidate candidate, string selector) {
            if (candidate == null || string.IsNullOrWhiteSpace(selector)) {
                return false;
            }
            if (WindowsCertificateSignatureProvider.MatchesSelector(candidate.Certificate, selector)) {
                return true;
            }
            var normalizedSelector = NormalizeIdentifier(selector);
            return NormalizeIdentifier(candidate.Label) == normalizedSelector ||
                NormalizeIdentifier(ToHex(candidate.KeyId)) == normalizedSelector ||
                NormalizeIdentifier(candidate.TokenSerial) == normalizedSelector ||
                NormalizeIdentifier(candidate.TokenLabel).Contains(normalizedSelector);
        }

        /// <summary>
        /// Writes one log line per candidate, numbered from 1, such as "2/3".
        /// </summary>
        private static void LogCertificateCandidates(string prefix, List<CertificateCandidate> candidates) {
            if (candidates == null) {
                return;
            }
            for (var i = 0; i < candidates.Count; i++) {
                var candidate = candidates[i];
                AppLogger.Info(prefix + " " + (i + 1) + "/" + candidates.Count + ": " +
                    WindowsCertificateSignatureProvider.FormatCertificate(candidate.Certificate) +
                    " Label=" + Safe(candidate.Label) +
                    " KeyId=" + Safe(ToHex(candidate.KeyId)) +
                    " Slot=" + Safe(candidate.SlotSelector) +
                    " TokenSerial=" + Safe(candidate.TokenSerial) +
                    " TokenLabel=" + Safe(candidate.TokenLabel));
            }
        }

        /// <summary>
        /// Each info call is guarded separately. A slot whose token info cannot be read still gets
        /// a snapshot, with null label and serial that Safe later prints as "(empty)".
        /// </summary>
        private static SlotSnapshot CreateSlotSnapshot(ISlot slot) {
            var snapshot = new SlotSnapshot { SlotId = slot.SlotId.ToString() };
            try {
                snapshot.SlotDescription = TrimTokenString(slot.GetSlotInfo().SlotDescription);
            } catch {
            }
            try {
                var tokenInfo = slot.GetTokenInfo();
                snapshot.TokenLabel = TrimTokenString(tokenInfo.Label);
                snapshot.TokenSerial = TrimTokenString(tokenInfo.SerialNumber);
            } catch {
            }
            return snapshot;
        }

        private static ISlot ResolveCandidateSlot(IPkcs11Library pkcs11, CertificateCandidate candidate) {
            if (candidate == null) {
                throw new ArgumentNullException(nameof(candidate));
            }

            var allSlots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
            if (allSlots.Count == 0) {
                throw new InvalidOperationException("PKCS#11 token takili slot bulunamadi.");
            }

            var matches = new List<ISlot>();
            foreach (var slot in allSlots) {
                var snapshot = CreateSlotSnapshot(slot);
                var slotMatches = !string.IsNullOrWhiteSpace(candidate.SlotSelector) && NormalizeIdentifier(slot.SlotId.ToString()) == NormalizeIdentifier(candidate.SlotSelector);
                var serialMatches = !string.IsNullOrWhiteSpace(candidate.TokenSerial) && NormalizeIdentifier(snapshot.TokenSerial) == NormalizeIdentifier(candidate.TokenSerial);
                var labelMatches = !string.IsNullOrWhiteSpace(candidate.TokenLabel) && NormalizeIdentifier(snapshot.TokenLabel) == NormalizeIdentifier(candidate.TokenLabel);
                if (!(slotMatches && (serialMatches || labelMatches)) &&
                    !(serialMatches || labelMatches) &&
                    !((string.IsNullOrWhiteSpace(candidate.TokenSerial) && string.IsNullOrWhiteSpace(candidate.TokenLabel)) && slotMatches)) {
                    continue;
                }
                matches.Add(slot);
            }

            if (matches.Count == 1) {
                return matches[0];
            }
            if (matches.Count > 1) {
                throw new InvalidOperationException("PKCS#11 secilen sertifika icin birden fazla token/slot eslesti. TokenSerial=" + Safe(candidate.TokenSerial) + " Slot=" + Safe(candidate.SlotSelector));
            }

            throw new InvalidOperationException("PKCS#11 secilen sertifikanin token/slot eslesmesi bulunamadi. TokenSerial=" + Safe(candidate.TokenSerial) + " Slot=" + Safe(candidate.SlotSelector));
        }

        /// <summary>
        /// Needs exactly one matching slot. Two matching slots throw and ask the caller for a slot
        /// or token selector.
        /// </summary>
        private static ISlot ResolveSlot(IPkcs11Library pkcs11, string tokenSelector, string slotSelector) {
            var allSlots = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
            if (allSlots.Count == 0) {
                throw new InvalidOperationException("PKCS#11 token takili slot bulunamadi.");
            }
            var candidates = allSlots.Where(s => MatchesSlot(s, tokenSelector, slotSelector)).ToList();
            if (candidates.Count == 1) {
                return candidates[0];
            }
            if (candidates.Count > 1) {
                throw new InvalidOperationException("PKCS#11 icin birden fazla slot eslesti; Pkcs11Slot veya Pkcs11TokenLabel ile netlestirin.");
            }
            if (string.IsNullOrWhiteSpace(tokenSelector) && string.IsNullOrWhiteSpace(slotSelector) && allSlots.Count == 1) {
                return allSlots[0];
            }
            throw new InvalidOperationException("PKCS#11 token/slot secici ile eslesen token bulunamadi.");
        }

        /// <summary>
        /// A slot selector matches the slot id exactly after normalization. If the selector is all
        /// digits, only the id is compared. Otherwise the slot description may also contain it. A
        /// token selector may occur anywhere in the token label, serial or model. If neither
        /// selector is given, every slot matches. If a selector is given and none of its tests
        /// succeed, the slot is rejected.
        /// </summary>
        private static bool MatchesSlot(ISlot slot, string tokenSelector, string slotSelector) {
            if (slot == null) {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(slotSelector)) {
                var normalizedSlotSelector = NormalizeIdentifier(slotSelector);
                if (NormalizeIdentifier(slot.SlotId.ToString()) == normalizedSlotSelector) {
                    return true;
                }
                // Keeps numeric selectors from matching by description. For example, selector "1"
                // will not match a slot described as "Reader 1" whose id is 0.
                if (IsNumericSelector(normalizedSlotSelector)) {
                    return false;
                }
                if (NormalizeIdentifier(TrimTokenString(slot.GetSlotInfo().SlotDescription)).Contains(normalizedSlotSelector)) {
                    return true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tokenSelector)) {
                var tokenInfo = slot.GetTokenInfo();
                var normalizedTokenSelector = NormalizeIdentifier(tokenSelector);
                if (NormalizeIdentifier(TrimTokenString(tokenInfo.Label)).Contains(normalizedTokenSelector) ||
                    NormalizeIdentifier(TrimTokenString(tokenInfo.SerialNumber)).Contains(normalizedTokenSelector) ||
                    NormalizeIdentifier(TrimTokenString(tokenInfo.Model)).Contains(normalizedTokenSelector)) {
                    return true;
                }
            }
            return string.IsNullOrWhiteSpace(tokenSelector) && string.IsNullOrWhiteSpace(slotSelector);
        }

        /// <summary>
        /// Expects an already normalized value. An empty value counts as non-numeric.
        /// </summary>
        private static bool IsNumericSelector(string normalizedSelector) {
            if (string.IsNullOrWhiteSpace(normalizedSelector)) {
                return false;
            }

            for (var i = 0; i < normalizedSelector.Length; i++) {
                if (!char.IsDigit(normalizedSelector[i])) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, unchanged and untrimmed, or null
        /// when there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) {
            if (values == null) {
                return null;
            }
            foreach (var value in values) {
                if (!string.IsNullOrWhiteSpace(value)) {
                    return value;
                }
            }
            return null;
        }

        private static void Login(ISession session, string pin) {
            try {
                session.Login(CKU.CKU_USER, pin);
            } catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) {
            }
        }

        /// <summary>
        /// Tries the explicit path first and then a fixed library file name in the System folder
        /// and then in SystemX86. An explicit path that does not exist falls back to those without
        /// warning. The exception names the caller's path, which may be null.
        /// </summary>
        private static string ResolveLibraryPath(string libraryPath) {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(libraryPath)) {
                candidates.Add(libraryPath);
            }
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "akisp11.dll"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "akisp11.dll"));
            foreach (var candidate in candidates) {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) {
                    return candidate;
                }
            }
            throw new FileNotFoundException("PKCS#11 kutuphanesi bulunamadi. Pkcs11LibraryPath ayarini kontrol edin.", libraryPath);
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased with the invariant culture. For example,
        /// "ab:cd 12" becomes "ABCD12", and a value with none of them becomes empty.
        /// </summary>
        private static string NormalizeIdentifier(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value) {
                if (char.IsLetterOrDigit(ch)) {
                    builder.Append(char.ToUpperInvariant(ch));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// PKCS#11 token strings are fixed-width and blank-padded. Removing NUL characters and
        /// trimming turns them into comparable text.
        /// </summary>
        private static string TrimTokenString(string value) {
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("\0", string.Empty).Trim();
        }

        /// <summary>
        /// Two uppercase hex digits per byte, so {0x0A, 0xFF} becomes "0AFF". Null or empty input
        /// gives the empty string.
        /// </summary>
        private static string ToHex(byte[] bytes) {
            if (bytes == null || bytes.Length == 0) {
                return string.Empty;
            }
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var value in bytes) {
                builder.Append(value.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Used only for log text, so blank values show as "(empty)" instead of vanishing.
        /// </summary>
        private static string Safe(string value) {
            return string.IsNullOrWhiteSpace(value) ? "(empty)" : value;
        }

        /// <summary>
        /// Public result holding a certificate plus the slot id and token identity it was read
        /// from. Callers can pass these back as selectors.
        /// </summary>
        public class CertificateLocation {
            public X509Certificate2 Certificate { get; set; }
            public string SlotSelector { get; set; }
            public string TokenSerial { get; set; }
            public string TokenLabel { get; set; }
        }

        /// <summary>
        /// Working record for one certificate object. The certificate, key id and label come from
        /// ReadCertificateCandidates, and the slot and token fields are filled in afterwards from
        /// the slot snapshot.
        /// </summary>
        private class CertificateCandidate {
            public X509Certificate2 Certificate { get; set; }
            public byte[] KeyId { get; set; }
            public string Label { get; set; }
            public string SlotSelector { get; set; }
            public string SlotDescription { get; set; }
            public string TokenLabel { get; set; }
            public string TokenSerial { get; set; }
        }

        /// <summary>
        /// Slot and token identity read once per slot, with fields left null when the token did not
        /// report them.
        /// </summary>
        private class SlotSnapshot {
            public string SlotId { get; set; }
            public string SlotDescription { get; set; }
            public string TokenLabel { get; set; }
            public string TokenSerial { get; set; }
        }

        /// <summary>
        /// Everything owned by the cache. Library must outlive Session, and ClearSessionCacheLocked
        /// disposes them in that order. CacheKey holds no PIN, only its hash.
        /// </summary>
        private class CachedSessionContext {
            public string CacheKey { get; set; }
            public IPkcs11Library Library { get; set; }
            public ISession Session { get; set; }
            public string SlotId { get; set; }
        }
    }

}
