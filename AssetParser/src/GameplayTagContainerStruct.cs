/*
 * Reads a gameplay tag container as a count followed by that many pairs of 32-bit integers, and
 * writes it back in the same layout. The structure constructor reads the count and passes it to
 * the array constructor. That constructor stores each pair in its own SaveObject, the first value
 * as a header stat and the second as an int stat.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class GameplayTagContainerStruct : CoreItem
    {
        public GameplayTagContainerStruct() { }

        // For Gameplay Tag Container Arrays
        public GameplayTagContainerStruct(int index, BinaryReader reader, ReadFile fileReader, int name, int arrayCount) : base(fileReader, index, name, name)
        {
            for (int x = 0; x < arrayCount; x++)
            {
                var theObj = new SaveObject(this, fileReader, index, name);
                theObj.AddHStat(reader.ReadInt32());
                theObj.AddStat<int>(reader.ReadInt32());
            }
        }

        // For Gameplay Tag Container Structure
        public GameplayTagContainerStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int name) : base(fileReader, index, name, name)
        {
            int arrayCount = reader.ReadInt32();

            // Records the stream position before the pairs are read.
            new SaveObject(theObj, fileReader, index, name, 0, name, 0, reader.BaseStream.Position);
            theObj.TheSubs.Add(new GameplayTagContainerStruct(index, reader, fileReader, name, arrayCount));
        }

        // Rebuilding
        public static void Construct(SaveObject theData, CoreItem theObj, List<byte> builder)
        {
            for(int x = 0; x < theObj.TheStats.Count; x++)
            {
                var theSubData = (SaveObject)theObj.TheStats[x];
                builder.AddBits(theSubData.GetValue(0));
                builder.AddBits(theSubData.GetValue<int>(1));
            }

        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            List<byte> subBuilder = new List<byte>();
            Construct(theData, theObj, subBuilder);
            // The count is TheStats.Count, the same number of pairs Construct just wrote; unlike
            // ArrayProperty no length prefix precedes it.
            builder.AddBits(theObj.TheStats.Count);
            builder.AddRange(subBuilder);
        }
    }
}
