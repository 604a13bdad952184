/*
 * Finds a signing certificate with a private key in the Windows certificate store and pairs it
 * with a WindowsStoreExternalSignature using SHA-256. ListUsableCertificates is the common source:
 * it opens the configured store at one or both locations, keeps certificates that have a private
 * key and are inside their validity period, and drops duplicate thumbprints. Create selects from
 * that list with ResolveIdentifier and exact hex matching on thumbprint or serial. FromSelector
 * and ResolveCertificate use the looser MatchesSelector, which also accepts reversed serials and
 * name substrings. When nothing matches or no selector is given, both paths use the sole candidate
 * if there is exactly one and throw otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using DesktopPdfSigner.DTO.PDFSignDTO;
using iTextSharp.text.pdf.security;

namespace DesktopPdfSigner.Signing
{
    public sealed class WindowsCertificateSignatureProvider : ISignatureProvider
    {
        public X509Certificate2 Certificate { get; private set; }
        public IExternalSignature ExternalSignature { get; private set; }

        /// <summary>
        /// WindowsStoreExternalSignature rejects a null certificate or one without a private key,
        /// so construction throws in those cases.
        /// </summary>
        public WindowsCertificateSignatureProvider(X509Certificate2 certificate)
        {
            Certificate = certificate;
            ExternalSignature = new WindowsStoreExternalSignature(certificate, "SHA-256");
        }

        /// <summary>
        /// Selects with the identifier from ResolveIdentifier. Thumbprint and serial are compared
        /// after Normalize, so case, spaces and separators do not matter, but no name or
        /// reversed-serial match is tried.
        /// </summary>
        public static WindowsCertificateSignatureProvider Create(PdfRequestDTO request, Action<string> log = null)
        {
            string selector = ResolveIdentifier(request);
            List<X509Certificate2> candidates = ListUsableCertificates(log);
            X509Certificate2 selected = null;

            if (!string.IsNullOrWhiteSpace(selector))
            {
                string normalized = Normalize(selector);
                selected = candidates.FirstOrDefault(cert =>
                    Normalize(cert.Thumbprint) == normalized ||
                    Normalize(cert.SerialNumber) == normalized);

                if (selected == null)
                {
                    if (candidates.Count == 1)
                    {
                        // Aranan deger eslesmese bile tek uygun sertifika varsa onu kullan.
                        // Birden fazla sertifika varsa dogru cihaz icin hala thumbprint gerekir.
                        selected = candidates[0];
                    }
                    else
                    {
                        throw new InvalidOperationException("Windows Store'da private key'i olan uygun sertifika bulunamadi. Aranan deger: " + selector);
                    }
                }
            }
            else if (candidates.Count == 1)
            {
                selected = candidates[0];
            }
            else if (candidates.Count == 0)
            {
                throw new InvalidOperationException("Windows Store'da HasPrivateKey=True uygun sertifika bulunamadi.");
            }
            else
            {
                throw new InvalidOperationException("Birden fazla uygun sertifika bulundu. VelriTia.exe.config icinde certificate_thumbprint ayarlayin.");
            }

            if (log != null)
            {
                log("Windows Store sertifikasi secildi: " + selected.Subject + " / " + selected.Thumbprint);
            }

            return new WindowsCertificateSignatureProvider(selected);
        }

        public static WindowsCertificateSignatureProvider FromSelector(string selector)
        {
            return new WindowsCertificateSignatureProvider(ResolveCertificate(selector));
        }

        public static X509Certificate2 ResolveCertificate(string selector)
        {
            // Candidates keep the store order, with CurrentUser before LocalMachine when both are
            // searched, and the first match wins.
            List<X509Certificate2> candidates = ListUsableCertificates(null);
            if (!string.IsNullOrWhiteSpace(selector))
            {
                X509Certificate2 selected = candidates.FirstOrDefault(cert => MatchesSelector(cert, selector));
                if (selected != null)
                {
                    return selected;
                }

                // Secici verilmis olsa bile Windows Store'da uygun sertifika tek ise onu kullan.
                if (candidates.Count == 1)
                {
                    return candidates[0];
                }

                throw new InvalidOperationException("Windows Store'da secici degerle eslesen private key'li sertifika bulunamadi: " + selector);
            }

            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("Windows Store'da private key'li ve suresi gecerli imza sertifikasi bulunamadi.");
            }

            throw new InvalidOperationException("Birden fazla Windows sertifikasi bulundu. app.config CertificateThumbprint veya request.CertificateThumbprint ile sertifika secin.");
        }

        /// <summary>
        /// Runs the full Create selection and discards the result. Any exception, including the one
        /// for several candidates, is passed to the log and becomes false.
        /// </summary>
        public static bool HasUsableCertificate(PdfRequestDTO request, Action<string> log = null)
        {
            try
            {
                Create(request, log);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log("Windows Store sertifika kontrolu basarisiz: " + ex.Message);
                }

                return false;
            }
        }

        public static List<X509Certificate2> ListUsableCertificates(Action<string> log = null)
        {
            List<X509Certificate2> found = new List<X509Certificate2>();
            foreach (StoreLocation location in GetStoreLocations())
            {
                try
                {
                    X509Store store = new X509Store(SigningSettings.CertificateStoreName, location);
                    // OpenExistingOnly makes a missing store throw instead of being created. The
                    // error is logged and that location skipped, so an unreadable location yields
                    // fewer candidates rather than a failure.
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        if (IsUsable(cert))
                        {
                            found.Add(cert);
                        }
                    }

                    store.Close();
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log(location + " sertifika deposu okunamadi: " + ex.Message);
                    }
                }
            }

            // Duplicates by normalized thumbprint, such as the same certificate in both locations,
            // collapse to the first one seen, which is the CurrentUser copy.
            return found
                .GroupBy(cert => Normalize(cert.Thumbprint))
                .Select(group => group.First())
                .ToList();
        }

        public static IEnumerable<X509Certificate2> GetUsableCertificates()
        {
            return ListUsableCertificates(null);
        }

        /// <summary>
        /// Tries, in order, the thumbprint, the serial and the serial with its byte pairs reversed.
        /// For selectors of at least 4 trimmed characters it then tries a case-insensitive
        /// substring of the friendly name, subject or simple name.
        /// </summary>
        public static bool MatchesSelector(X509Certificate2 certificate, string selector)
        {
            if (certificate == null || string.IsNullOrWhiteSpace(selector))
            {
                return false;
            }

            // NormalizeIdentifier keeps all letters and digits, so a selector with non-hex letters
            // can still reach the name checks below. A selector with no letters or digits matches
            // nothing.
            string idNeedle = NormalizeIdentifier(selector);
            if (string.IsNullOrWhiteSpace(idNeedle))
            {
                return false;
            }

            if (NormalizeIdentifier(certificate.Thumbprint) == idNeedle)
            {
                return true;
            }

            string serial = NormalizeIdentifier(certificate.SerialNumber);
            // For example, a serial '0A1B2C' also matches a selector '2C1B0A'.
            if (serial == idNeedle || ReverseHexPairs(serial) == idNeedle)
            {
                return true;
            }

            string textNeedle = selector.Trim();
            // Selectors shorter than 4 characters, such as '12', never match by name. A selector
            // of 'Test' matches a subject 'CN=Test User'.
            if (textNeedle.Length >= 4)
            {
                if (!string.IsNullOrWhiteSpace(certificate.FriendlyName) &&
                    certificate.FriendlyName.IndexOf(textNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(certificate.Subject) &&
                    certificate.Subject.IndexOf(textNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                string simple = certificate.GetNameInfo(X509NameType.SimpleName, false);
                if (!string.IsNullOrWhiteSpace(simple) && simple.IndexOf(textNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string for null. NotAfter is written as yyyy-MM-dd.
        /// </summary>
        public static string FormatCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return string.Empty;
            }

            return string.Format("{0} | Thumbprint={1} | Serial={2} | NotAfter={3:yyyy-MM-dd}",
                certificate.Subject,
                certificate.Thumbprint,
                certificate.SerialNumber,
                certificate.NotAfter);
        }

        /// <summary>
        /// Priority order: a thumbprint-like request value, then the configured thumbprint, then
        /// any non-blank request value, then a thumbprint-like slot. A slot such as '0' is ignored
        /// and yields no selector.
        /// </summary>
        private static string ResolveIdentifier(PdfRequestDTO request)
        {
            string requestThumbprint = request?.CertificateThumbprint;
            if (LooksLikeThumbprint(requestThumbprint))
            {
                return requestThumbprint;
            }

            if (!string.IsNullOrWhiteSpace(SigningSettings.CertificateThumbprint))
            {
                return SigningSettings.CertificateThumbprint;
            }

            if (!string.IsNullOrWhiteSpace(requestThumbprint))
            {
                return requestThumbprint;
            }

            if (LooksLikeThumbprint(request?.slot))
            {
                return request.slot;
            }

            // Pkcs11CertificateId/Label/slot configteki yanlis degerler Windows Store'u her zaman bozmasin.
            return "";
        }

        /// <summary>
        /// Validity is checked against local time with inclusive bounds, so a certificate is usable
        /// at the exact moment of NotBefore or NotAfter.
        /// </summary>
        private static bool IsUsable(X509Certificate2 cert)
        {
            if (cert == null || !cert.HasPrivateKey)
            {
                return false;
            }

            DateTime now = DateTime.Now;
            return cert.NotBefore <= now && cert.NotAfter >= now;
        }

        /// <summary>
        /// The exact names CurrentUser or LocalMachine, ignoring case, pick a single location.
        /// Anything else searches both, CurrentUser first.
        /// </summary>
        private static IEnumerable<StoreLocation> GetStoreLocations()
        {
            string configured = SigningSettings.CertificateStoreLocation;
            if (configured.Equals("CurrentUser", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { StoreLocation.CurrentUser };
            }

            if (configured.Equals("LocalMachine", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { StoreLocation.LocalMachine };
            }

            return new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
        }

        /// <summary>
        /// Normalize leaves only uppercase hex digits, so the length decides: there must be at
        /// least 32 hex digits. A 40-digit SHA-1 thumbprint with spaces between its pairs meets
        /// this.
        /// </summary>
        private static bool LooksLikeThumbprint(string value)
        {
            string normalized = Normalize(value);
            return normalized.Length >= 32 && Regex.IsMatch(normalized, "^[0-9A-F]+$");
        }

        /// <summary>
        /// Strips every non-hex character and uppercases the rest; for example, 'ab cd:12' becomes
        /// 'ABCD12'. Blank input gives an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? ""
                : Regex.Replace(value, "[^0-9a-fA-F]", "").ToUpperInvariant();
        }

        /// <summary>
        /// Unlike Normalize, letters beyond A-F are kept, so 'ab-cd:gh' becomes 'ABCDGH'. Blank
        /// input gives an empty string.
        /// </summary>
        private static string NormalizeIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses the order of two-character pairs without changing each pair, turning '0A1B2C'
        /// into '2C1B0A'. Blank or odd-length input gives an empty string.
        /// </summary>
        private static string ReverseHexPairs(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length % 2 != 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = value.Length - 2; i >= 0; i -= 2)
            {
                sb.Append(value[i]);
                sb.Append(value[i + 1]);
            }

            return sb.ToString();
        }
    }
}
