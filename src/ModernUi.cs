/*
 * Holds a shared window palette and a helper that restyles an existing WinForms button as flat and
 * borderless, with white text and a hand cursor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DesktopPdfSigner
{
    /// <summary>
    /// Pencerelerin ortak renkleri ve düğme görünümü.
    /// </summary>
    public static class ModernUi
    {
        public static readonly Color Background = Color.FromArgb(245, 247, 250);
        public static readonly Color TextColor = Color.FromArgb(33, 37, 41);
        private static readonly Color Accent = Color.FromArgb(0, 122, 204);

        public static void Button(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            // Primary buttons take the accent blue and all others dark gray; Accent is private, so
            // this helper is its only use.
            button.BackColor = primary ? Accent : Color.FromArgb(60, 60, 60);
            button.ForeColor = Color.White;
            button.Cursor = Cursors.Hand;
        }
    }
}
