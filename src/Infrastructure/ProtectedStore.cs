/*
 * Encrypts text with Windows DPAPI for the current user, either as whole files through WriteJson
 * and ReadJson or as Base64 strings through Protect and Unprotect. Protect binds a purpose string
 * as extra entropy, so Unprotect needs the same purpose and the same Windows user to read it back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DesktopPdfSigner.Infrastructure
{
    /// <summary>
    /// Oturum, profil ve makbuz dosyalarını geçerli Windows kullanıcısına şifreli tutar.
    /// </summary>
    public static class ProtectedStore
    {
        public static void WriteJson(string path, string json)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json ?? ""), null, DataProtectionScope.CurrentUser);
            // The encrypted bytes go to a uniquely named temp file that then replaces or becomes
            // the target, so an interrupted write leaves the old file whole; finally removes the
            // temp file if the swap did not consume it.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, data);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static string ReadJson(string path)
        {
            // No entropy is used, so this reads files written by WriteJson; a missing file or data
            // from another user throws to the caller.
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }

        public static string Protect(string text, string purpose)
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(text ?? ""), Encoding.UTF8.GetBytes(purpose ?? ""), DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string text, string purpose)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(text), Encoding.UTF8.GetBytes(purpose ?? ""), DataProtectionScope.CurrentUser));
        }
    }
}
