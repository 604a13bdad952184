/*
 * Keeps one protected JSON receipt per report on disk, recording the signing card, the signed
 * PDF's path and its SHA-256 hash. Signed creates a receipt, Load reads it back for the same
 * report and card, and History and Pending scan the folder for receipts in the current scope that
 * SigningPaths.Owns accepts.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace DesktopPdfSigner.Infrastructure
{
    public sealed class ReceiptStore
    {
        private readonly string folder;
        public ReceiptStore(string folder = null) => this.folder = folder ?? Path.Combine(SigningPaths.StateDirectory, "receipts");
        /// <summary>
        /// Joins user, id, form, type and path with '|'; a change to any of them gives a different
        /// identity and so a different receipt file.
        /// </summary>
        static string Identity(BelgeItem r) => r.UserId + "|" + r.Id + "|" + r.FormId + "|" + r.Type + "|" + r.Path;
        /// <summary>
        /// The file name is a hash of scope plus identity, so Save for the same report and scope
        /// writes over the same file.
        /// </summary>
        string FilePath(BelgeItem report) => Path.Combine(folder, SigningPaths.Hash(SigningPaths.Scope + Identity(report)) + ".dat");
        static string FileHash(string path) { using (var sha = SHA256.Create()) using (var file = File.OpenRead(path)) return Convert.ToBase64String(sha.ComputeHash(file)); }
        public ReportReceipt Load(BelgeItem report, string card)
        {
            var path = FilePath(report); if (!File.Exists(path)) return null;
            // Any mismatch or read failure, including a null item, ends in the same exception;
            // once Uploaded is set, the PDF file check is skipped.
            try { var item = JsonConvert.DeserializeObject<ReportReceipt>(ProtectedStore.ReadJson(path)); if (item.Scope != SigningPaths.Scope || item.Identity != Identity(report) || item.Card != card || (!item.Uploaded && (!File.Exists(item.Path) || FileHash(item.Path) != item.Hash))) throw new InvalidOperationException(); return item; }
            catch { throw new InvalidOperationException("Bekleyen imza kaydı doğrulanamadı. Dosyayı ve seçili kartı kontrol edin; rapor yeniden imzalanmadı."); }
        }
        /// <summary>
        /// The report is deep-copied through JSON so Pass can be cleared in the stored copy without
        /// touching the caller's object.
        /// </summary>
        public ReportReceipt Signed(BelgeItem report, string card, string path) { var copy = JsonConvert.DeserializeObject<BelgeItem>(JsonConvert.SerializeObject(report)); copy.Pass = null; var item = new ReportReceipt { Scope = SigningPaths.Scope, Identity = Identity(report), Card = card, Path = path, Hash = FileHash(path), Report = copy, SignedAt = DateTime.Now }; Save(report, item); return item; }
        public void Save(BelgeItem report, ReportReceipt item) => ProtectedStore.WriteJson(FilePath(report), JsonConvert.SerializeObject(item));
        public List<ReportReceipt> History()
        {
            var list = new List<ReportReceipt>(); if (!Directory.Exists(folder)) return list;
            // Receipts whose SignedAt is unset take the file's last write time instead.
            foreach (var file in Directory.EnumerateFiles(folder, "*.dat")) { var item = JsonConvert.DeserializeObject<ReportReceipt>(ProtectedStore.ReadJson(file)); if (item.Scope != SigningPaths.Scope || item.Report == null || item.Identity != Identity(item.Report) || !SigningPaths.Owns(item.Report)) continue; if (item.SignedAt == default(DateTime)) item.SignedAt = File.GetLastWriteTime(file); list.Add(item); }
            return list;
        }
        public List<ReportReceipt> Pending()
        {
            var list = new List<ReportReceipt>(); if (!Directory.Exists(folder)) return list;
            // Notified receipts are left out, and one missing or changed pending PDF stops the
            // whole scan with an exception instead of being skipped.
            foreach (var file in Directory.EnumerateFiles(folder, "*.dat")) { var item = JsonConvert.DeserializeObject<ReportReceipt>(ProtectedStore.ReadJson(file)); if (item.Scope != SigningPaths.Scope || item.Report == null || item.Notified || item.Identity != Identity(item.Report) || !SigningPaths.Owns(item.Report)) continue; if (!item.Uploaded && (!File.Exists(item.Path) || FileHash(item.Path) != item.Hash)) throw new InvalidOperationException("Bekleyen PDF dosyası doğrulanamadı."); list.Add(item); }
            return list;
        }
    }
}
