/*
 * Runs the main window's network jobs end to end against a Python stub server that each test
 * instance starts: key login, e-mail login, reading queues, signing a batch through the worker,
 * receipts, upload and notification, and error reporting. The constructor starts the server on two
 * free loopback ports and waits until the portal port accepts connections. It then builds a
 * BireyselImzaApi whose ApiTransport sends portal-host requests to that port through
 * PortalForwarder. KeyLogin and DetayLogin save the site config and session as the window does, so
 * later calls that read RuntimeSiteConfig or SessionManager see the logged-in account. Dispose
 * stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DesktopPdfSigner;
using DesktopPdfSigner.DTO.PDFSignDTO;
using DesktopPdfSigner.Infrastructure;
using DesktopPdfSigner.Signing;
using Newtonsoft.Json;
using Xunit;

namespace VelriTia.Tests
{
    /// <summary>
    /// Ana pencerenin işleri, stubs/server ile: her test kendi sunucusunu başlatır.
    /// Portal (https://signing-portal.example) istekleri ApiTransport'a verilen işleyiciyle sunucunun HTTP portuna gider.
    /// </summary>
    public sealed class ApiJobTests : IClassFixture<SoftHsmCard>, IDisposable
    {
        /// <summary>
        /// Key the stub data accepts for this profile; the first test sends a different key and
        /// expects HTTP 401.
        /// </summary>
        private const string ProfileKey = "d1b37001af73a5647eac2cbfd457369626d89c87";
        private readonly Process server;
        /// <summary>
        /// Passed to the server as --store; uploaded PDFs land here, and the batch test reads them
        /// back.
        /// </summary>
        private readonly string store = Account.TempDir();
        /// <summary>
        /// sitePort goes into each key's site_url, while portalPort is the --detay-http port that
        /// PortalForwarder rewrites portal requests to.
        /// </summary>
        private readonly int sitePort = FreePort(), portalPort = FreePort();
        private readonly BireyselImzaApi api;

        public ApiJobTests()
        {
            string folder = Path.Combine(Account.Repo, "stubs", "server");
            server = Process.Start(new ProcessStartInfo("python3", string.Join(" ", Path.Combine(folder, "server.py"),
                "--data", Path.Combine(folder, "data.json"), "--port", sitePort, "--detay-http", portalPort, "--store", store))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The empty handlers and the Begin...ReadLine calls drain the redirected output and
            // error streams, so the server is not stalled by a full pipe.
            server.OutputDataReceived += delegate { };
            server.ErrorDataReceived += delegate { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Polls the portal port up to 101 times, sleeping 100 ms after each failure; once i
            // reaches 100 the exception filter no longer matches and the SocketException fails the
            // test.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", portalPort)) break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
            api = new BireyselImzaApi(new ApiTransport(new PortalForwarder(portalPort)));
        }

        public void Dispose()
        {
            // The client is disposed first, then the server is killed only if it is still running.
            api.Dispose();
            if (!server.HasExited) server.Kill();
            server.Dispose();
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port; the listener is stopped so the
        /// server can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Handler in front of HttpClientHandler that redirects requests for the portal host to the
        /// local stub.
        /// </summary>
        private sealed class PortalForwarder : DelegatingHandler
        {
            private readonly int port;
            public PortalForwarder(int port) : base(new HttpClientHandler()) { this.port = port; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri.Host == "signing-portal.example")
                    request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>Key ile giriş ve oturumun kaydı, pencerenin yaptığı gibi.</summary>
        private string KeyLogin()
        {
            var result = api.LoginWithKeyAsync("{\"site_url\":\"http://127.0.0.1:" + sitePort + "\",\"api_key\":\"" + ProfileKey + "\",\"user_id\":1}").Result;
            Assert.True(result.Success, result.Message);
            // AuthMode is copied from the current site config, so the saved session matches the
            // mode that login left active.
            SessionManager.SaveSession(new SessionManager.SessionData
            {
                Token = result.Token, UserId = result.UserId, UserName = result.UserName, Email = result.Email, TC = result.TC,
                EImzaSerino = result.EImzaSerino, ApiKey = result.ApiKey, BaseUrl = result.BaseUrl, ApiBaseUrl = result.ApiBaseUrl,
                AuthMode = RuntimeSiteConfig.Current.AuthMode
            });
            return result.Token;
        }

        /// <summary>E-posta ile giriş: Detay site ayarı ve oturum, pencerenin yaptığı gibi.</summary>
        private string DetayLogin()
        {
            var result = api.LoginDetayAsync("ayse@example.com", "Imza-Test-1", CancellationToken.None).Result;
            Assert.True(result.Success, result.Message);
            // The site config is pointed at DetayBase with AuthMode "DetayIndividual" before the
            // session is saved, so later queue and download calls take the portal path.
            RuntimeSiteConfig.SaveConfig(new RuntimeSiteConfig.SiteConfigData
            {
                Website = BireyselImzaApi.DetayBase + "/", ApiBaseUrl = BireyselImzaApi.DetayBase + "/api", SiteUrl = BireyselImzaApi.DetayBase + "/",
                AuthMode = "DetayIndividual", UserId = result.UserId.ToString(), UserEmail = result.Email, UserName = result.UserName
            });
            SessionManager.SaveSession(new SessionManager.SessionData
            {
                AuthMode = "DetayIndividual", Token = result.Token, UserId = result.UserId, UserName = result.UserName,
                Email = result.Email, BaseUrl = result.BaseUrl, ApiBaseUrl = result.ApiBaseUrl
            });
            return result.Token;
        }

        private List<BelgeItem> Queue(string token)
        {
            // Clearing the cache makes every Queue call ask the server; without it, assertions
            // after a state change could see an earlier list.
            api.ClearCachedQueues();
            var result = api.GetBelgelerAsync(token).Result;
            Assert.True(result.Success, result.Message);
            return result.Belgeler;
        }

        [Fact]
        public void KeyLoginVerifiesTheProfileAndReadsTheQueue()
        {
            // A wrong api_key is refused with an HTTP 401 message, and a key that is not JSON
            // fails without a response.
            var refused = api.LoginWithKeyAsync("{\"site_url\":\"http://127.0.0.1:" + sitePort + "\",\"api_key\":\"yanlis\",\"user_id\":1}").Result;
            Assert.False(refused.Success);
            Assert.Contains("HTTP 401", refused.Message);
            Assert.False(api.LoginWithKeyAsync("bozuk").Result.Success);

            string token = KeyLogin();
            Assert.True(api.VerifyTokenAsync(token).Result);
            Assert.Equal("7fa3737be86e3a530f3a9fa04a362ae9491258b6", RuntimeSiteConfig.DesktopApiKey);
            // A company key containing a space is refused with ApiFailure, while a wrong company
            // key reaches the server and comes back as HTTP 401.
            Assert.Throws<ApiFailure>(() => RuntimeSiteConfig.WithCompanyKey(RuntimeSiteConfig.Current, "iki parca"));
            Assert.Contains("HTTP 401", api.LoginWithSiteConfigAsync(RuntimeSiteConfig.WithCompanyKey(RuntimeSiteConfig.Current, "yanlis-firma")).Result.Message);
            Assert.True(api.RegisterSerialAsync(token, "KART-SERI", "Test Imzaci", "", "").Result);
            // An empty company key logs in again and returns the serial registered just above.
            var again = api.LoginWithSiteConfigAsync(RuntimeSiteConfig.WithCompanyKey(RuntimeSiteConfig.Current, "")).Result;
            Assert.True(again.Success, again.Message);
            Assert.Equal("KART-SERI", again.EImzaSerino);
            // KeyLogin is repeated so the token and saved session come from a key login before the
            // queue is read.
            token = KeyLogin();
            Assert.Equal(new[] { 5001, 5002 }, Queue(token).ConvertAll(r => r.FormId));
            // The queue holds forms 5001 and 5002, and the failed list holds only 5003.
            Assert.Equal(5003, Assert.Single(api.GetImzaHataliBelgelerAsync(token).Result.Belgeler).FormId);

            Assert.True(api.LogoutAsync(token).Result);
            Assert.False(api.VerifyTokenAsync(token).Result);
            // The cache is cleared so the 401 comes from the server after logout, not from an
            // earlier cached queue.
            api.ClearCachedQueues();
            Assert.Equal(401, api.GetBelgelerAsync(token).Result.Status);
        }

        [Fact]
        public void EmailLoginReadsThePortalQueue()
        {
            // A blank e-mail is answered with the required-fields message.
            Assert.Equal("E-posta ve parola gerekli.", api.LoginDetayAsync(" ", "x", CancellationToken.None).Result.Message);
            Assert.False(api.LoginDetayAsync("ayse@example.com", "yanlis", CancellationToken.None).Result.Success);

            string token = DetayLogin();
            Assert.True(api.VerifyTokenAsync(token).Result);
            var report = Assert.Single(Queue(token));
            Assert.Equal(7001, report.FormId);
            // Each portal report is tagged with the current SigningPaths.Scope.
            Assert.Equal(SigningPaths.Scope, report.OwnerScope);
            // The downloaded portal PDF must begin with the five ASCII bytes "%PDF-".
            Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(api.DownloadDetayPdfAsync(token, report, CancellationToken.None).Result, 0, 5));
        }

        [Fact]
        public void SignedBatchIsFinishedFromPendingReceiptsAndLeavesTheQueue()
        {
            string token = KeyLogin();
            // Each scan answer is "cards:" followed by a protected JSON card list; Substring(6)
            // drops that prefix before unprotecting.
            var scan = SigningTests.Worker(SigningTests.Frame("scan", new PdfRequestDTO()));
            var card = JsonConvert.DeserializeObject<List<CardInfo>>(ProtectedStore.Unprotect(scan[0].Substring(6), SigningTests.Purpose))[0];
            var receipts = new ReceiptStore();
            // The frames are one validate followed by one sign per report, all in a single worker
            // run, so one PIN login serves the whole batch.
            var frames = new List<ValidatedSigningWorker.Frame> { SigningTests.Frame("validate", new PdfRequestDTO { DonglePassword = SoftHsmCard.Pin, CertificateThumbprint = card.SerialNumber }) };
            var reports = Queue(token);
            foreach (var report in reports)
            {
                byte[] pdf;
                // Each PDF is fetched from report.Path on the site with the desktop key and token,
                // as the window downloads before signing.
                using (var transport = new ApiTransport())
                using (var response = transport.SendAsync(RuntimeSiteConfig.Website, report.Path, RuntimeSiteConfig.DesktopApiKey, token, HttpMethod.Get, null, CancellationToken.None).Result)
                    pdf = response.Content.ReadAsByteArrayAsync().Result;
                frames.Add(SigningTests.Frame("sign", new PdfRequestDTO { DonglePassword = SoftHsmCard.Pin, CertificateThumbprint = card.SerialNumber, pdfContent = pdf, id = "r" + report.Id, type = report.Type }));
            }
            // One answer per frame: "ready" for validate, then "signed" for each of the two queued
            // reports.
            Assert.Equal(new[] { "ready", "signed", "signed" }, SigningTests.Worker(frames.ToArray()));
            foreach (var report in reports)
                receipts.Signed(report, card.SerialNumber, Path.Combine(SigningPaths.PdfDirectory, "r" + report.Id + ".pdf"));

            // A new ReceiptStore reads the receipts back from disk, so pending work is found
            // without the in-memory store.
            var pending = new ReceiptStore().Pending();
            Assert.Equal(2, pending.Count);
            // Notifying before the upload fails; .Result wraps the error in AggregateException.
            Assert.Throws<AggregateException>(() => api.ImzalandiAsync(token, pending[0].Report.FormId, pending[0].Report.Type).Result);
            foreach (var receipt in pending)
            {
                Assert.True(api.UploadSignedPdfAsync(token, receipt.Path, receipt.Report, CancellationToken.None).Result.Success);
                // Each flag is saved right after its step, so the stored receipt records how far
                // that report got.
                receipt.Uploaded = true;
                receipts.Save(receipt.Report, receipt);
                Assert.True(api.ImzalandiAsync(token, receipt.Report.FormId, receipt.Report.Type).Result);
                receipt.Notified = true;
                receipts.Save(receipt.Report, receipt);
            }
            // With both flags set no receipt is pending, and the signed forms have left the server
            // queue.
            Assert.Empty(receipts.Pending());
            Assert.Empty(Queue(token));
            // The PDFs the server stored for both forms must carry one signature that covers the
            // whole document.
            Account.AssertSigned(File.ReadAllBytes(Path.Combine(store, "5001-0.pdf")));
            Account.AssertSigned(File.ReadAllBytes(Path.Combine(store, "5002-1.pdf")));
        }

        [Fact]
        public void FailedReportsAreReportedInBothModes()
        {
            string token = KeyLogin();
            // Marking 5001 as failed removes it from the waiting queue and raises the failed list
            // from one item (5003) to two.
            Assert.True(api.ImzaHataliAsync(token, 5001, 0, "sign_error").Result);
            Assert.Equal(new[] { 5002 }, Queue(token).ConvertAll(r => r.FormId));
            api.ClearCachedQueues();
            Assert.Equal(2, api.GetImzaHataliBelgelerAsync(token).Result.Belgeler.Count);

            token = DetayLogin();
            var report = Assert.Single(Queue(token));
            // A portal report starts as "waiting"; "error" moves it out of the queue, leaving
            // 7002, and "retry" sets it back to "waiting".
            Assert.Equal("waiting", (string)api.DetayReportActionAsync(token, report, "status", CancellationToken.None).Result["status"]);
            api.DetayReportActionAsync(token, report, "error", CancellationToken.None).Wait();
            Assert.Equal(7002, Assert.Single(Queue(token)).FormId);
            api.DetayReportActionAsync(token, report, "retry", CancellationToken.None).Wait();
            Assert.Equal("waiting", (string)api.DetayReportActionAsync(token, report, "status", CancellationToken.None).Result["status"]);
        }
    }
}
