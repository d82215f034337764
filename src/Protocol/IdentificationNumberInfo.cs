/*
 * Wraps an identification number's bytes in a BigInteger, so arrays with equal content compare
 * equal and hash alike and can serve as dictionary keys.
 */
using System.Numerics;

namespace CaoProv.EchonetLite.Protocol
{
    internal class IdentificationNumberInfo
    {
        public BigInteger IdentificationNumber { get; private set; }

        public IdentificationNumberInfo(byte[] identificationNumber)
        {
            // BigInteger reads the bytes little-endian, so trailing zero bytes do not change the
            // value: {0x01} and {0x01, 0x00} make equal keys.
            IdentificationNumber = new BigInteger(identificationNumber);
        }

        public override bool Equals(object obj)
        {
           var other = obj as IdentificationNumberInfo;
            if (other == null)
            {
                return false;
            }
            return IdentificationNumber == other.IdentificationNumber;
        }

        public override int GetHashCode()
        {
            return IdentificationNumber.GetHashCode();
        }
    }
}
