// Stand-in for OpenSSL.NET's X509Certificate (OpenSSL.NET is not served here): a DER certificate read through BouncyCastle.
using System.IO;
using OpenSSL.Core;
using OpenSSL.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace OpenSSL.X509
{
    /// <summary>
    /// Parses a DER certificate with BouncyCastle; the public key it hands out has no private half,
    /// and Verify turns any exception into false.
    /// </summary>
    public class X509Certificate
    {
        private readonly Org.BouncyCastle.X509.X509Certificate certificate;

        private X509Certificate(Org.BouncyCastle.X509.X509Certificate certificate)
        {
            this.certificate = certificate;
        }

        public static X509Certificate FromDER(BIO bio)
        {
            Org.BouncyCastle.X509.X509Certificate certificate = new X509CertificateParser().ReadCertificate(bio.ReadAll());
            if (certificate == null)
                throw new InvalidDataException("No certificate in the data");
            return new X509Certificate(certificate);
        }

        public byte[] DER { get { return certificate.GetEncoded(); } }

        public CryptoKey PublicKey { get { return new CryptoKey((RsaKeyParameters)certificate.GetPublicKey(), null); } }

        public int SerialNumber { get { return certificate.SerialNumber.IntValue; } }

        public bool Verify(CryptoKey key)
        {
            try
            {
                certificate.Verify(key.publicKey);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
