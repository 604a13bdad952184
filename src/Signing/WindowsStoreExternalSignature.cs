/*
 * Signs data for iText with the RSA private key of a Windows certificate, reporting the configured
 * hash name and 'RSA' through the two getter methods. Sign hashes the given message itself and
 * applies PKCS#1 v1.5 padding. It tries GetRSAPrivateKey first, then the legacy PrivateKey
 * property, and throws NotSupportedException when neither yields an RSA key.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf.security;

namespace DesktopPdfSigner.Signing
{
    public sealed class WindowsStoreExternalSignature : IExternalSignature
    {
        private readonly X509Certificate2 _certificate;
        private readonly string _hashAlgorithm;

        public WindowsStoreExternalSignature(X509Certificate2 certificate, string hashAlgorithm)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("Sertifikanin private key'i yok.", "certificate");
            }

            _certificate = certificate;
            _hashAlgorithm = hashAlgorithm;
        }

        public byte[] Sign(byte[] message)
        {
            // 'SHA-256' becomes 'SHA256' after removing hyphens and uppercasing, the form
            // HashAlgorithmName expects.
            HashAlgorithmName hashName = new HashAlgorithmName(_hashAlgorithm.Replace("-", string.Empty).ToUpperInvariant());
            using (RSA rsa = _certificate.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    return rsa.SignData(message, hashName, RSASignaturePadding.Pkcs1);
                }
            }

            // Fallback for keys that GetRSAPrivateKey did not return. The hash name is mapped to
            // its OID for the older SignData overload.
            RSACryptoServiceProvider rsaCsp = _certificate.PrivateKey as RSACryptoServiceProvider;
            if (rsaCsp != null)
            {
                return rsaCsp.SignData(message, CryptoConfig.MapNameToOID(hashName.Name));
            }

            throw new NotSupportedException("Bu sertifika icin RSA private key acilamadi.");
        }

        public string GetHashAlgorithm()
        {
            return _hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }
    }
}
