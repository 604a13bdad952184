/*
 * Checks parsing and local state without a server: reading site keys, filtering queues by owner
 * and status, resolving URLs and checking secrets, storing profiles, keeping receipts tied to
 * their file, and counting signature history. The tests write through the program's own config,
 * session and profile files, so each one first sets its state with Account.KeyMode or by removing
 * old profiles.
 */
using System;
using System.IO;
using System.Text;
using DesktopPdfSigner;
using DesktopPdfSigner.Data;
using DesktopPdfSigner.Infrastructure;
using Xunit;

namespace VelriTia.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ParseKeyReadsPlainAndBase64Keys()
        {
            string json = "{\"site_url\":\"firma.example\",\"api_key\":\"pk-1\",\"user_id\":\"7\",\"full_name\":\"Ayşe Yılmaz\"}";
            // The same key is parsed as raw JSON and as Base64 of its UTF-8 bytes; both forms must
            // give the same config.
            foreach (string key in new[] { json, Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) })
            {
                var config = RuntimeSiteConfig.ParseKey(key);
                Assert.Equal("https://firma.example/", config.Website);
                Assert.Equal("https://firma.example/api", config.ApiBaseUrl);
                Assert.Equal("pk-1", config.ApiKey);
                Assert.Equal("7", config.UserId);
                Assert.Equal("Ayşe Yılmaz", config.UserName);
            }
            Assert.Throws<ArgumentException>(() => RuntimeSiteConfig.ParseKey(" "));

            // desktop_user_id is inserted next to user_id; DesktopUserId reads the new field while
            // GetSetting("user_id") still returns 7.
            RuntimeSiteConfig.ApplyKey(json.Replace("\"user_id\"", "\"desktop_user_id\":\"12\",\"user_id\""));
            Assert.Equal("12", RuntimeSiteConfig.DesktopUserId);
            Assert.Equal("7", RuntimeSiteConfig.GetSetting("user_id"));
        }

        [Fact]
        public void ParseQueueKeepsOwnWaitingReportsAndRefusesAnotherUsers()
        {
            string own = "{\"id\":1,\"user_id\":5,\"form_id\":10,\"type\":0,\"path\":\"http://site/a.pdf\",\"imza_record_status\":0}";
            string failed = "{\"id\":2,\"user_id\":5,\"form_id\":11,\"type\":0,\"path\":\"http://site/b.pdf\",\"imza_record_status\":3}";
            // The third argument selects a status: 0 keeps only the waiting report (form 10), and
            // 3 keeps only the failed one (form 11).
            var waiting = BireyselImzaApi.ParseQueue("[" + own + "," + failed + "]", 5, 0);
            Assert.Equal(10, Assert.Single(waiting.Belgeler).FormId);
            // Both a bare array and an object with a "data" array are accepted, and "0" gives an
            // empty list.
            Assert.Equal(11, Assert.Single(BireyselImzaApi.ParseQueue("{\"data\":[" + own + "," + failed + "]}", 5, 3).Belgeler).FormId);
            Assert.Empty(BireyselImzaApi.ParseQueue("0", 5, 0).Belgeler);

            string other = own.Replace("\"user_id\":5", "\"user_id\":6");
            // A report owned by another user, or with no user_id, makes the whole parse fail
            // instead of being dropped; an unsuccessful response fails too.
            Assert.Throws<ApiFailure>(() => BireyselImzaApi.ParseQueue("[" + own + "," + other + "]", 5, 0));
            Assert.Throws<ApiFailure>(() => BireyselImzaApi.ParseQueue("[" + own.Replace("\"user_id\":5,", "") + "]", 5, 0));
            Assert.Throws<ApiFailure>(() => BireyselImzaApi.ParseQueue("{\"success\":false}", 5, 0));
        }

        [Fact]
        public void ApiTransportKeepsRequestsOnTheSiteAndSecretsClean()
        {
            // A relative path is joined to the site base.
            Assert.Equal("http://127.0.0.1:8765/api/imzalandi/1/0", ApiTransport.Resolve("http://127.0.0.1:8765/", "api/imzalandi/1/0").AbsoluteUri);
            Assert.Equal("https://signing-portal.example/api/x", BireyselImzaApi.ResolveDetay("https://signing-portal.example/api/x").AbsoluteUri);
            // An absolute URL on another port is refused, so requests stay on the configured site.
            Assert.Throws<ApiFailure>(() => ApiTransport.Resolve("http://127.0.0.1:8765/", "http://127.0.0.1:8766/api"));
            // A host that only starts with the portal host is refused, and so is a URL whose query
            // holds the secret given as the second argument.
            Assert.Throws<ApiFailure>(() => BireyselImzaApi.ResolveDetay("https://signing-portal.example.evil/api/x"));
            Assert.Throws<ApiFailure>(() => BireyselImzaApi.ResolveDetay("/api/x?t=gizli", "gizli"));
            ApiTransport.ValidateSecret("abc-123", "Anahtar");
            // Null, empty, and values containing a space or newline are all refused.
            foreach (string bad in new[] { null, "", "a b", "a\nb" })
                Assert.Throws<ApiFailure>(() => ApiTransport.ValidateSecret(bad, "Anahtar"));
        }

        [Fact]
        public void ProfilesAreSavedOpenedAndRemovedWithoutDetayTokens()
        {
            // Profiles persist in a shared file, so earlier profiles are removed first to make the
            // counts below exact.
            foreach (var old in ProfileManager.LoadProfiles()) ProfileManager.RemoveProfile(old.Id);
            Account.KeyMode(5);
            var key = ProfileManager.SaveOrUpdateProfile(RuntimeSiteConfig.Current, SessionManager.CurrentSession);
            var detayConfig = new RuntimeSiteConfig.SiteConfigData { Website = BireyselImzaApi.DetayBase + "/", AuthMode = "DetayIndividual", UserId = "9" };
            // The portal profile is saved with a token, but the stored profile keeps no token.
            var detay = ProfileManager.SaveOrUpdateProfile(detayConfig, new SessionManager.SessionData { AuthMode = "DetayIndividual", Token = "gizli", UserId = 9, Email = "A@Example.com" });
            Assert.Null(detay.Session.Token);
            Assert.Equal(2, ProfileManager.LoadProfiles().Count);

            // The portal profile turns on Detay mode with no login, since it has no token; the key
            // profile brings back "token-5" from KeyMode(5).
            ProfileManager.ActivateProfile(detay);
            Assert.True(RuntimeSiteConfig.IsDetay);
            Assert.False(SessionManager.IsLoggedIn);
            ProfileManager.ActivateProfile(key);
            Assert.False(RuntimeSiteConfig.IsDetay);
            Assert.Equal("token-5", SessionManager.CurrentSession.Token);

            // Kilitli profil dosyası boş sayılıp üzerine yazılmaz.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EImzaBireysel", "profiles.json");
            // FileShare.None keeps the program from reading the profiles file; save and remove
            // must throw IOException, and both profiles are still there afterwards.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Throws<IOException>(() => ProfileManager.SaveOrUpdateProfile(detayConfig, detay.Session));
                Assert.Throws<IOException>(() => ProfileManager.RemoveProfile(key.Id));
            }
            Assert.Equal(2, ProfileManager.LoadProfiles().Count);

            ProfileManager.RemoveProfile(key.Id);
            Assert.Equal(detay.Id, Assert.Single(ProfileManager.LoadProfiles()).Id);
            SessionManager.Logout();
            Assert.False(SessionManager.IsLoggedIn);
        }

        [Fact]
        public void ReceiptSurvivesRoundTripAndIsRefusedWhenFileChanges()
        {
            Account.KeyMode(5);
            string dir = Account.TempDir();
            string pdf = Path.Combine(dir, "signed.pdf");
            File.WriteAllText(pdf, "%PDF-1.4 imzali");
            var report = new BelgeItem { Id = 1, UserId = 5, FormId = 10, Type = 0, Path = "http://site/a.pdf", OwnerScope = SigningPaths.Scope, Pass = "gizli" };
            var store = new ReceiptStore(Path.Combine(dir, "receipts"));

            // The round trip keeps the path, drops the report's Pass and leaves the receipt
            // pending until upload.
            store.Signed(report, "KART", pdf);
            var loaded = store.Load(report, "KART");
            Assert.Equal(pdf, loaded.Path);
            Assert.Null(loaded.Report.Pass);
            Assert.False(loaded.Uploaded);
            Assert.Single(store.Pending());
            // Loading with another card serial is refused.
            Assert.Throws<InvalidOperationException>(() => store.Load(report, "BASKA-KART"));

            // Appending to the PDF makes Load and Pending refuse the receipt.
            File.AppendAllText(pdf, "degisti");
            Assert.Throws<InvalidOperationException>(() => store.Load(report, "KART"));
            Assert.Throws<InvalidOperationException>(() => store.Pending());

            loaded.Uploaded = true;
            loaded.Notified = true;
            // After Save, Load accepts the changed file again and reads back Notified; a notified
            // receipt is no longer pending but appears in History.
            store.Save(report, loaded);
            Assert.True(store.Load(report, "KART").Notified);
            Assert.Empty(store.Pending());
            Assert.Single(store.History());

            // Switching to account 6 hides account 5's receipts.
            Account.KeyMode(6);
            Assert.Empty(store.History());
        }

        [Fact]
        public void HistoryCountsOnlyUploadedReceiptsOfTheAccount()
        {
            Account.KeyMode(5);
            var db = new SignatureHistoryDb(null, Account.TempDir());
            // Receipts for user 5 with identity "5|formId", signed now so they count for today and
            // this month.
            Func<int, bool, bool, ReportReceipt> receipt = (formId, uploaded, notified) => new ReportReceipt
            {
                Scope = SigningPaths.Scope, Identity = "5|" + formId, SignedAt = DateTime.Now, Uploaded = uploaded, Notified = notified,
                Report = new BelgeItem { UserId = 5, FormId = formId, RaporAdi = "Rapor " + formId, OwnerScope = SigningPaths.Scope }
            };
            db.RecordReceipt(receipt(1, true, true));
            db.RecordReceipt(receipt(2, true, false));
            db.RecordReceipt(receipt(3, false, false));
            // Form 1 is recorded twice, form 3 is never uploaded, and form 4 belongs to user 6.
            db.RecordReceipt(receipt(1, true, true));
            var foreign = receipt(4, true, true);
            foreign.Report.UserId = 6;
            db.RecordReceipt(foreign);

            var stats = db.GetStats();
            // Counts are 2: forms 1 and 2 are uploaded, the duplicate counts once, and forms 3 and
            // 4 are left out. History lists the account's three forms, and one monthly bucket
            // holds 2.
            Assert.Equal(2, stats.TotalSignatures);
            Assert.Equal(2, stats.TodayCount);
            Assert.Equal(2, stats.MonthCount);
            Assert.Equal(3, db.GetHistory().Count);
            Assert.Equal(2, Assert.Single(db.GetMonthlyData()).Count);
        }
    }
}
