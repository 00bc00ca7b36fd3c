/*
 * Reads one length-prefixed string into a string stat and writes it back with AddString.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class StringAssetReferenceStruct : SaveObject
    {
        public StringAssetReferenceStruct() { }
        

        // ISerializedObject Constructor
        public StringAssetReferenceStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            AddStat<string>(reader.ReadLengthPrefixedString());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            // AddString must emit the same prefixed layout ReadLengthPrefixedString consumes, or
            // later offsets shift.
            builder.AddString(theData.GetValue<string>(0));
        }
    }
}
