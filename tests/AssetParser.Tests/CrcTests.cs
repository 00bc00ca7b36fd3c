using System.Text;
using AssetParser;
using Xunit;

namespace AssetParser.Tests {
    public class CrcTests {
        // The standard CRC-32, bit by bit, of the text's UTF-32LE bytes
        private static uint Crc32(string text) {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF32.GetBytes(text)) {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        // Case-insensitive half of "ab"/"AB" in ASCII: bytes 41 42 of "AB", MSB-first table of 0x04C11DB7:
        // 0x41 -> table[0x41] = 0x30476DC0; 0x42 -> (0x30476DC0 >> 8) ^ table[0xC0 ^ 0x42 = 0x82 -> 0x608EDB80] = 0x60BE9CED
        [Fact]
        public void HashHasCaseInsensitiveLowHalfAndCrc32HighHalf() {
            int lower = CRCGenerator.GenerateHash("ab", Encoding.ASCII);
            int upper = CRCGenerator.GenerateHash("AB", Encoding.ASCII);

            Assert.Equal(0x9CED, lower & 0xFFFF);
            Assert.Equal(0x9CED, upper & 0xFFFF);
            Assert.Equal(Crc32("ab") & 0xFFFF, (uint)lower >> 16);
            Assert.Equal(Crc32("AB") & 0xFFFF, (uint)upper >> 16);
        }

        // In UTF-16 the bytes of "AB" are 41 00 42 00: 0x30476DC0, 0x5DBAD7F4, 0xA7E57A1B, 0x67FDF56B
        [Fact]
        public void CaseInsensitiveHalfHashesTheBytesOfTheGivenEncoding() {
            Assert.Equal(0xF56B, CRCGenerator.GenerateHash("ab", Encoding.Unicode) & 0xFFFF);
        }
    }
}
