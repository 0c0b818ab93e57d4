using System.Linq;

namespace SOLNOTEC.Support
{
    public static class ByteArray
    {
        /// <summary>
        /// True when both arrays hold the same bytes in the same order.
        /// </summary>
        public static bool areEqual(byte[] a, byte[] b)
        {
            return a.SequenceEqual(b);
        }
    }
}
