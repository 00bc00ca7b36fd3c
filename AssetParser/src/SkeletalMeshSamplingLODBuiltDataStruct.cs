/*
 * Keeps a 12-byte block as one stat of 24 hex digits with no separators. Rebuild takes the digits
 * two at a time to restore the bytes unchanged.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class SkeletalMeshSamplingLODBuiltDataStruct : SaveObject
    {
        public SkeletalMeshSamplingLODBuiltDataStruct() { }

        // ISerializedObject Constructor
        public SkeletalMeshSamplingLODBuiltDataStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            AddStat<string>(System.BitConverter.ToString(reader.ReadBytes(12)).Replace("-", string.Empty));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            var hexString = theData.GetValue<string>(0);
            int numberChars = hexString.Length;
            var bytes = new byte[numberChars / 2];
            // Pair i is made of characters 2i and 2i+1; for example "A1" at i = 0 gives bytes[0] =
            // 0xA1.
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = System.Convert.ToByte(hexString.Substring(i, 2), 16);
            builder.AddRange(bytes);
        }
    }
}
