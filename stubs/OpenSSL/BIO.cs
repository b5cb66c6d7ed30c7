// Stand-in for OpenSSL.NET's BIO (OpenSSL.NET is not served here): a file read whole or a memory buffer.
using System.IO;

namespace OpenSSL.Core
{
    public class BIO
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public static BIO File(string path, string mode)
        {
            BIO bio = new BIO();
            bio.Write(System.IO.File.ReadAllBytes(path));
            return bio;
        }

        public static BIO MemoryBuffer()
        {
            return new BIO();
        }

        public void Write(byte[] data)
        {
            buffer.Write(data, 0, data.Length);
        }

        internal byte[] ReadAll()
        {
            return buffer.ToArray();
        }
    }
}
