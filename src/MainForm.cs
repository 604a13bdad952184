/*
 * Hosts the two-screen desktop client: a login screen for key, e-mail or saved-profile sign-in,
 * and a signing screen that lists the server queue, picks a smart card and signs checked reports.
 * Every button and the card combo box go through Run, which blocks re-entry with the busy flag and
 * turns exceptions into a status line. Each report is tracked with a receipt: the PDF is
 * downloaded, signed by a ValidatedSigningWorker, recorded, uploaded and then notified. Each step
 * is saved, so FinishPendingAsync can complete leftovers later. Session, site config and profiles
 * live in static managers that SigningPaths also reads, so a login must come before any queue or
 * signing call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DesktopPdfSigner.DTO.PDFSignDTO;
using DesktopPdfSigner.Infrastructure;
using DesktopPdfSigner.Signing;
using Newtonsoft.Json;

namespace DesktopPdfSigner
{
    /// <summary>
    /// Ana pencere: giriş ekranı (profil anahtarı, e-posta, kayıtlı profiller) ve imza ekranı (kuyruk, kart, imzalama, geçmiş).
    /// </summary>
    public class MainForm : Form
    {
        private const string DetayMode = "DetayIndividual";
        /// <summary>
        /// Disposed together with the form in Dispose.
        /// </summary>
        private readonly BireyselImzaApi api = new BireyselImzaApi();
        private readonly ReceiptStore receipts = new ReceiptStore();
        /// <summary>
        /// Every button made by AddButton, so Run can disable and re-enable them all together.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        private readonly Panel loginPanel;
        private readonly Panel mainPanel;
        private readonly Label lblStatus;
        private readonly TextBox txtKey;
        private readonly TextBox txtEmail;
        private readonly TextBox txtPassword;
        private readonly ListBox lstProfiles;
        private readonly Label lblUser;
        private readonly Label lblCard;
        private readonly Panel companyPanel;
        private readonly TextBox txtCompanyKey;
        private readonly ListView lvReports;
        private readonly ComboBox cmbCards;
        private readonly Button btnStatus;
        private readonly Button btnRetry;
        /// <summary>
        /// Results of the last scan; each index matches the same index in cmbCards.Items.
        /// </summary>
        private List<CardInfo> cards = new List<CardInfo>();
        /// <summary>
        /// The card in use for signing; null until UseCardAsync has finished registering one.
        /// </summary>
        private CardInfo card;
        /// <summary>
        /// True while a Run action is in progress; further clicks are dropped, not queued.
        /// </summary>
        private bool busy;

        public MainForm()
        {
            Text = "Vizyon Bireysel İmza";
            ClientSize = new Size(1000, 680);
            MinimumSize = new Size(900, 600);
            Font = new Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ModernUi.Background;
            ForeColor = ModernUi.TextColor;

            lblStatus = new Label
            {
                Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(24, 6, 24, 6),
                BackColor = Color.White, ForeColor = ModernUi.TextColor, Text = "Hazır."
            };
            // Paneller ilk boyutlarıyla kurulur; çapalar (Anchor) bu boyuta göre hesaplanır.
            loginPanel = new Panel { Size = new Size(1000, 628), Dock = DockStyle.Fill };
            mainPanel = new Panel { Size = new Size(1000, 628), Dock = DockStyle.Fill, Visible = false };

            // Giriş ekranı
            AddLabel(loginPanel, "Vizyon Bireysel İmza", 24, 16, 600, 36).Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            AddLabel(loginPanel, "Profil anahtarı (firma sitesinden aldığınız key)", 24, 70, 440);
            txtKey = new TextBox
            {
                Location = new Point(24, 96), Size = new Size(440, 90), Multiline = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Color.White, ForeColor = ModernUi.TextColor
            };
            loginPanel.Controls.Add(txtKey);
            // Each handler passed to AddButton is wrapped in Run.
            AddButton(loginPanel, "Key ile giriş", 24, 196, 200, true, LoginWithKeyAsync);
            AddLabel(loginPanel, "Bireysel imza portalı: e-posta ile giriş", 24, 262, 440);
            AddLabel(loginPanel, "E-posta", 24, 294, 90);
            txtEmail = AddBox(loginPanel, 120, 290, 344, false);
            AddLabel(loginPanel, "Parola", 24, 332, 90);
            txtPassword = AddBox(loginPanel, 120, 328, 344, true);
            AddButton(loginPanel, "E-posta ile giriş", 24, 372, 200, true, LoginWithEmailAsync);
            AddLabel(loginPanel, "Kayıtlı profiller", 500, 70, 476);
            lstProfiles = new ListBox
            {
                Location = new Point(500, 96), Size = new Size(476, 300), BackColor = Color.White,
                ForeColor = ModernUi.TextColor, IntegralHeight = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            loginPanel.Controls.Add(lstProfiles);
            AddButton(loginPanel, "Profili aç", 500, 406, 180, true, OpenProfileAsync);
            AddButton(loginPanel, "Profili sil", 692, 406, 140, false, RemoveProfileAsync);

            // İmza ekranı
            lblUser = AddLabel(mainPanel, "", 24, 14, 700);
            lblUser.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            lblCard = AddLabel(mainPanel, "Kart seçilmedi.", 24, 42, 700);
            AddButton(mainPanel, "İmza geçmişi", 740, 14, 130, false, ShowHistoryAsync).Anchor = AnchorStyles.Top | AnchorStyles.Right;
            AddButton(mainPanel, "Çıkış", 880, 14, 96, false, LogoutAsync).Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Shown only for key logins; ShowMain hides it in e-mail mode.
            companyPanel = new Panel { Location = new Point(0, 72), Size = new Size(1000, 42) };
            mainPanel.Controls.Add(companyPanel);
            AddLabel(companyPanel, "Firma API anahtarı", 24, 10, 150);
            txtCompanyKey = AddBox(companyPanel, 180, 6, 390, true);
            AddButton(companyPanel, "Firma anahtarını kaydet", 582, 3, 230, false, SaveCompanyKeyAsync);
            // Both queue buttons share one loader; the flag chooses the pending or the failed
            // list.
            AddButton(mainPanel, "Raporları yenile", 24, 122, 160, true, () => ShowQueueAsync(false));
            AddButton(mainPanel, "Hatalı raporlar", 194, 122, 150, false, () => ShowQueueAsync(true));
            AddButton(mainPanel, "Bekleyenleri gönder", 354, 122, 180, false, SendPendingAsync);
            // These two act only on Detay reports, so ShowMain shows them in that mode alone.
            btnStatus = AddButton(mainPanel, "Durum", 544, 122, 100, false, () => ReportActionAsync("status"));
            btnRetry = AddButton(mainPanel, "Yeniden dene", 654, 122, 130, false, () => ReportActionAsync("retry"));
            lvReports = new ListView
            {
                Location = new Point(24, 168), Size = new Size(952, 380), View = View.Details, CheckBoxes = true,
                FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Color.White,
                ForeColor = ModernUi.TextColor,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            lvReports.Columns.Add("Form ID", 80);
            lvReports.Columns.Add("Rapor kodu", 120);
            lvReports.Columns.Add("Rapor adı", 270);
            lvReports.Columns.Add("Proje", 180);
            lvReports.Columns.Add("Firma", 200);
            lvReports.Columns.Add("Tür", 60);
            mainPanel.Controls.Add(lvReports);
            AddButton(mainPanel, "Kartları tara", 24, 562, 150, false, ScanCardsAsync).Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            cmbCards = new ComboBox
            {
                Location = new Point(184, 567), Size = new Size(560, 30), DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Setting SelectedIndex in code, as ScanCardsAsync does, also raises this event; busy
            // is still true then, so this nested Run returns at once, and ScanCardsAsync calls
            // UseCardAsync itself.
            cmbCards.SelectedIndexChanged += async (s, e) => await Run(ChooseCardAsync);
            mainPanel.Controls.Add(cmbCards);
            AddButton(mainPanel, "Seçilenleri imzala", 756, 562, 220, true, SignCheckedAsync).Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.Add(mainPanel);
            Controls.Add(loginPanel);
            Controls.Add(lblStatus);
            // The stored-session check starts once the window is first shown.
            Shown += async (s, e) => await Run(StartAsync);
        }

        /// <summary>
        /// Null when no session is loaded.
        /// </summary>
        private static string Token
        {
            get { return SessionManager.CurrentSession?.Token; }
        }

        private static Label AddLabel(Control parent, string text, int x, int y, int width, int height = 24)
        {
            var label = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), ForeColor = ModernUi.TextColor };
            parent.Controls.Add(label);
            return label;
        }

        private static TextBox AddBox(Control parent, int x, int y, int width, bool secret)
        {
            var box = new TextBox
            {
                Location = new Point(x, y), Size = new Size(width, 30), UseSystemPasswordChar = secret,
                BackColor = Color.White, ForeColor = ModernUi.TextColor
            };
            parent.Controls.Add(box);
            return box;
        }

        private Button AddButton(Control parent, string text, int x, int y, int width, bool primary, Func<Task> action)
        {
            var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 38) };
            ModernUi.Button(button, primary);
            button.Click += async (s, e) => await Run(action);
            parent.Controls.Add(button);
            buttons.Add(button);
            return button;
        }

        private void SetStatus(params string[] parts)
        {
            // Blank parts are dropped, so SetStatus("A", null, "B") shows "A B"; every status is
            // also logged.
            string text = string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
            lblStatus.Text = text;
            AppLogger.Info("[MainForm] " + text);
        }

        /// <summary>
        /// Only messages of these three exception types reach the user; any other exception shows a
        /// generic text and is logged in full by Run.
        /// </summary>
        private static string Describe(Exception ex)
        {
            return ex is CardOperationException || ex is ApiFailure || ex is InvalidOperationException
                ? ex.Message : "İşlem tamamlanamadı. Ayrıntı günlük dosyasında.";
        }

        /// <summary>
        /// Bir işlemi düğmeler kapalıyken çalıştırır; sonucu ya da hatayı durum satırında gösterir.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            // Re-entry is refused rather than awaited, so a second click during an operation does
            // nothing.
            if (busy) return;
            busy = true;
            foreach (Button button in buttons) button.Enabled = false;
            cmbCards.Enabled = false;
            UseWaitCursor = true;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // The log gets the card code, the HTTP status or the type name, and the full
                // exception text only for other types.
                AppLogger.Warn("[MainForm] " + (ex is CardOperationException ? "Kart: " + ((CardOperationException)ex).Code
                    : ex is ApiFailure ? "API: HTTP " + ((ApiFailure)ex).Status
                    : ex is InvalidOperationException ? ex.GetType().Name : ex.ToString()));
                SetStatus(Describe(ex));
            }
            finally
            {
                UseWaitCursor = false;
                foreach (Button button in buttons) button.Enabled = true;
                cmbCards.Enabled = true;
                busy = false;
            }
        }

        private async Task StartAsync()
        {
            SessionManager.SessionData session = SessionManager.CurrentSession;
            // A saved session counts only if the server still accepts its token; when it does not,
            // the login screen is shown and the session is not cleared here.
            if (SessionManager.IsLoggedIn && await api.VerifyTokenAsync(session.Token))
            {
                AppLogger.Info("[MainForm] Kayıtlı oturum doğrulandı.");
                await AfterLoginAsync("Oturum doğrulandı.");
                return;
            }
            ShowLogin();
            SetStatus(SessionManager.IsLoggedIn ? "Kayıtlı oturum doğrulanamadı; yeniden giriş yapın." : "Giriş yapın.");
        }

        /// <summary>
        /// Drops the list, card scan and card choice, then reloads the saved profiles into the
        /// list.
        /// </summary>
        private void ShowLogin()
        {
            mainPanel.Visible = false;
            loginPanel.Visible = true;
            lvReports.Items.Clear();
            cmbCards.Items.Clear();
            cards = new List<CardInfo>();
            card = null;
            lblCard.Text = "Kart seçilmedi.";
            lstProfiles.Items.Clear();
            foreach (ProfileManager.UserProfile profile in ProfileManager.LoadProfiles()) lstProfiles.Items.Add(profile);
        }

        private void ShowMain()
        {
            SessionManager.SessionData session = SessionManager.CurrentSession;
            bool detay = RuntimeSiteConfig.IsDetay;
            string name = ((session?.UserName ?? "") + " " + (session?.UserSurname ?? "")).Trim();
            // Falls back to the e-mail when the session has no name.
            lblUser.Text = (string.IsNullOrEmpty(name) ? session?.Email : name) + " · " + RuntimeSiteConfig.Website +
                (detay ? " (e-posta girişi)" : " (profil anahtarı)");
            // The company key row appears only in key mode; the Detay-only report actions appear
            // only in e-mail mode.
            companyPanel.Visible = !detay;
            btnStatus.Visible = detay;
            btnRetry.Visible = detay;
            txtCompanyKey.Clear();
            loginPanel.Visible = false;
            mainPanel.Visible = true;
        }

        private async Task AfterLoginAsync(string message)
        {
            ShowMain();
            // Pending receipts finish before the queue loads, so the list reflects the uploads
            // just completed.
            string pending = await FinishPendingAsync();
            string queue = await LoadQueueAsync(false);
            SetStatus(message, pending, queue);
        }

        /// <summary>
        /// AuthMode comes from the current site config, not from the login result.
        /// </summary>
        private static SessionManager.SessionData SessionFrom(LoginResult result)
        {
            return new SessionManager.SessionData
            {
                Token = result.Token, UserId = result.UserId, UserName = result.UserName, UserSurname = result.UserSurname,
                Email = result.Email, TC = result.TC, EImzaSerino = result.EImzaSerino, ApiKey = result.ApiKey,
                BaseUrl = result.BaseUrl, ApiBaseUrl = result.ApiBaseUrl, AuthMode = RuntimeSiteConfig.Current?.AuthMode
            };
        }

        /// <summary>
        /// Profil anahtarıyla doğrulanan girişi oturum ve profil olarak kaydeder; başarısızsa mesajı gösterir.
        /// </summary>
        private bool SaveKeyLogin(LoginResult result)
        {
            if (!result.Success)
            {
                SetStatus(result.Message ?? "Giriş yapılamadı.");
                return false;
            }
            SessionManager.SessionData session = SessionFrom(result);
            SessionManager.SaveSession(session);
            ProfileManager.SaveOrUpdateProfile(RuntimeSiteConfig.Current, session);
            AppLogger.Info("[MainForm] Key girişi: kullanıcı " + result.UserId);
            return true;
        }

        private static string KeyLoginMessage(LoginResult result, string done = "Giriş yapıldı.")
        {
            // Appends a notice when the server reports that it replaced the company API key.
            return done + (result.CompanyApiKeyUpdated ? " Firma API anahtarı sunucudan güncellendi." : "");
        }

        private async Task LoginWithKeyAsync()
        {
            LoginResult result = await api.LoginWithKeyAsync(txtKey.Text);
            if (!SaveKeyLogin(result)) return;
            // The key field is cleared only after a successful login, so a failed attempt can be
            // corrected in place.
            txtKey.Clear();
            await AfterLoginAsync(KeyLoginMessage(result));
        }

        private async Task LoginWithEmailAsync()
        {
            LoginResult result = await api.LoginDetayAsync(txtEmail.Text, txtPassword.Text, CancellationToken.None);
            // The password is cleared before the result is checked, so it is gone whether or not
            // login succeeded.
            txtPassword.Clear();
            if (!result.Success)
            {
                SetStatus(result.Message ?? "Giriş yapılamadı.");
                return;
            }
            // E-mail login writes its own site config from DetayBase, so later Scope and IsDetay
            // reads see e-mail mode.
            RuntimeSiteConfig.SaveConfig(new RuntimeSiteConfig.SiteConfigData
            {
                Website = BireyselImzaApi.DetayBase + "/", ApiBaseUrl = BireyselImzaApi.DetayBase + "/api",
                SiteUrl = BireyselImzaApi.DetayBase + "/", AuthMode = DetayMode, UserId = result.UserId.ToString(),
                UserEmail = result.Email, UserName = result.UserName
            });
            // Unlike SessionFrom, this session carries no company key, TC or card serial.
            var session = new SessionManager.SessionData
            {
                AuthMode = DetayMode, Token = result.Token, UserId = result.UserId, UserName = result.UserName,
                Email = result.Email, BaseUrl = result.BaseUrl, ApiBaseUrl = result.ApiBaseUrl
            };
            SessionManager.SaveSession(session);
            ProfileManager.SaveOrUpdateProfile(RuntimeSiteConfig.Current, session);
            AppLogger.Info("[MainForm] E-posta girişi: kullanıcı " + result.UserId);
            await AfterLoginAsync("Giriş yapıldı.");
        }

        private async Task OpenProfileAsync()
        {
            var profile = lstProfiles.SelectedItem as ProfileManager.UserProfile;
            if (profile == null)
            {
                SetStatus("Listeden bir profil seçin.");
                return;
            }
            // Activating first makes RuntimeSiteConfig.Current the profile's config for the key
            // login below.
            ProfileManager.ActivateProfile(profile);
            // E-mail profiles keep no password, so the user is sent to the e-mail login with the
            // address filled in.
            if (profile.SiteConfig.AuthMode == DetayMode)
            {
                txtEmail.Text = profile.Session.Email ?? profile.SiteConfig.UserEmail;
                txtPassword.Clear();
                txtPassword.Focus();
                SetStatus("Bu profil parola saklamaz. Parolanızı girip \"E-posta ile giriş\" düğmesine basın.");
                return;
            }
            LoginResult result = await api.LoginWithSiteConfigAsync(RuntimeSiteConfig.Current);
            if (SaveKeyLogin(result)) await AfterLoginAsync(KeyLoginMessage(result));
        }

        private Task RemoveProfileAsync()
        {
            var profile = lstProfiles.SelectedItem as ProfileManager.UserProfile;
            if (profile == null)
            {
                SetStatus("Listeden bir profil seçin.");
                return Task.CompletedTask;
            }
            // ShowLogin rebuilds the profile list, so the removed entry disappears.
            ProfileManager.RemoveProfile(profile.Id);
            ShowLogin();
            SetStatus("Profil silindi: " + profile);
            return Task.CompletedTask;
        }

        private async Task SaveCompanyKeyAsync()
        {
            // The candidate key is tried through a fresh login; the field is cleared only when
            // that login succeeds.
            RuntimeSiteConfig.SiteConfigData next = RuntimeSiteConfig.WithCompanyKey(RuntimeSiteConfig.Current, txtCompanyKey.Text);
            LoginResult result = await api.LoginWithSiteConfigAsync(next);
            if (!SaveKeyLogin(result)) return;
            txtCompanyKey.Clear();
            await AfterLoginAsync(KeyLoginMessage(result, "Firma anahtarı kaydedildi."));
        }

        /// <summary>
        /// Kuyruğu okuyup listeyi doldurur ve durum metnini döndürür. HTTP 401 giriş ekranına döner.
        /// </summary>
        private async Task<string> LoadQueueAsync(bool failed)
        {
            BelgelerResult result = failed
                ? await api.GetImzaHataliBelgelerAsync(Token)
                : await api.GetBelgelerAsync(Token);
            // A 401 returns to the login screen without clearing the session, and its message
            // becomes the status.
            if (result.Status == 401)
            {
                AppLogger.Warn("[MainForm] Kuyruk 401 döndü; giriş ekranına dönülüyor.");
                ShowLogin();
                return result.Message;
            }
            // On other failures the list keeps its previous rows.
            if (!result.Success) return result.Message ?? "Raporlar alınamadı.";
            lvReports.BeginUpdate();
            lvReports.Items.Clear();
            foreach (BelgeItem report in result.Belgeler)
            {
                // Each row's Tag holds its BelgeItem, which the signing and report actions read
                // back.
                lvReports.Items.Add(new ListViewItem(new[]
                {
                    report.FormId.ToString(), report.RaporCode ?? "", report.RaporAdi ?? report.FormAdi ?? "",
                    report.ProjeAdi ?? "", report.FirmaUnvan ?? "", report.Type.ToString()
                }) { Tag = report });
            }
            lvReports.EndUpdate();
            return (failed ? "Hatalı rapor sayısı: " : "İmza bekleyen rapor sayısı: ") + result.Belgeler.Count + ".";
        }

        private async Task ShowQueueAsync(bool failed)
        {
            SetStatus(await LoadQueueAsync(failed));
        }

        private async Task ScanCardsAsync()
        {
            SetStatus("Kartlar taranıyor...");
            List<CardInfo> found;
            // The scanning worker is disposed as soon as the scan ends; signing starts its own
            // workers.
            using (var worker = new ValidatedSigningWorker())
                found = await worker.ScanAsync(60, CancellationToken.None);
            // A null scan result counts as no cards, and the previous choice is dropped until a
            // new one is registered.
            cards = found ?? new List<CardInfo>();
            card = null;
            lblCard.Text = "Kart seçilmedi.";
            cmbCards.Items.Clear();
            foreach (CardInfo item in cards)
                cmbCards.Items.Add(item.OwnerName + " · " + item.Terminal + (string.IsNullOrEmpty(item.TC) ? "" : " · TC " + item.TC));
            if (cards.Count == 0)
            {
                SetStatus("Takılı kart veya kullanılabilir sertifika bulunamadı.");
                return;
            }
            // The first card is chosen automatically and passed straight to UseCardAsync.
            cmbCards.SelectedIndex = 0;
            await UseCardAsync(cards[0]);
        }

        private Task ChooseCardAsync()
        {
            int index = cmbCards.SelectedIndex;
            // Out-of-range indexes, including -1 after the list is cleared, and re-picking the
            // card already in use are ignored.
            if (index < 0 || index >= cards.Count || cards[index] == card) return Task.CompletedTask;
            return UseCardAsync(cards[index]);
        }

        /// <summary>
        /// Seçilen kartın seri numarası oturumdakinden farklıysa sunucuya kaydeder ve oturumda tutar.
        /// </summary>
        private async Task UseCardAsync(CardInfo chosen)
        {
            // Clearing first means that if registration throws, no card stays selected and
            // SignCheckedAsync refuses to sign.
            card = null;
            lblCard.Text = "Kart seçilmedi.";
            SessionManager.SessionData session = SessionManager.CurrentSession;
            // The server is called only when the serial differs from the session's EImzaSerino, so
            // rescanning the same card registers nothing.
            if (chosen.SerialNumber != session?.EImzaSerino)
            {
                await api.RegisterSerialAsync(Token, chosen.SerialNumber, chosen.OwnerName, "", "");
                SessionManager.UpdateEImzaInfo(chosen.SerialNumber, "", "");
                AppLogger.Info("[MainForm] Kart seri numarası kaydedildi.");
            }
            card = chosen;
            lblCard.Text = "Kart: " + chosen.OwnerName + " · " + chosen.Terminal;
            SetStatus(cards.Count + " kart bulundu. Seçili kart: " + chosen.OwnerName + ".");
        }

        /// <summary>
        /// Cancel returns null; an empty PIN reopens the dialog in retry mode until a non-empty PIN
        /// or a cancel.
        /// </summary>
        private string AskPin(bool retry)
        {
            while (true)
            {
                using (var dialog = new PasswordDialog(retry))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                    if (dialog.Password.Length > 0) return dialog.Password;
                }
                retry = true;
            }
        }

        /// <summary>
        /// Yeni bir imza yardımcı işlemi başlatıp PIN'i doğrular; yanlış PIN'de yeniden sorar. Vazgeçilirse null.
        /// </summary>
        private async Task<ValidatedSigningWorker> StartWorkerAsync(PdfRequestDTO request)
        {
            // Each wrong PIN disposes the worker and starts a new one with a new PIN. The PIN is
            // written into request, so later signing uses the corrected value. Any other error
            // disposes the worker and rethrows.
            while (true)
            {
                var worker = new ValidatedSigningWorker();
                try
                {
                    await worker.ValidateAsync(request, 120, CancellationToken.None);
                    return worker;
                }
                catch (CardOperationException ex) when (ex.Code == "pin")
                {
                    worker.Dispose();
                    AppLogger.Warn("[MainForm] PIN doğrulanamadı; yeniden soruluyor.");
                    string pin = AskPin(true);
                    if (pin == null) return null;
                    request.DonglePassword = pin;
                }
                catch
                {
                    worker.Dispose();
                    throw;
                }
            }
        }

        private async Task SignCheckedAsync()
        {
            // The card is captured once, so a change during the batch does not affect it.
            CardInfo chosen = card;
            // Reports are taken from the checked rows in list order.
            List<BelgeItem> reports = lvReports.CheckedItems.Cast<ListViewItem>().Select(item => (BelgeItem)item.Tag).ToList();
            if (chosen == null || reports.Count == 0)
            {
                SetStatus(chosen == null ? "Önce kartları tarayıp bir kart seçin." : "İmzalanacak raporları işaretleyin.");
                return;
            }
            string pin = AskPin(false);
            if (pin == null)
            {
                SetStatus("İmzalama iptal edildi.");
                return;
            }
            var request = new PdfRequestDTO { DonglePassword = pin, CertificateThumbprint = chosen.SerialNumber };
            ValidatedSigningWorker worker = null;
            int done = 0;
            string problem = null;
            AppLogger.Info("[MainForm] İmzalama başladı: " + reports.Count + " rapor.");
            try
            {
                // A worker is started lazily and reused for later reports until a card error drops
                // it.
                foreach (BelgeItem report in reports)
                {
                    if (worker == null)
                    {
                        worker = await StartWorkerAsync(request);
                        if (worker == null)
                        {
                            problem = "İmzalama iptal edildi.";
                            break;
                        }
                    }
                    string code = "sign_error";
                    try
                    {
                        // A receipt already stored for this report and card means it was signed
                        // before, so download and signing are skipped and only upload and notify
                        // run.
                        ReportReceipt receipt = receipts.Load(report, chosen.SerialNumber);
                        if (receipt == null)
                        {
                            byte[] pdf = await DownloadAsync(report);
                            // The id is the first 32 hex characters of a hash of scope, report id,
                            // form id and type. The same report in the same account always maps to
                            // the same {id}.pdf in PdfDirectory.
                            string id = SigningPaths.Hash(SigningPaths.Scope + "|" + report.Id + "|" + report.FormId + "|" + report.Type).Substring(0, 32);
                            var signRequest = new PdfRequestDTO
                            {
                                DonglePassword = request.DonglePassword, CertificateThumbprint = chosen.SerialNumber,
                                pdfContent = pdf, id = id, key = report.Key, type = report.Type
                            };
                            // The per-report request is cleared even when signing fails.
                            try { await worker.SignAsync(signRequest, 120, CancellationToken.None); }
                            finally { signRequest.ClearData(); }
                            // The receipt is stored right after signing and before upload, so a
                            // failed upload leaves it pending for FinishPendingAsync.
                            receipt = receipts.Signed(report, chosen.SerialNumber, Path.Combine(SigningPaths.PdfDirectory, id + ".pdf"));
                        }
                        // From here a failure is reported as an upload error rather than a signing
                        // error.
                        code = "upload_error";
                        await FinishAsync(receipt);
                        done++;
                        AppLogger.Info("[MainForm] Rapor imzalandı ve gönderildi: form " + report.FormId + " tür " + report.Type);
                    }
                    catch (CardOperationException ex) when (ex.PinFailed)
                    {
                        problem = ex.Message;
                        break;
                    }
                    catch (Exception ex)
                    {
                        problem = "Form " + report.FormId + ": " + Describe(ex);
                        AppLogger.Warn("[MainForm] Rapor tamamlanamadı: form " + report.FormId + " " + code + " " + ex.GetType().Name);
                        // After a card error the worker is discarded, and the next report starts a
                        // new one.
                        if (ex is CardOperationException)
                        {
                            // Yardımcı işlem hatadan sonra kapanır; sonraki rapor yeni işlemle devam eder.
                            worker.Dispose();
                            worker = null;
                        }
                        // The failure is sent to the server, and the loop goes on with the next
                        // report.
                        await ReportFailureAsync(report, code);
                    }
                }
            }
            catch (CardOperationException ex)
            {
                // Reached for card errors thrown by StartWorkerAsync, which runs outside the
                // per-report try; its other errors go to Run.
                problem = ex.Message;
            }
            finally
            {
                // Runs on every path, so the worker is released and the shared PIN is cleared.
                worker?.Dispose();
                request.ClearData();
            }
            // The queue is reloaded after the batch, so signed reports drop out of the list.
            string queue = await LoadQueueAsync(false);
            SetStatus(done + " / " + reports.Count + " rapor imzalandı ve gönderildi.", problem, queue);
        }

        private async Task<byte[]> DownloadAsync(BelgeItem report)
        {
            byte[] bytes;
            // Detay downloads go through the portal API; key mode fetches report.Path through
            // ApiTransport, so that path must resolve on the profile's own site.
            if (RuntimeSiteConfig.IsDetay)
                bytes = await api.DownloadDetayPdfAsync(Token, report, CancellationToken.None);
            else
            {
                using (var transport = new ApiTransport())
                using (HttpResponseMessage response = await transport.SendAsync(RuntimeSiteConfig.Website, report.Path,
                    RuntimeSiteConfig.DesktopApiKey, Token, HttpMethod.Get, null, CancellationToken.None))
                    bytes = await response.Content.ReadAsByteArrayAsync();
            }
            // Only content that starts with the five bytes %PDF- is signed, so an HTML page
            // returned with status 200 is rejected.
            if (bytes == null || bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
                throw new ApiFailure("İndirilen içerik geçerli bir PDF değil. Rapor imzalanmadı.");
            return bytes;
        }

        /// <summary>
        /// İmzalı raporu yükler ve sunucuya imzalandı bildirir; her adım makbuza yazılır.
        /// </summary>
        private async Task FinishAsync(ReportReceipt receipt)
        {
            // Each flag is saved as soon as its step succeeds, so an interruption between upload
            // and notify resumes at notify without uploading again.
            SignedPdfUploadResult upload = null;
            if (!receipt.Uploaded)
            {
                upload = await api.UploadSignedPdfAsync(Token, receipt.Path, receipt.Report, CancellationToken.None);
                receipt.Uploaded = true;
                receipts.Save(receipt.Report, receipt);
            }
            if (!receipt.Notified)
            {
                // The separate notify call is skipped only when a Detay upload in this same call
                // reports Completed. When resuming a receipt already marked uploaded, upload stays
                // null and the notify call is always sent.
                if (!(RuntimeSiteConfig.IsDetay && upload != null && upload.Completed))
                    await api.ImzalandiAsync(Token, receipt.Report.FormId, receipt.Report.Type);
                receipt.Notified = true;
                receipts.Save(receipt.Report, receipt);
            }
        }

        private async Task ReportFailureAsync(BelgeItem report, string code)
        {
            // Errors are only logged, so a failed report cannot stop the signing loop.
            try
            {
                if (RuntimeSiteConfig.IsDetay)
                    await api.DetayReportActionAsync(Token, report, "error", CancellationToken.None);
                else
                    await api.ImzaHataliAsync(Token, report.FormId, report.Type, code);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MainForm] Hata bildirimi gönderilemedi: form " + report.FormId + " " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Önceki çalıştırmadan kalan imzalı raporların yükleme ve bildirimini tamamlar; durum metnini döndürür.
        /// </summary>
        private async Task<string> FinishPendingAsync()
        {
            List<ReportReceipt> pending;
            // An InvalidOperationException from Pending becomes the status text instead of failing
            // the login.
            try { pending = receipts.Pending(); }
            catch (InvalidOperationException ex) { return ex.Message; }
            // Returning null lets SetStatus drop this part when nothing is pending.
            if (pending.Count == 0) return null;
            int done = 0;
            string problem = null;
            // Each receipt is tried on its own; the message keeps only the last problem.
            foreach (ReportReceipt receipt in pending)
            {
                try
                {
                    await FinishAsync(receipt);
                    done++;
                }
                catch (Exception ex)
                {
                    problem = Describe(ex);
                    AppLogger.Warn("[MainForm] Bekleyen imza gönderilemedi: form " + receipt.Report.FormId + " " + ex.GetType().Name);
                }
            }
            return "Bekleyen imzalar: " + done + " / " + pending.Count + " gönderildi." + (problem == null ? "" : " " + problem);
        }

        private async Task SendPendingAsync()
        {
            string pending = await FinishPendingAsync();
            string queue = await LoadQueueAsync(false);
            SetStatus(pending ?? "Bekleyen imza yok.", queue);
        }

        private async Task ReportActionAsync(string action)
        {
            // The highlighted row wins; otherwise the first checked row is used.
            ListViewItem item = lvReports.SelectedItems.Count > 0
                ? lvReports.SelectedItems[0] : lvReports.CheckedItems.Cast<ListViewItem>().FirstOrDefault();
            var report = item?.Tag as BelgeItem;
            if (report == null)
            {
                SetStatus("Listeden bir rapor seçin.");
                return;
            }
            var answer = await api.DetayReportActionAsync(Token, report, action, CancellationToken.None);
            string text = answer.ToString(Formatting.None);
            // The raw JSON answer, cut to 300 characters, is written straight to the label without
            // going through SetStatus, so it is not logged.
            lblStatus.Text = (action == "status" ? "Durum" : "Yeniden deneme") + " (form " + report.FormId + "): " +
                (text.Length > 300 ? text.Substring(0, 300) + "..." : text);
            AppLogger.Info("[MainForm] Rapor işlemi " + action + ": form " + report.FormId);
        }

        private Task ShowHistoryAsync()
        {
            using (var form = new DashboardForm())
                form.ShowDialog(this);
            return Task.CompletedTask;
        }

        private async Task LogoutAsync()
        {
            try
            {
                // A failed server logout is only logged; the local session is still cleared.
                await api.LogoutAsync(Token);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MainForm] Sunucuda oturum kapatılamadı: " + ex.GetType().Name);
            }
            // Cached queues are cleared before the session, so the next account does not see them.
            api.ClearCachedQueues();
            SessionManager.Logout();
            ShowLogin();
            SetStatus("Çıkış yapıldı.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) api.Dispose();
            base.Dispose(disposing);
        }
    }
}
