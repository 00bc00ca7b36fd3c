/*
 * Reads three 32-bit integers into int stats and writes them back in the same order; the struct
 * has no count or length prefix of its own.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class SoftClassPathStruct : SaveObject
    {
        public SoftClassPathStruct() { }

        // ISerializedObject Constructor
        public SoftClassPathStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            AddStat<int>(reader.ReadInt32());
            AddStat<int>(reader.ReadInt32());
            AddStat<int>(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            // Stats 0, 1 and 2 must be present and hold ints, matching the order the constructor
            // added them.
            builder.AddBits(theData.GetValue<int>(0));
            builder.AddBits(theData.GetValue<int>(1));
            builder.AddBits(theData.GetValue<int>(2));
        }
    }
}
