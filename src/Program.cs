using System;
using System.Windows.Forms;
using DesktopPdfSigner.Signing;

namespace DesktopPdfSigner
{
    internal static class Program
    {
        /// <summary>
        /// Uygulama girişi. --secure-sign-worker ile kart işlemlerini yapan yardımcı işlem olarak çalışır.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--secure-sign-worker")
                return ValidatedSigningWorker.Run();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
