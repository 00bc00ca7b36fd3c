using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class VectorMaterialInputStruct : SaveObject
    {
        public VectorMaterialInputStruct() { }

        // ISerializedObject Constructor
        public VectorMaterialInputStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // Treats a vector material input as an opaque 52-byte block, stored as one
            // dash-separated hex stat. Rebuild parses each two-digit pair back into a byte, so the
            // block is written back unchanged and in order.
            AddStat<string>(System.BitConverter.ToString(reader.ReadBytes(52)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (var i=0; i<hexBytes.Length; i++)
            {
                builder.Add(System.Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
}
