/*
 * Tests signing against a SoftHSM2 token that SoftHsmCard creates once per test class. Worker
 * drives the worker's Run loop in process, sending each frame as a protected JSON line on
 * Console.In and collecting the answer lines from Console.Out. The tests cover scanning, PIN
 * validation and batch signing, starting the real executable with the worker flag under Mono, and
 * signing from the certificate store in WindowsStore mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DesktopPdfSigner;
using DesktopPdfSigner.DTO.PDFSignDTO;
using DesktopPdfSigner.Infrastructure;
using DesktopPdfSigner.Signing;
using Newtonsoft.Json;
using Xunit;

namespace VelriTia.Tests
{
    /// <summary>stubs/softhsm-card.sh ile bu test koşusuna ait bir SoftHSM2 kartı.</summary>
    public sealed class SoftHsmCard
    {
        public const string Label = "VELRITIA";
        public const string Pin = "1234";

        public SoftHsmCard()
        {
            string dir = Account.TempDir();
            // The script creates the token in a temporary directory, and SOFTHSM2_CONF points the
            // PKCS#11 library at the generated config.
            Account.Run("bash", Path.Combine(Account.Repo, "stubs", "softhsm-card.sh") + " " + dir + " " + Label + " " + Pin);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
        }

        /// <summary>App.config'teki SigningMode yerine profilin çalışma ayarı.</summary>
        public static Dictionary<string, string> Mode(string mode)
        {
            // Case-insensitive, like the default ExtraSettings that Account.KeyMode builds.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["SigningMode"] = mode };
        }
    }

    public class SigningTests : IClassFixture<SoftHsmCard>
    {
        /// <summary>
        /// Purpose string used to protect frames sent to the worker and to unprotect its answers.
        /// </summary>
        internal const string Purpose = "ValidatedSigningPipe.v1";

        /// <summary>Yardımcı işlemin Run döngüsünü, ana pencerenin gönderdiği çerçevelerle çalıştırır.</summary>
        internal static List<string> Worker(params ValidatedSigningWorker.Frame[] frames)
        {
            // The console streams are saved and restored in finally, so a failing worker run does
            // not leave Console redirected for later tests.
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var answers = new StringWriter();
            try
            {
                // One protected frame per line; the end of the string ends the worker's input,
                // which ends Run.
                Console.SetIn(new StringReader(string.Join("\n", frames.Select(f => ProtectedStore.Protect(JsonConvert.SerializeObject(f), Purpose)))));
                Console.SetOut(answers);
                ValidatedSigningWorker.Run();
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            // Splitting on both '\n' and '\r' and dropping empty entries gives one item per answer
            // line for either line ending.
            return answers.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        internal static ValidatedSigningWorker.Frame Frame(string command, PdfRequestDTO request)
        {
            return new ValidatedSigningWorker.Frame { Command = command, Request = request };
        }

        [Fact]
        public void WorkerScansValidatesAndSignsWithTheCard()
        {
            Account.KeyMode(5);
            string scan = Assert.Single(Worker(Frame("scan", new PdfRequestDTO())));
            Assert.StartsWith("cards:", scan);
            var card = Assert.Single(JsonConvert.DeserializeObject<List<CardInfo>>(ProtectedStore.Unprotect(scan.Substring(6), Purpose)));
            Assert.Equal("12345678901", card.TC);
            Assert.Equal("Test Imzaci", card.OwnerName);

            // A wrong PIN on validate is answered with "pin".
            Assert.Equal(new[] { "pin" }, Worker(Frame("validate", new PdfRequestDTO { DonglePassword = "9999", CertificateThumbprint = card.SerialNumber })));

            var session = new PdfRequestDTO { DonglePassword = SoftHsmCard.Pin, CertificateThumbprint = card.SerialNumber };
            var sign = new PdfRequestDTO { DonglePassword = SoftHsmCard.Pin, CertificateThumbprint = card.SerialNumber, id = "rapor-1", pdfContent = Account.Pdf("Rapor 1") };
            var other = new PdfRequestDTO { DonglePassword = "9999", CertificateThumbprint = card.SerialNumber, id = "rapor-2", pdfContent = Account.Pdf("Rapor 2") };
            // After a good validate, the sign with the right PIN gives "signed", while the sign
            // carrying a wrong PIN gives "error" and writes no file.
            Assert.Equal(new[] { "ready", "signed", "error" }, Worker(Frame("validate", session), Frame("sign", sign), Frame("sign", other)));
            Account.AssertSigned(File.ReadAllBytes(Path.Combine(SigningPaths.PdfDirectory, "rapor-1.pdf")));
            Assert.False(File.Exists(Path.Combine(SigningPaths.PdfDirectory, "rapor-2.pdf")));

            // Önbellekteki girişli oturum açıkken ikinci bir imzacı kartı yeniden okur.
            new DesktopPdfSigner.PdfSigner.PdfSigner().ValidatePin(session);
            Account.AssertSigned(new DesktopPdfSigner.PdfSigner.PdfSigner().SignPDF(session, Account.Pdf("Rapor 3")));
            // The cached card session is cleared so later tests start without a logged-in session.
            Pkcs11SignatureProvider.ClearSessionCache();
        }

        [Fact]
        public void ProgramRunsTheWorkerWhenStartedWithItsFlag()
        {
            // Yardımcı işlem VelriTia.exe.config'i okur; kart ayarları profilin çalışma ayarlarından gelir.
            var settings = SoftHsmCard.Mode("Pkcs11");
            settings["Pkcs11LibraryPath"] = "/usr/lib/softhsm/libsofthsm2.so";
            settings["Pkcs11TokenLabel"] = SoftHsmCard.Label;
            Account.KeyMode(5, settings: settings);
            // Runs VelriTia.exe from the test output directory under Mono; closing stdin after one
            // scan frame ends the worker, which must exit with 0.
            var info = new System.Diagnostics.ProcessStartInfo("mono", "VelriTia.exe --secure-sign-worker")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (var worker = System.Diagnostics.Process.Start(info))
            {
                worker.StandardInput.WriteLine(ProtectedStore.Protect(JsonConvert.SerializeObject(Frame("scan", new PdfRequestDTO())), Purpose));
                worker.StandardInput.Close();
                string answer = worker.StandardOutput.ReadLine();
                worker.WaitForExit();
                Assert.Equal(0, worker.ExitCode);
                Assert.Equal("12345678901", JsonConvert.DeserializeObject<List<CardInfo>>(ProtectedStore.Unprotect(answer.Substring(6), Purpose))[0].TC);
            }
        }

        [Fact]
        public void WindowsStoreModeSignsWithCertificateFromMonoStore()
        {
            string dir = Account.TempDir();
            string thumbprint = null;
            // Mono'nun deposu, private exponent'i kısa çıkan bazı RSA anahtarlarının (~1/60) private key'ini yükleyemiyor: anahtar yeniden üretilir.
            for (int attempt = 0; attempt < 5 && !WindowsCertificateSignatureProvider.ListUsableCertificates().Any(c => c.Thumbprint == thumbprint); attempt++)
            {
                // Self-signed certificate with a serialNumber subject and digitalSignature and
                // nonRepudiation key usage, exported as a legacy PKCS#12 and added to the user's
                // My store.
                Account.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=Depo\\ Imzaci/serialNumber=10987654321 -addext keyUsage=critical,digitalSignature,nonRepudiation -keyout "
                    + dir + "/k.pem -out " + dir + "/c.pem");
                Account.Run("openssl", "pkcs12 -export -legacy -passout pass:1234 -inkey " + dir + "/k.pem -in " + dir + "/c.pem -out " + dir + "/s.pfx");
                Account.Run("certmgr", "-add -c -p 1234 My " + dir + "/s.pfx");
                thumbprint = new X509Certificate2(dir + "/c.pem").Thumbprint;
            }
            Account.KeyMode(5, settings: SoftHsmCard.Mode("WindowsStore"));

            var signer = new DesktopPdfSigner.PdfSigner.PdfSigner();
            var request = new PdfRequestDTO { CertificateThumbprint = thumbprint, id = "depo" };
            // Store mode is validated and signed with no PIN in the request.
            signer.ValidatePin(request);
            Account.AssertSigned(signer.SignPDF(request, Account.Pdf("Depo raporu")));
            var certificate = WindowsCertificateSignatureProvider.FromSelector(thumbprint).Certificate;
            byte[] message = Account.Pdf("SHA-512");
            // A PKCS#1 signature from WindowsStoreExternalSignature with "SHA-512" must verify
            // with the certificate's public key.
            Assert.True(certificate.GetRSAPublicKey().VerifyData(message, new WindowsStoreExternalSignature(certificate, "SHA-512").Sign(message),
                System.Security.Cryptography.HashAlgorithmName.SHA512, System.Security.Cryptography.RSASignaturePadding.Pkcs1));

            Account.KeyMode(5, settings: SoftHsmCard.Mode("Esya"));
            // In Esya mode, SignPDF throws InvalidOperationException with a message containing
            // "ESYA".
            Assert.Contains("ESYA", Assert.Throws<InvalidOperationException>(() => new DesktopPdfSigner.PdfSigner.PdfSigner().SignPDF(request, Account.Pdf("x"))).Message);
        }
    }
}
