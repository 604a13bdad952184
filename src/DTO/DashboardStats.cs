/*
 * Plain data holders for a signing dashboard: overall counts, per-month counts with a short month
 * label, and history rows whose date and status are turned into display text.
 */
using System;

namespace DesktopPdfSigner.DTO
{
    public class DashboardStats
    {
        public int TotalSignatures { get; set; }
        public int TodayCount { get; set; }
        public int MonthCount { get; set; }
    }

    public class MonthlyData
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Month is 1-based, so index 0 of the array is a placeholder; a Month outside 1 to 12
        /// returns an empty string instead of throwing, while Month 3 returns months[3].
        /// </summary>
        public string MonthName
        {
            get
            {
                string[] months = { "", "Oca", "Sub", "Mar", "Nis", "May", "Haz",
                                   "Tem", "Agu", "Eyl", "Eki", "Kas", "Ara" };
                return Month >= 1 && Month <= 12 ? months[Month] : "";
            }
        }
    }

    public class SignatureHistoryItem
    {
        public int Id { get; set; }
        public int FormId { get; set; }
        public string RecordKey { get; set; }
        public string RaporCode { get; set; }
        public string FileName { get; set; }
        public string ProjectName { get; set; }
        public string CompanyName { get; set; }
        public DateTime SignedAt { get; set; }
        public string Status { get; set; }
        public int UserId { get; set; }

        /// <summary>
        /// Uses a fixed two-digit day and month, four-digit year and 24-hour clock rather than the
        /// culture's default date pattern.
        /// </summary>
        public string SignedAtFormatted => SignedAt.ToString("dd.MM.yyyy HH:mm");

        public string StatusText
        {
            get
            {
                // Three known status codes get their own labels; any other value, including null,
                // falls through to the default text.
                switch (Status)
                {
                    case "success": return "Yüklendi · bildirim onaylandı";
                    case "pending_notification": return "Yüklendi · bildirim bekliyor";
                    case "pending_upload": return "İmzalandı · yükleme bekliyor";
                    default: return "Hata";
                }
            }
        }
    }
}
