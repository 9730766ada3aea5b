/*
 * Bit tricks on 32-bit unsigned values: counting the set bits, and isolating the highest or the
 * lowest set bit.
 */
namespace WelveMex.Common
{
    public static class OsMath
    {
        public static int CountBit(uint i)
        {
            // Pairwise sums widen from 1-bit fields to 16-bit fields; for example, 0xFF gives 8.
            i = (i & 0x55555555) + (i >> 1 & 0x55555555);
            i = (i & 0x33333333) + (i >> 2 & 0x33333333);
            i = (i & 0x0f0f0f0f) + (i >> 4 & 0x0f0f0f0f);
            i = (i & 0x00ff00ff) + (i >> 8 & 0x00ff00ff);
            return (int)((i & 0xffff) + (i >> 16 & 0xffff));
        }

        public static uint GetMSB(uint i)
        {
            if (i == 0) return 0;
            i |= i >> 1;
            i |= i >> 2;
            i |= i >> 4;
            i |= i >> 8;
            i |= i >> 16;
            // After the shifts, every bit at or below the highest set bit is on, so 0b1011 becomes
            // 0b1111. XOR with its shift by one then leaves 0b1000.
            return i ^ i >> 1;
        }
        /// <summary>
        /// -i &amp; i keeps only the lowest set bit: 12 gives 4, and 0 gives 0.
        /// </summary>
        public static uint GetLSB(uint i) => (uint)(-i & i);
    }
}
