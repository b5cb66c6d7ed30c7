// Stand-in for OpenSSL.NET's RSA (OpenSSL.NET is not served here): key parts and OAEP encryption through BouncyCastle.
using OpenSSL.Core;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace OpenSSL.Crypto
{
    public class RSA
    {
        public enum Padding { OAEP }

        private readonly RsaKeyParameters publicKey;
        private readonly RsaPrivateCrtKeyParameters privateKey;

        internal RSA(RsaKeyParameters publicKey, RsaPrivateCrtKeyParameters privateKey)
        {
            this.publicKey = publicKey;
            this.privateKey = privateKey;
        }

        public BigNumber PublicModulus { get { return new BigNumber(publicKey.Modulus); } }
        public BigNumber PublicExponent { get { return new BigNumber(publicKey.Exponent); } }
        public BigNumber PrivateExponent { get { return new BigNumber(privateKey.Exponent); } }

        /// <summary>
        /// The padding argument is ignored and OAEP is always used; this stub's Padding offers only
        /// OAEP, while OpenSSL.NET's RSA.Padding also offers other schemes.
        /// </summary>
        public byte[] PublicEncrypt(byte[] data, Padding padding)
        {
            return Oaep(true, publicKey, data);
        }

        public byte[] PrivateDecrypt(byte[] data, Padding padding)
        {
            return Oaep(false, privateKey, data);
        }

        private static byte[] Oaep(bool encrypt, ICipherParameters key, byte[] data)
        {
            OaepEncoding oaep = new OaepEncoding(new RsaEngine());
            oaep.Init(encrypt, key);
            return oaep.ProcessBlock(data, 0, data.Length);
        }
    }
}
