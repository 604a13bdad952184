/*
 * Carries the dongle password, PDF bytes, and slot, key and certificate identifiers for one
 * signing request, with ClearData to drop most of them after use.
 */
using System;

namespace DesktopPdfSigner.DTO.PDFSignDTO
{

    [Serializable]
    public class PdfRequestDTO
    {
        public string DonglePassword { get; set; }
        public byte[] pdfContent { get; set; }

        public string id { get; set; }
        public string slot { get; set; }
        public string key { get; set; }

        public string CertificateThumbprint { get; set; }
        public int type { get; set; }

        // Bellek temizleme metodu
        public void ClearData()
        {
            // Şifreyi sil
            this.DonglePassword = null;

            // PDF içeriğini temizle
            if (this.pdfContent != null)
            {
                this.pdfContent = null;
            }

            this.id = null;
            this.slot = null;
            this.CertificateThumbprint = null;

            // Tip değerini sıfırla
            this.type = 0;

        }
    }

}
