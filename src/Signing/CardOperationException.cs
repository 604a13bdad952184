/*
 * Turns card and PIN failures into a short code with a fixed user-facing message, so callers act
 * on the code rather than on raw library text.
 */
using System;

namespace DesktopPdfSigner.Signing
{
    /// <summary>
    /// UI'nin ham kütüphane metinleriyle şifreyi tahmin etmesini önleyen ayrık sonuç.
    /// </summary>
    public sealed class CardOperationException : Exception
    {
        public string Code { get; private set; }

        public bool PinFailed
        {
            // True for the two PIN codes only; 'timeout' and 'error' do not count as PIN failures.
            get { return Code == "pin" || Code == "locked"; }
        }

        /// <summary>
        /// Any code other than pin, locked or timeout gets the generic message. That includes an
        /// arbitrary reply passed through from the worker.
        /// </summary>
        public CardOperationException(string code)
            : base(code == "pin" ? "E-imza şifresi yanlış. İşlem durduruldu; doğru şifreyi girin."
                 : code == "locked" ? "E-imza PIN'i kilitli. Kartın kilidi açılmadan yeniden denemeyin."
                 : code == "timeout" ? "Kart işlemi zaman aşımına uğradı. Yardımcı işlem kapatıldı; kartı ve sürücüyü kontrol edin."
                 : "Kart işlemi tamamlanamadı. Seçili kartı, sertifikayı ve sürücü ayarını kontrol edin.")
        {
            Code = code;
        }

        /// <summary>
        /// Walks the exception and then its inner exceptions, outermost first, and returns the
        /// first match. Within one message, a locked PIN wins over an incorrect one. If nothing
        /// matches, the result is 'error'.
        /// </summary>
        public static string Classify(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                string text = current.Message ?? "";
                if (text.IndexOf("CKR_PIN_LOCKED", StringComparison.OrdinalIgnoreCase) >= 0) return "locked";
                if (text.IndexOf("CKR_PIN_INCORRECT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("CKR_PIN_INVALID", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("CKR_PIN_LEN_RANGE", StringComparison.OrdinalIgnoreCase) >= 0) return "pin";
            }
            return "error";
        }
    }
}
