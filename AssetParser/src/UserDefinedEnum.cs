/*
 * Reads and writes a user-defined enum record. The constructor parses an 8-byte lead, an entry
 * count and per-entry fields into SaveObjects; Construct emits the same layout from TheStats, so
 * both must change together.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class UserDefinedEnum : CoreItem
    {
        public UserDefinedEnum() { }

        public UserDefinedEnum(BinaryReader reader, ReadFile fileReader, int name) : base(fileReader, 1, name, name)
        {
            Tools.Blank(reader, 8);
            int size = reader.ReadInt32();
            
            for (int i = 0; i < size; i++)
            {
                SaveObject entry = new SaveObject(this, fileReader, i, fileReader.GetHeaderIndex("DisplayNames"), 0, fileReader.GetHeaderIndex("DisplayNames"), 0, reader.BaseStream.Position);
                entry.AddHStat(reader.ReadInt32());
                Tools.Expect(reader, 0);
                entry.AddStat(reader.ReadByte());
            }
            
            // A single byte of 1 closes the record, and Construct appends it last.
            Tools.Expect(reader.ReadByte(), 1);
        }

        public static void Construct(CoreItem theObj, ReadFile fileReader, List<byte> builder)
        {
            builder.AddRange(new byte[8]);
            builder.AddBits(theObj.TheStats.Count);
            for (int i = 0; i < theObj.TheStats.Count; i++)
            {
                // Each entry writes its int value, a zero separator, then its byte value, matching
                // the read order.
                builder.AddBits((int)(theObj.TheStats[i] as SaveObject).GetValue(0));
                builder.AddBits(0);
                builder.Add((theObj.TheStats[i] as SaveObject).GetValue<byte>(1));
            }
            builder.Add(1);
        }
    }
}
