// Stand-in for OpenSSL.NET's Cipher and CipherContext (OpenSSL.NET is not served here): AES-256-CBC through BouncyCastle.
// The key and IV that the cipher needs are the first bytes of those given, the IV filled up with zeros.
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace OpenSSL.Crypto
{
    public class Cipher
    {
        public static readonly Cipher AES_256_CBC = new Cipher(32, 16);

        internal readonly int KeyLength;
        internal readonly int IVLength;

        private Cipher(int keyLength, int ivLength)
        {
            KeyLength = keyLength;
            IVLength = ivLength;
        }
    }

    public class CipherContext
    {
        private readonly Cipher cipher;

        public CipherContext(Cipher cipher)
        {
            this.cipher = cipher;
        }

        public byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            return Crypt(true, data, key, iv);
        }

        public byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            return Crypt(false, data, key, iv);
        }

        private byte[] Crypt(bool encrypt, byte[] data, byte[] key, byte[] iv)
        {
            byte[] fullIV = new byte[cipher.IVLength];
            Buffer.BlockCopy(iv, 0, fullIV, 0, Math.Min(iv.Length, fullIV.Length));
            PaddedBufferedBlockCipher aes = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()));
            aes.Init(encrypt, new ParametersWithIV(new KeyParameter(key, 0, cipher.KeyLength), fullIV));
            return aes.DoFinal(data);
        }
    }
}
