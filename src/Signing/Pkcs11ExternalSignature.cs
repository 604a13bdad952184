/*
 * Signs with an RSA private key held on a PKCS#11 token, in the form iText's IExternalSignature
 * expects. Sign hashes the message here, prepends the DigestInfo prefix that matches the hash, and
 * passes the result to the token with CKM_RSA_PKCS. The session comes from
 * Pkcs11SignatureProvider.WithSession, and the key is found by id inside it. The hashAlgorithm
 * field drives what GetHashAlgorithm reports and which digest and prefix Sign uses. Each stage is
 * written to AppLogger and SignWorkerTrace.
 */
using System;
using System.Security.Cryptography;
using DesktopPdfSigner.Infrastructure;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace DesktopPdfSigner.Signing
{
    public class Pkcs11ExternalSignature : IExternalSignature
    {
        private readonly string libraryPath;
        private readonly string pin;
        private readonly byte[] keyId;
        private readonly string tokenSelector;
        private readonly string slotSelector;
        private readonly string hashAlgorithm;

        /// <summary>
        /// Only the library path, PIN and key id are checked. The token and slot selectors are
        /// stored as given, null or blank included, and go on to WithSession.
        /// </summary>
        public Pkcs11ExternalSignature(
            string libraryPath,
            string pin,
            byte[] keyId,
            string tokenSelector,
            string slotSelector,
            string hashAlgorithm)
        {
            if (string.IsNullOrWhiteSpace(libraryPath))
                throw new ArgumentException("PKCS#11 kutuphane yolu bos olamaz.", "libraryPath");

            if (string.IsNullOrWhiteSpace(pin))
                throw new ArgumentException("PKCS#11 PIN bos olamaz.", "pin");

            if (keyId == null || keyId.Length == 0)
                throw new ArgumentException("PKCS#11 private key id bos olamaz.", "keyId");

            this.libraryPath = libraryPath;
            this.pin = pin;
            // The array is cloned so the caller changing its own array later cannot change which
            // key Sign looks up.
            this.keyId = (byte[])keyId.Clone();
            this.tokenSelector = tokenSelector;
            this.slotSelector = slotSelector;
            // A null or blank hash name becomes "SHA-256", so GetHashAlgorithm never returns an
            // empty value.
            this.hashAlgorithm = string.IsNullOrWhiteSpace(hashAlgorithm) ? "SHA-256" : hashAlgorithm;
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            // This is fixed at RSA to match the CKM_RSA_PKCS mechanism used in Sign.
            return "RSA";
        }

        /// <summary>
        /// No session is kept in a field. Each call goes through WithSession with the stored
        /// library path, PIN and selectors, and all token work happens inside the lambda.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            AppLogger.Info("[PKCS11] Sign basladi. MessageBytes=" + message.Length + " KeyId=" + HexToString(keyId));
            SignWorkerTrace.Mark("PKCS11_SIGN_START", "MessageBytes=" + message.Length + " KeyId=" + HexToString(keyId));

            return Pkcs11SignatureProvider.WithSession<byte[]>(libraryPath, pin, tokenSelector, slotSelector, session =>
            {
                AppLogger.Info("[PKCS11] Sign session login tamamlandi, private key aranıyor.");
                SignWorkerTrace.Mark("PKCS11_LOGIN_DONE", "Private key araniyor");
                IObjectHandle privateKey = Pkcs11SignatureProvider.FindPrivateKey(session, keyId);
                SignWorkerTrace.Mark("PKCS11_PRIVATE_KEY_DONE", "Key bulundu");
                // CKM_RSA_PKCS applies PKCS#1 v1.5 padding but does not hash. The hashing and the
                // DigestInfo encoding must therefore be done here, before session.Sign.
                IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                byte[] digestInfo = CreateDigestInfo(message);
                SignWorkerTrace.Mark("PKCS11_SESSION_SIGN_START", "DigestInfoBytes=" + digestInfo.Length);
                byte[] signature = session.Sign(mechanism, privateKey, digestInfo);
                // A null signature is logged as 0 bytes and is returned unchanged to the caller.
                AppLogger.Info("[PKCS11] Sign tamamlandi. SignatureBytes=" + (signature == null ? 0 : signature.Length));
                SignWorkerTrace.Mark("PKCS11_SIGN_DONE", "SignatureBytes=" + (signature == null ? 0 : signature.Length));
                return signature;
            });
        }

        /// <summary>
        /// The result is the prefix followed directly by the raw digest. For the default SHA-256,
        /// the 32 digest bytes sit right after the prefix bytes.
        /// </summary>
        private byte[] CreateDigestInfo(byte[] message)
        {
            byte[] digest = ComputeDigest(message);
            byte[] prefix = GetDigestInfoPrefix();
            byte[] value = new byte[prefix.Length + digest.Length];

            Buffer.BlockCopy(prefix, 0, value, 0, prefix.Length);
            Buffer.BlockCopy(digest, 0, value, prefix.Length, digest.Length);

            return value;
        }

        private byte[] ComputeDigest(byte[] message)
        {
            // Any name other than SHA1, SHA384 or SHA512 falls to the SHA-256 branch, and
            // GetDigestInfoPrefix falls back the same way. This keeps the digest and its prefix
            // paired.
            string normalized = NormalizeHashAlgorithm();
            switch (normalized)
            {
                case "SHA1":
                    using (SHA1 sha1 = SHA1.Create())
                        return sha1.ComputeHash(message);
                case "SHA384":
                    using (SHA384 sha384 = SHA384.Create())
                        return sha384.ComputeHash(message);
                case "SHA512":
                    using (SHA512 sha512 = SHA512.Create())
                        return sha512.ComputeHash(message);
                default:
                    using (SHA256 sha256 = SHA256.Create())
                        return sha256.ComputeHash(message);
            }
        }

        private byte[] GetDigestInfoPrefix()
        {
            string normalized = NormalizeHashAlgorithm();
            switch (normalized)
            {
                case "SHA1":
                    return HexToBytes("3021300906052b0e03021a05000414");
                case "SHA384":
                    return HexToBytes("3041300d060960864801650304020205000430");
                case "SHA512":
                    return HexToBytes("3051300d060960864801650304020305000440");
                default:
                    return HexToBytes("3031300d060960864801650304020105000420");
            }
        }

        /// <summary>
        /// Hyphens are removed and the name is upper-cased, so "sha-384" becomes "SHA384" and
        /// "SHA-256" becomes "SHA256".
        /// </summary>
        private string NormalizeHashAlgorithm()
        {
            return hashAlgorithm.Replace("-", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Two characters are parsed per byte in base 16. With an odd-length string, integer
        /// division drops the last character.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Each byte becomes two upper-case hex digits, high nibble first; for example {0x0A, 0xFF}
        /// gives "0AFF". A null or empty array gives an empty string.
        /// </summary>
        private static string HexToString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;

            char[] chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                chars[i * 2] = "0123456789ABCDEF"[bytes[i] >> 4];
                chars[i * 2 + 1] = "0123456789ABCDEF"[bytes[i] & 0x0F];
            }
            return new string(chars);
        }
    }
}
