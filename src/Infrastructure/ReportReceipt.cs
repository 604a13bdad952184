using System;

namespace DesktopPdfSigner.Infrastructure
{
    /// <summary>
    /// İmzalanan bir rapor için yerel makbuz: dosya, kart, yükleme ve bildirim durumu.
    /// </summary>
    public sealed class ReportReceipt
    {
        public string Scope { get; set; }
        public string Identity { get; set; }
        public string Card { get; set; }
        public string Path { get; set; }
        public string Hash { get; set; }
        public BelgeItem Report { get; set; }
        public DateTime SignedAt { get; set; }
        public bool Uploaded { get; set; }
        public bool Notified { get; set; }
    }
}
