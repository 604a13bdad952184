/*
 * Exposes the signing configuration as static properties that read their settings again on every
 * access. Reads go through RuntimeSiteConfig with the app.config value as fallback; blank values
 * count as missing and others are trimmed.
 */
using System;
using System.Configuration;

namespace DesktopPdfSigner.Signing
{
    public static class SigningSettings
    {
        /// <summary>
        /// Windows Store, PKCS#11 token veya otomatik provider secimi.
        /// </summary>
        public static string Mode
        {
            // Tries SigningMode, then signing_mode, then 'Pkcs11', so Mode is never null or blank
            // and the Use* checks below cannot throw on a missing setting.
            get
            {
                return FirstNonEmpty(
                    Get("SigningMode", null),
                    Get("signing_mode", null),
                    "Pkcs11");
            }
        }

        public static bool UseWindowsStore
        {
            get { return Mode.Equals("WindowsStore", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool UsePkcs11
        {
            get
            {
                return Mode.Equals("Pkcs11", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool UseAuto
        {
            get { return Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool UseEsya
        {
            get { return Mode.Equals("Esya", StringComparison.OrdinalIgnoreCase); }
        }

        public static string CertificateThumbprint
        {
            get
            {
                // Falls back to an empty string rather than null, so callers can test it with
                // IsNullOrWhiteSpace.
                return FirstNonEmpty(
                    Get("CertificateThumbprint", null),
                    Get("certificate_thumbprint", null),
                    "");
            }
        }

        public static string CertificateStoreName
        {
            get { return Get("certificate_store_name", "My"); }
        }

        public static string CertificateStoreLocation
        {
            // Any value other than CurrentUser or LocalMachine, including this 'Auto' default,
            // makes the store lookup search both locations.
            get { return Get("certificate_store_location", "Auto"); }
        }

        private static string Get(string key, string fallback)
        {
            string value = RuntimeSiteConfig.GetSetting(key, ConfigurationManager.AppSettings.Get(key));
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
