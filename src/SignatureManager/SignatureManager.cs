/*
 * Signs a PDF request through PdfSigner and stores the result as <id>.pdf in the signing output
 * folder. SignPdf traces each stage with SignWorkerTrace and AppLogger, writes through a temporary
 * file so the target name only ever holds complete output, and logs then rethrows any failure.
 * ValidatePin forwards to the same PdfSigner instance.
 */
using System;
using System.IO;
using System.Configuration;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DesktopPdfSigner.DTO;
using DesktopPdfSigner.DTO.PDFSignDTO;
using DesktopPdfSigner.Infrastructure;
using DesktopPdfSigner.PdfSigner;

namespace DesktopPdfSigner.SignatureManager
{
    public class SignatureManager
    {
        private PdfSigner.PdfSigner _pdfSigner;

        public SignatureManager()
        {
            _pdfSigner = new PdfSigner.PdfSigner();
        }

        /// <summary>
        /// Logs only the phase name. The detail argument is dropped, and the returned task is
        /// already complete.
        /// </summary>
        public static Task PostErrorAsync(string phase, string ignoredDetail)
        {
            AppLogger.Warn("İmza aşaması tamamlanamadı: " + phase);
            return Task.CompletedTask;
        }

        public void ValidatePin(PdfRequestDTO request)
        {
            _pdfSigner.ValidatePin(request);
        }

        public void SignPdf(PdfRequestDTO requestDTO)
        {
            WriteLog("SignPdf basladi - ID: " + requestDTO.id);
            SignWorkerTrace.Mark("SIGNMANAGER_START", "ID=" + requestDTO.id);

            try
            {
                WriteLog("PdfSigner.SignPDF cagiriliyor...");
                SignWorkerTrace.Mark("PDFSIGNER_CALL", "ID=" + requestDTO.id + " PdfBytes=" + (requestDTO.pdfContent == null ? 0 : requestDTO.pdfContent.Length));

                byte[] signedContent = _pdfSigner.SignPDF(requestDTO, requestDTO.pdfContent);
                SignWorkerTrace.Mark("PDFSIGNER_RETURN", "SignedBytes=" + (signedContent == null ? 0 : signedContent.Length));

                WriteLog("PdfSigner.SignPDF tamamlandi - Boyut: " + (signedContent == null ? 0 : signedContent.Length));

                // Yerel klasöre kaydet
                String pdfDirectory = SigningPaths.PdfDirectory;

                WriteLog("Dosya yolu: " + pdfDirectory);

                if (!Directory.Exists(pdfDirectory))
                {
                    Directory.CreateDirectory(pdfDirectory);
                    WriteLog("Klasor olusturuldu");
                }

                // The file name is the request id, so signing the same id again targets the same
                // file.
                String outPutPdfFilePath = Path.Combine(pdfDirectory, requestDTO.id + ".pdf");
                WriteLog("Cikti dosyasi: " + outPutPdfFilePath);
                SignWorkerTrace.Mark("SIGNED_FILE_WRITE_START", outPutPdfFilePath);
                // This check runs before any file is touched, so an empty result never overwrites
                // an earlier signed file.
                if (signedContent == null || signedContent.Length == 0)
                    throw new InvalidOperationException("İmzalı PDF oluşturulamadı.");

                // The temporary name sits in the same folder with a random GUID suffix, so
                // concurrent writers do not collide and Replace or Move stays on one volume.
                // File.Replace swaps out an existing target; Move is used otherwise, because
                // Replace needs the target to exist. The finally block deletes the temporary file
                // only if it is still there, for example after a failed write.
                string temp = outPutPdfFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, signedContent);
                    if (File.Exists(outPutPdfFilePath)) File.Replace(temp, outPutPdfFilePath, null);
                    else File.Move(temp, outPutPdfFilePath);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                SignWorkerTrace.Mark("SIGNED_FILE_WRITE_DONE", outPutPdfFilePath);

                WriteLog("Dosya yazildi - Basarili");
            }
            catch (Exception ex)
            {
                // The exception type and message go to the trace and the stack trace goes to the
                // log; the bare throw then keeps the exception's own stack.
                SignWorkerTrace.Mark("SIGNMANAGER_ERROR", ex.GetType().Name + ": " + ex.Message);
                WriteLog("HATA: " + ex.Message);
                WriteLog("StackTrace: " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Swallows logging failures so a broken logger cannot abort a signing.
        /// </summary>
        private void WriteLog(string message)
        {
            try
            {
                AppLogger.Info("[SignatureManager] " + message);
            }
            catch
            {
                // Log hataları ana işlemi etkilemez
            }
        }

        private static string GetLocalAppDataDirectory()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                return AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(appData, "VelriTia");
        }

        public static class Read
        {
            /// <summary>
            /// Reads one appSettings value; the result is null when the key is absent.
            /// </summary>
            public static string FromConfig(string key)
            {
                return ConfigurationManager.AppSettings.Get(key);
            }
        }
    }
}
