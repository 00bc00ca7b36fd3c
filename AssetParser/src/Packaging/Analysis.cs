/*
 * Reads a table of fixed-size records and then a table of byte-prefixed names from a binary
 * stream, and writes one CSV line per record to tex.csv in the working directory. UtocGlobal
 * drives the read, and each UtocLinked takes exactly 28 bytes (2+1+1+4+8+8+8). A record's nameID
 * indexes the name table. The number of names read is the largest nameID plus one, so names are
 * expected in ID order.
 */
using System;
using System.IO;
using System.Linq;


namespace AssetParser.Packaging
{
    public class UtocGlobal
    {
        private UtocLinked[] linkedList;
        private string[] nameList;
        public UtocGlobal(BinaryReader reader)
        {

            int count = reader.ReadInt32();
            linkedList = new UtocLinked[count];
            for (int i = 0; i < count; i++)
            {
                linkedList[i] = new UtocLinked(reader);
            }
            // When count is zero, Max has no elements and throws, so at least one record is
            // needed.
            var nameCount = linkedList.Max(x => x.nameID) + 1;
            reader.ReadBytes(8);
            // Skips zero padding before the names; PeekChar returns -1 at end of stream, which
            // also ends the loop.
            while (reader.PeekChar() == 0) { reader.ReadByte(); }
            nameList = new string[nameCount];
            for (int i = 0; i < nameCount; i++)
            {
                nameList[i] = reader.ReadBytePrefixedString();
            }
            string[] lines = new string[count];
            for (int i = 0; i < count; i++)
            {
                // Each line holds the name, the three 8-byte fields as space-separated hex, and
                // the same fields as unsigned 64-bit integers in the machine's byte order.
                lines[i] = $"{nameList[linkedList[i].nameID]}, {BitConverter.ToString(linkedList[i].unknown4).Replace("-", " ")}, {BitConverter.ToString(linkedList[i].unknown5).Replace("-", " ")}, {BitConverter.ToString(linkedList[i].unknown6).Replace("-", " ")}, {BitConverter.ToUInt64(linkedList[i].unknown4, 0)}, {BitConverter.ToUInt64(linkedList[i].unknown5, 0)}, {BitConverter.ToUInt64(linkedList[i].unknown6, 0)}";
            }
            Console.WriteLine(1);
            File.WriteAllLines("tex.csv", lines);
            Console.WriteLine(2);
        
        }
    }
    public class UtocLinked
    {
        public short nameID;
        public byte unknown;
        public byte unknown2;
        public uint unknown3;
        public byte[] unknown4;
        public byte[] unknown5;
        public byte[] unknown6;
        /// <summary>
        /// Field reads follow the on-disk order, so reordering them shifts every later record.
        /// </summary>
        public UtocLinked(BinaryReader reader)
        {
            nameID   = reader.ReadInt16();
            unknown  = reader.ReadByte();
            unknown2 = reader.ReadByte();
            unknown3 = reader.ReadUInt32();
            unknown4 = reader.ReadBytes(8);
            unknown5 = reader.ReadBytes(8);
            unknown6 = reader.ReadBytes(8);

        }

    }
}
