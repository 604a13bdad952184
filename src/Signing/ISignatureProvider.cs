/*
 * Source for PDF signing that exposes the certificate and the iTextSharp external signature.
 */
using iTextSharp.text.pdf.security;
using System.Security.Cryptography.X509Certificates;

namespace DesktopPdfSigner.Signing
{
    public interface ISignatureProvider
    {
        X509Certificate2 Certificate { get; }
        IExternalSignature ExternalSignature { get; }
    }
}
