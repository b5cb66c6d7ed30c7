// Stand-in for OpenSSL.NET's BigNumber (OpenSSL.NET is not served here): ToString() gives the hexadecimal digits.
using Org.BouncyCastle.Math;

namespace OpenSSL.Core
{
    public class BigNumber
    {
        private readonly BigInteger value;

        internal BigNumber(BigInteger value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value.ToString(16);
        }
    }
}
