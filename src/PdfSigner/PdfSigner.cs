/*
 * Signs PDF bytes with a detached CMS signature through iTextSharp, using a certificate and signer
 * from the Windows certificate store or a PKCS#11 token as the configured signing mode dictates.
 * SignPDF first calls SelectSignature, which resolves a provider or reuses the one cached on the
 * instance. It then builds the certificate chain, converts it to BouncyCastle form, stamps the PDF
 * into a memory stream and runs SignDetached under a static lock. ValidatePin runs the same
 * selection and can sign random bytes as a key check. Settings come through Read.FromConfig, which
 * combines the runtime configuration with app.config.
 */
using DesktopPdfSigner.DTO.PDFSignDTO;
using DesktopPdfSigner.Infrastructure;
using DesktopPdfSigner.Signing;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Threading.Tasks;

namespace DesktopPdfSigner.PdfSigner
{
    public class PdfSigner
    {
        /// <summary>
        /// Static, so it serializes SignDetached, and with it every external signing call made
        /// through SignPDF, across all PdfSigner instances.
        /// </summary>
        private static object lockSign = new object();
        private static object lockToken = new object();
        /// <summary>
        /// These three fields are static and shared by every instance. SignPDF overwrites them on
        /// each call, setting crl and ocsp to null and crlList to a new empty list, before handing
        /// them to SignDetached.
        /// </summary>
        public static ICrlClient crl;
        public static List<ICrlClient> crlList;
        public static OcspClientBouncyCastle ocsp;
        /// <summary>
        /// Per-instance cache of the last resolved provider and the key it was built for.
        /// SelectSignature reuses the provider only while a freshly built key is ordinally equal,
        /// so repeated signing with unchanged settings skips ResolveSignatureProvider.
        /// </summary>
        private ISignatureProvider _cachedSignatureProvider;
        private string _cachedSignatureProviderKey;

        public PdfSigner()
        {
            WriteLog("SigningMode=" + SigningSettings.Mode + " - ESYA lisans yukleme yok");
        }

        /// <summary>
        /// Any exception thrown by the logger is swallowed, so a logging failure never aborts
        /// signing.
        /// </summary>
        private void WriteLog(string message)
        {
            try
            {
                AppLogger.Info("[PdfSigner] " + message);
            }
            catch { }
        }

        /// <summary>
        /// Builds the chain with X509Chain, adding the signing certificate to the extra store. The
        /// result of Build is not checked; whatever elements were assembled, leaf first, are copied
        /// in order into the returned array.
        /// </summary>
        private X509Certificate2[] generateCertificateChain(X509Certificate2 signingCertificate)
        {
            X509Chain x509Chain = new X509Chain();
            x509Chain.ChainPolicy.ExtraStore.Add(signingCertificate);
            x509Chain.Build(signingCertificate);

            X509Certificate2[] certificateChain = new X509Certificate2[x509Chain.ChainElements.Count];

            int i = 0;
            foreach (X509ChainElement element in x509Chain.ChainElements)
            {
                certificateChain[i++] = element.Certificate;
            }

            return certificateChain;
        }

        /// <summary>
        /// Runs the same selection as SignPDF and fills the instance cache. In WindowsStore or Auto
        /// mode it also signs 32 random bytes, so a private key that cannot be used throws here. In
        /// Pkcs11 mode only the selection runs.
        /// </summary>
        public void ValidatePin(PdfRequestDTO request)
        {
            SelectSignature(request, out var certificate, out var externalSignature);

            if (SigningSettings.UseWindowsStore || SigningSettings.UseAuto)
            {
                byte[] testMessage = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(testMessage);
                }

                externalSignature.Sign(testMessage);
            }
        }

        public byte[] SignPDF(PdfRequestDTO request, byte[] PDFContent)
        {
            // The trace and log lines use request?.id because they run before the null checks
            // below. PDFContent is checked first, so when both are null the ArgumentNullException
            // names PDFContent.
            WriteLog("SignPDF basladi - ID: " + request?.id);
            WriteLog("PDF boyutu: " + (PDFContent != null ? PDFContent.Length : 0) + " bytes");
            SignWorkerTrace.Mark("PDF_SIGN_START", "ID=" + request?.id + " PdfBytes=" + (PDFContent != null ? PDFContent.Length : 0));
            if (PDFContent == null) throw new ArgumentNullException(nameof(PDFContent));
            if (request == null)
            {
                WriteLog("HATA: request null");
                throw new ArgumentNullException(nameof(request));
            }

            try
            {
                WriteLog("Sertifika seciliyor...");
                SignWorkerTrace.Mark("SELECT_SIGNATURE_START", request?.id);
                SelectSignature(request, out var certificate, out var externalSignature);
                SignWorkerTrace.Mark("SELECT_SIGNATURE_DONE", certificate?.Subject ?? "null");
                WriteLog("Sertifika secildi: " + (certificate?.Subject ?? "null"));

                WriteLog("Sertifika zinciri olusturuluyor...");
                SignWorkerTrace.Mark("CHAIN_START", request?.id);
                var x509Certificates = generateCertificateChain(certificate);
                SignWorkerTrace.Mark("CHAIN_DONE", "Count=" + (x509Certificates != null ? x509Certificates.Length : 0));
                WriteLog("Zincir olusturuldu: " + (x509Certificates != null ? x509Certificates.Length : 0) + " sertifika");

                var bouncyChain = chainToBouncyCastle(x509Certificates);
                SignWorkerTrace.Mark("BOUNCY_CHAIN_DONE", "Count=" + (bouncyChain == null ? 0 : bouncyChain.Count));
                WriteLog("BouncyCastle zinciri olusturuldu");
                WriteLog("OCSP ve CRL devre disi; SignDetached bekleme yapmamasi icin yalnizca PDF imzasi gomulecek.");
                // Resetting the shared static fields here, together with the empty crlList below,
                // means no OCSP client and no CRL clients reach SignDetached, so no revocation
                // data is fetched or embedded.
                ocsp = null;
                crl = null;

                WriteLog("PDF okunuyor...");
                SignWorkerTrace.Mark("PDF_READER_START", request?.id);
                PdfReader pdfReader = new PdfReader(PDFContent);
                SignWorkerTrace.Mark("PDF_READER_DONE", request?.id);
                WriteLog("PDF okundu");

                WriteLog("PdfStamper olusturuluyor...");
                SignWorkerTrace.Mark("PDF_STAMPER_START", request?.id);
                MemoryStream memoryStream = new MemoryStream(); // Memory'de tutalım
                // Writes the signed output to the in-memory stream. The null character keeps the
                // source PDF version, and without the append flag iText writes a full new copy
                // rather than an incremental update.
                PdfStamper pdfStamper = PdfStamper.CreateSignature(pdfReader, memoryStream, '\0');

                PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;

                crlList = new List<ICrlClient>();
                SignWorkerTrace.Mark("PDF_STAMPER_DONE", request?.id);
                WriteLog("PdfStamper olusturuldu. Output=MemoryStream");

                try
                {
                    if (signatureAppearance == null)
                        WriteLog("UYARI: signatureAppearance null");
                    if (externalSignature == null)
                        WriteLog("UYARI: externalSignature null");
                    if (bouncyChain == null || bouncyChain.Count == 0)
                    {
                        WriteLog("UYARI: bouncyChain null veya bos");
                        bouncyChain = new List<X509Certificate>(); // Boş list ile devam et
                    }

                    WriteLog("SignDetached cagiriliyor. EstimatedSize=" + 32768);
                    SignWorkerTrace.Mark("SIGNDETACHED_START", "EstimatedSize=" + 32768);
                    // SignDetached hashes the reserved byte ranges and calls
                    // externalSignature.Sign. The static lock lets only one thread at a time do
                    // this.
                    lock (lockSign)
                    {
                        // 32768 bytes are reserved in the signature field for the CMS container.
                        // The null argument is the timestamp client, so no timestamp is added.
                        MakeSignature.SignDetached(signatureAppearance, externalSignature, bouncyChain, crlList, ocsp, null, 32768, CryptoStandard.Cms);
                    }
                    SignWorkerTrace.Mark("SIGNDETACHED_DONE", request?.id);
                    WriteLog("SignDetached tamamlandi");
                }
                catch (Exception signEx)
                {
                    // On a signing failure the reader and stream are closed here and the exception
                    // is rethrown. The outer catch then traces and logs it a second time.
                    SignWorkerTrace.Mark("SIGNDETACHED_ERROR", signEx.GetType().Name + ": " + signEx.Message);
                    WriteLog("SignDetached HATA: " + signEx.Message);
                    WriteLog("StackTrace: " + signEx.StackTrace);
                    pdfReader.Close();
                    memoryStream.Close();
                    throw;
                }

                // The stamper is closed before the reader, and the bytes are read from
                // memoryStream only afterwards. MemoryStream.ToArray still returns the contents
                // even after the stream has been closed.
                pdfStamper.Close();
                SignWorkerTrace.Mark("PDF_STAMPER_CLOSE_DONE", request?.id);
                pdfReader.Close();
                WriteLog("PdfStamper kapatildi");

                var signedPdf = memoryStream.ToArray();
                memoryStream.Close();
                SignWorkerTrace.Mark("PDF_SIGN_DONE", "SignedBytes=" + signedPdf.Length);
                WriteLog("Imzali PDF boyutu: " + signedPdf.Length + " bytes");
                return signedPdf;
            }
            catch (Exception ex)
            {
                // Every failure, including those from SelectSignature, is traced and logged, then
                // rethrown unchanged with its original stack.
                SignWorkerTrace.Mark("PDF_SIGN_ERROR", ex.GetType().Name + ": " + ex.Message);
                WriteLog("SignPDF GENEL HATA: " + ex.Message);
                WriteLog("StackTrace: " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Hata asamasini yalnizca yerel log'a yazar; masaustu imzalama akisini bloklamaz.
        /// </summary>
        public static Task PostErrorAsync(string phase, string ignoredDetail)
        {
            // Writes only the phase to the warning log. ignoredDetail is not used, and an already
            // completed task is returned, so awaiting it never waits.
            AppLogger.Warn("İmza aşaması tamamlanamadı: " + phase);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Re-parses each certificate's DER bytes with BouncyCastle, keeping the array order.
        /// </summary>
        private static ICollection<X509Certificate> chainToBouncyCastle(X509Certificate2[] chain)
        {
            X509CertificateParser cp = new X509CertificateParser();
            ICollection<X509Certificate> bouncyList = new List<X509Certificate>();
            foreach (X509Certificate2 cert in chain)
            {
                bouncyList.Add(cp.ReadCertificate(cert.RawData));
            }

            return bouncyList;
        }

        /// <summary>
        /// Chooses the certificate selector, then the provider, and returns the provider's
        /// certificate and signer through the out parameters. On failure it logs, clears both and
        /// rethrows.
        /// </summary>
        private void SelectSignature(PdfRequestDTO request, out X509Certificate2 certificate, out IExternalSignature externalSignature)
        {
            WriteLog("SelectSignature basladi - Mode: " + SigningSettings.Mode + " Slot: " + request.slot);
            
            try
            {
                // The first non-blank value wins and is trimmed. For example, with blank request
                // and settings thumbprints and no Pkcs11CertificateThumbprint configured, a
                // Pkcs11CertificateLabel of ' Sign1 ' yields 'Sign1' even if request.slot is set.
                string certificateSelector = FirstNonEmpty(
                    request.CertificateThumbprint,
                    SigningSettings.CertificateThumbprint,
                    Read.FromConfig("Pkcs11CertificateThumbprint"),
                    Read.FromConfig("Pkcs11CertificateLabel"),
                    Read.FromConfig("Pkcs11CertificateId"),
                    request.slot);

                // The key is rebuilt on every call from the mode, the selector, the request values
                // and the current PKCS#11 config, so a change in any of them forces a new
                // provider.
                string cacheKey = BuildProviderCacheKey(request, certificateSelector, SigningSettings.Mode);
                ISignatureProvider provider;
                if (_cachedSignatureProvider != null && string.Equals(_cachedSignatureProviderKey, cacheKey, StringComparison.Ordinal))
                {
                    WriteLog("Ayni toplu imza provider cache kullaniliyor.");
                    provider = _cachedSignatureProvider;
                }
                else
                {
                    provider = ResolveSignatureProvider(request, certificateSelector, SigningSettings.Mode);
                    _cachedSignatureProvider = provider;
                    _cachedSignatureProviderKey = cacheKey;
                    WriteLog("Imza provider cache yenilendi.");
                }

                certificate = provider.Certificate;
                externalSignature = provider.ExternalSignature;
                WriteLog("SelectSignature tamamlandi - Sertifika: " + WindowsCertificateSignatureProvider.FormatCertificate(certificate));
            }
            catch (Exception ex)
            {
                WriteLog("SelectSignature HATA: " + ex.Message);
                WriteLog("StackTrace: " + ex.StackTrace);
                certificate = null;
                externalSignature = null;
                throw;
            }
        }

        /// <summary>
        /// The mode decides which paths run, ignoring case. Auto tries the Windows store and then
        /// PKCS#11, WindowsStore tries only the store, and Pkcs11 or a blank mode tries only
        /// PKCS#11. The value checked first always throws, and any other value reaches the final
        /// throw.
        /// </summary>
        private ISignatureProvider ResolveSignatureProvider(PdfRequestDTO request, string certificateSelector, string signingMode)
        {
            if (IsMode(signingMode, "Esya"))
            {
                throw new InvalidOperationException("ESYA imza modu iptal edildi. SigningMode=Pkcs11 veya WindowsStore kullanin.");
            }

            bool preferWindowsStore = IsMode(signingMode, "WindowsStore") || IsMode(signingMode, "Auto");
            bool preferPkcs11 = IsMode(signingMode, "Pkcs11") || IsMode(signingMode, "Auto") || string.IsNullOrWhiteSpace(signingMode);
            Exception windowsStoreError = null;

            if (preferWindowsStore)
            {
                try
                {
                    WriteLog("Windows Store imza provider'i deneniyor...");
                    return WindowsCertificateSignatureProvider.FromSelector(certificateSelector);
                }
                catch (Exception ex)
                {
                    windowsStoreError = ex;
                    WriteLog("Windows Store imza yolu kullanilamadi: " + ex.Message);
                    // Only in Auto mode does a store failure fall through to PKCS#11. In
                    // WindowsStore mode the original exception is rethrown.
                    if (IsMode(signingMode, "WindowsStore"))
                    {
                        throw;
                    }
                }
            }

            if (preferPkcs11)
            {
                try
                {
                    string pkcs11SlotSelector = Read.FromConfig("Pkcs11Slot");
                    WriteLog("PKCS#11 imza provider'i seciliyor. Selector=" + Safe(certificateSelector) + " SlotSelector=" + Safe(pkcs11SlotSelector));
                    return Pkcs11SignatureProvider.FromOptions(
                        request.DonglePassword,
                        certificateSelector,
                        Read.FromConfig("Pkcs11LibraryPath"),
                        Read.FromConfig("Pkcs11TokenLabel"),
                        pkcs11SlotSelector);
                }
                catch (Exception ex)
                {
                    // In Auto mode both errors are reported in one message, with the PKCS#11
                    // exception as the inner exception.
                    if (windowsStoreError != null)
                    {
                        throw new InvalidOperationException("Windows Store ve PKCS#11 imza yollari kullanilamadi. Windows Store: " + windowsStoreError.Message + " | PKCS#11: " + ex.Message, ex);
                    }
                    throw;
                }
            }

            throw new InvalidOperationException("Gecersiz SigningMode degeri: " + signingMode);
        }

        private static bool IsMode(string signingMode, string expected)
        {
            return string.Equals(signingMode, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for a non-blank value whose trimmed characters all pass char.IsDigit, which
        /// also accepts non-ASCII decimal digits. For example, ' 12 ' passes and '1a' does not.
        /// </summary>
        private static bool IsNumericIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            for (int index = 0; index < normalized.Length; index++)
            {
                if (!char.IsDigit(normalized[index]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first non-null, non-whitespace value, trimmed. Returns null when there is
        /// none or when the array itself is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        private static string BuildProviderCacheKey(PdfRequestDTO request, string certificateSelector, string signingMode)
        {
            // Joins seven parts with '|', writing blank parts as empty strings. For example, mode
            // Pkcs11 and selector ABC with nothing else set gives 'Pkcs11|ABC|||||'.
            return string.Join("|", new[]
            {
                signingMode ?? string.Empty,
                certificateSelector ?? string.Empty,
                request?.CertificateThumbprint ?? string.Empty,
                request?.slot ?? string.Empty,
                Read.FromConfig("Pkcs11LibraryPath") ?? string.Empty,
                Read.FromConfig("Pkcs11TokenLabel") ?? string.Empty,
                Read.FromConfig("Pkcs11Slot") ?? string.Empty
            });
        }

        /// <summary>
        /// Used in log text so that blank values appear as '(empty)'.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(empty)" : value;
        }

        public static class Read
        {
            public static string FromConfig(string key)
            {
                // The app.config value is passed as the fallback argument to
                // RuntimeSiteConfig.GetSetting, and each call reads both again.
                return RuntimeSiteConfig.GetSetting(key, ConfigurationManager.AppSettings.Get(key));
            }
        }
    }
}
