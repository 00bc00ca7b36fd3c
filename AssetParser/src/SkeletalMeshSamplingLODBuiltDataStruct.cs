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
            var theString = theData.GetValue<string>(0);
            int NumberChars = theString.Length;
            var bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = System.Convert.ToByte(theString.Substring(i, 2), 16);
            builder.AddRange(bytes);
        }
    }
}
