/*
 * Reads one 64-bit integer into a long stat and writes it back unchanged.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class TimespanStruct : SaveObject
    {
        public TimespanStruct() { }

        // ISerializedObject Constructor
        public TimespanStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            AddStat<long>(reader.ReadInt64());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            // Kept as long throughout, so unlike the float structs no precision is lost on
            // rebuild.
            builder.AddBits(theData.GetValue<long>(0));
        }
    }
}
