// Stand-in for OpenSSL.NET's CryptoKey (OpenSSL.NET is not served here): an RSA key read from an encrypted PEM file.
using System.IO;
using OpenSSL.Core;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

namespace OpenSSL.Crypto
{
    /// <summary>
    /// Wraps an RSA key that BouncyCastle's PemReader parses from a password-protected PEM, and
    /// rebuilds the public half from the private key's modulus and public exponent.
    /// </summary>
    public class CryptoKey
    {
        private readonly RSA rsa;
        internal readonly RsaKeyParameters publicKey;

        internal CryptoKey(RsaKeyParameters publicKey, RsaPrivateCrtKeyParameters privateKey)
        {
            this.publicKey = publicKey;
            rsa = new RSA(publicKey, privateKey);
        }

        private class Password : IPasswordFinder
        {
            private readonly string password;
            public Password(string password) { this.password = password; }
            public char[] GetPassword() { return password.ToCharArray(); }
        }

        public static CryptoKey FromPrivateKey(BIO bio, string password)
        {
            PemReader reader = new PemReader(new StreamReader(new MemoryStream(bio.ReadAll())), new Password(password));
            object pem = reader.ReadObject();
            if (pem is AsymmetricCipherKeyPair)
                pem = ((AsymmetricCipherKeyPair)pem).Private;
            RsaPrivateCrtKeyParameters key = (RsaPrivateCrtKeyParameters)pem;
            return new CryptoKey(new RsaKeyParameters(false, key.Modulus, key.PublicExponent), key);
        }

        public RSA GetRSA()
        {
            return rsa;
        }
    }
}
