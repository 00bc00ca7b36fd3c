/*
 * Reads four 32-bit floats into double stats, indexed 0 to 3 in stream order, and writes them back
 * as floats in that order.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class Vector4Struct : SaveObject
    {
        public Vector4Struct() { }

        // ISerializedObject Constructor
        public Vector4Struct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            // Each double is narrowed to float, so every value must still fit float range and
            // precision to round-trip.
            builder.AddBits((float)theData.GetValue<double>(0));
            builder.AddBits((float)theData.GetValue<double>(1));
            builder.AddBits((float)theData.GetValue<double>(2));
            builder.AddBits((float)theData.GetValue<double>(3));
        }
    }
}
