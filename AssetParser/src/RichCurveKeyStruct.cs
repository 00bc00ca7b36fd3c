/*
 * Keeps a 27-byte rich curve key as seven stats: the first 3 bytes as one dash-separated hex
 * string, then six 32-bit floats. Rebuild writes them back in the same order, parsing each hex
 * pair into a byte and narrowing each double back to a float.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class RichCurveKeyStruct : SaveObject
    {
        public RichCurveKeyStruct() { }

        // ISerializedObject Constructor
        public RichCurveKeyStruct(CoreItem theObj, ReadFile fileReader,BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            AddStat<string>(System.BitConverter.ToString(reader.ReadBytes(3)));
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (var i=0; i<hexBytes.Length; i++)
            {
                builder.Add(System.Convert.ToByte(hexBytes[i], 16));
            }
            for(var i = 1; i < 7; i++)
            {
                // Stats 1 to 6 were read as floats and only widened to double, so narrowing them
                // again gives back the same float values.
                builder.AddBits((float)theData.GetValue<double>(i));
            }
        }
    }
}
