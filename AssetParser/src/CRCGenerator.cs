/*
 * Builds two 256-entry lookup tables once, when the type is first used, and combines two 16-bit
 * hashes of a string into one int.
 */
using System.Text;

namespace AssetParser
{
    /// <summary>
    /// The hash stored after each name of the name map: the case-insensitive hash in the low 16
    /// bits, the case-preserving hash in the high 16 bits.
    /// </summary>
    public static class CRCGenerator
    {
        private static readonly uint[] CaseTable = CreateTable(false);
        private static readonly uint[] Crc32Table = CreateTable(true);

        /// <summary>
        /// The reflected table shifts right and tests the low bit. The other starts each entry at i
        /// &lt;&lt; 24, shifts left and tests the top bit.
        /// </summary>
        private static uint[] CreateTable(bool reflected)
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = reflected ? i : i << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    if (reflected)
                        crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                    else
                        crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
                table[i] = crc;
            }
            return table;
        }

        public static int GenerateHash(string text, Encoding encoding)
        {
            uint caseHash = 0;
            // The first hash runs over the upper-cased text in the given encoding, starting from 0
            // with no final inversion, so texts that differ only in case hash alike.
            foreach (byte b in encoding.GetBytes(text.ToUpperInvariant()))
                caseHash = (caseHash >> 8) ^ CaseTable[(caseHash ^ b) & 0xFF];

            uint crc = 0xFFFFFFFF;
            // The second hash runs over the original text as UTF-32 bytes, starting from all ones
            // and inverted at the end, so it keeps case.
            foreach (byte b in Encoding.UTF32.GetBytes(text))
                crc = (crc >> 8) ^ Crc32Table[(crc ^ b) & 0xFF];
            crc = ~crc;

            // Only the low 16 bits of each hash are kept. For example, crc 0x1234ABCD and caseHash
            // 0x00005678 give 0xABCD5678.
            return (int)((crc & 0xFFFF) << 16 | (caseHash & 0xFFFF));
        }
    }
}
