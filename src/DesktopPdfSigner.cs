/*
 * Declares data holders for upload outcomes, login replies, document lists, single document
 * entries and smart-card details, plus a modal dialog that asks for a card PIN. The data classes
 * hold no logic, only auto-properties with public setters. BelgelerResult starts with an empty
 * list, so callers can enumerate it without a null check. PasswordDialog builds all its controls
 * in the constructor. A caller shows it, checks the returned DialogResult, and then reads
 * Password.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopPdfSigner
{
    public class SignedPdfUploadResult
    {
        public bool Completed { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string RemotePath { get; set; }
    }

    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string AuthMode { get; set; }
        public string Token { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserSurname { get; set; }
        public string Email { get; set; }
        public string TC { get; set; }
        public string EImzaSerino { get; set; }
        public string ApiKey { get; set; }
        public string BaseUrl { get; set; }
        public string ApiBaseUrl { get; set; }
        public bool CompanyApiKeyUpdated { get; set; }
    }

    public class BelgelerResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int Status { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Starts as an empty list, so a result whose list is never assigned still enumerates as
        /// empty instead of throwing; assigning null later removes that guarantee.
        /// </summary>
        public List<BelgeItem> Belgeler { get; set; } = new List<BelgeItem>();
    }

    public class BelgeItem
    {
        public string OwnerScope { get; set; }
        public string DownloadUrl { get; set; }
        public string StatusUrl { get; set; }
        public string ErrorUrl { get; set; }
        public string RetryUrl { get; set; }
        public string ErrorMethod { get; set; }
        public string RetryMethod { get; set; }
        public int Id { get; set; }
        public int UserId { get; set; }
        public int FormId { get; set; }
        /// <summary>
        /// Nullable, so a missing project stays null instead of reading as 0.
        /// </summary>
        public int? ProjectId { get; set; }
        public string FormAdi { get; set; }
        public string RaporAdi { get; set; }
        public string ProjeAdi { get; set; }
        public string FirmaUnvan { get; set; }
        public string Path { get; set; }
        public int Type { get; set; }
        public string Slot { get; set; }
        public string Seri { get; set; }
        public string CertificateThumbprint { get; set; }
        public string Pass { get; set; }
        public string Key { get; set; }
        public string CreatedAt { get; set; }
        public string RaporCode { get; set; }
        /// <summary>
        /// These three statuses are nullable for the same reason: an absent value stays
        /// distinguishable from zero.
        /// </summary>
        public int? Status { get; set; }
        public int? ImzaStatus { get; set; }
        public int? ImzaRecordStatus { get; set; }
        public string ImzaciTc { get; set; }
        public string RaporTc { get; set; }
    }

    public class CardInfo
    {
        public int Index { get; set; }
        public string Terminal { get; set; }
        public string SerialNumber { get; set; }
        public string OwnerName { get; set; }
        public string CertificateSubject { get; set; }
        public string TC { get; set; }
    }

    public class PasswordDialog : Form
    {
        private readonly TextBox txtPassword;
        private readonly Button btnOk;
        private readonly Button btnCancel;
        /// <summary>
        /// Reads the text box on each access instead of keeping a copy, so callers read it after
        /// the dialog returns OK.
        /// </summary>
        public string Password { get { return txtPassword.Text; } }

        /// <summary>
        /// Passing retry as true only swaps the prompt for a warning that the last PIN was wrong or
        /// empty and that failed attempts may lock the card; the layout and behaviour stay the
        /// same.
        /// </summary>
        public PasswordDialog(bool retry = false)
        {
            Text = "E-imza PIN doğrulaması";
            ClientSize = new Size(430, 220);
            Font = new Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = ModernUi.Background;
            var lbl = new Label
            {
                Text = retry ? "PIN yanlış veya boş. İmzalama yapılmadı. Doğru PIN'i yeniden girin; hatalı denemeler kartı kilitleyebilir." : "Kart PIN'ini girin. PIN doğrulanmadan rapor imzalanmaz. PIN bu işlem boyunca yalnız bellekte tutulur.",
                Location = new Point(24, 20), Size = new Size(382, 58),
                ForeColor = ModernUi.TextColor
            };
            // UseSystemPasswordChar masks the typed PIN on screen.
            txtPassword = new TextBox
            {
                Location = new Point(24, 88), Size = new Size(382, 30),
                UseSystemPasswordChar = true,
                BackColor = Color.White,
                ForeColor = ModernUi.TextColor
            };
            // Setting DialogResult on each button means a click closes the modal dialog with that
            // result, so no click handlers are needed.
            btnOk = new Button { Text = "Doğrula ve imzala", Location = new Point(184, 150), Size = new Size(222, 42), DialogResult = DialogResult.OK, BackColor = Color.FromArgb(0, 122, 204), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnCancel = new Button { Text = "Vazgeç", Location = new Point(24, 150), Size = new Size(148, 42), DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(60, 60, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // ModernUi.Button styles both buttons, with true for the confirming button and false
            // for cancel.
            ModernUi.Button(btnOk, true);
            ModernUi.Button(btnCancel, false);
            Controls.AddRange(new Control[] { lbl, txtPassword, btnOk, btnCancel });
            // AcceptButton and CancelButton map Enter to OK and Escape to Cancel, so the PIN can
            // be confirmed straight from the text box.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
