/*
 * Reads array properties into a CoreItem tree and writes them back to bytes. The structure
 * constructor reads the type, flag and element count, then hands the rest to the array
 * constructor. That constructor builds each element either as a SaveObject plus StructProperty
 * pair or by class name through Tools.ClassCreate. Rebuild reverses this, serialising the elements
 * into a separate buffer first so their size is known before the header is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetParser
{
    public class ArrayProperty : CoreItem
    {
        public ArrayProperty() { }

        public ArrayProperty(ReadFile fileReader, int index, int name, int subType) : base(fileReader, index, name, subType) { }

        // For Arrays
        public ArrayProperty(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int subType, int arrayCount) : base(fileReader, index, name, subType)
        {
            string subTypeClass = fileReader.GetHeaderRef(subType);
            if (subTypeClass == "StructProperty") // This structure has been seen using the length, type and flag information
            {
                // Newer versions carry an inner header whose length and SubType replace the values
                // passed in for every element read below.
                if (ReadFile.Version > 412)
                {
                    reader.ReadInt32(); // Class name again
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.Expect(0);

                    length = reader.ReadInt32();

                    reader.Expect(0);
                    SubType = reader.ReadInt32();
                    Storage = reader.ReadBytes(20);
                    fileReader.ExtraByte(reader, true);
                }
                for(int x = 0; x < arrayCount; x++)
                {
                    new SaveObject(this, fileReader, x, name, 0, subType, 0, reader.BaseStream.Position).ValueArray.Add(new HeaderDataObject(fileReader, SubType));
                    TheSubs.Add(new StructProperty(x, reader, fileReader, length, SubType, SubType));
                }

            }
            else
            {
                // When the length equals the element count, each element is read with length 1,
                // e.g. 8 elements with length 8; otherwise the full length is passed to each
                // element.
                if(arrayCount == length)
                    length = 1;
                for (int x = 0; x < arrayCount; x++)
                {
                    Tools.ClassCreate(subTypeClass, this, reader, fileReader, x, name, 0, subType, length, 0, reader.BaseStream.Position, false);
                }

            }
        }

        // For Array Structures
        public ArrayProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct)
        {
            var newType = reader.ReadInt32();
            reader.Blank(4);
            fileReader.ExtraByte(reader, true);
            // Element count; it takes 4 bytes, which is why length - 4 is passed on, e.g. 20
            // becomes 16.
            var totalReads = reader.ReadInt32();
            
            new SaveObject(theObj, fileReader, index, name, 0, type, 0, reader.BaseStream.Position).ValueArray.Add(new HeaderDataObject(fileReader, newType));
            theObj.TheSubs.Add(new ArrayProperty(index, reader, fileReader, length - 4, name, newType, totalReads));
        }

        // Rebuilding

        public static void Construct(SaveObject theData, CoreItem theObj, ReadFile fileReader,  List<byte> builder)
        {

            string subTypeClass = fileReader.GetHeaderRef(((HeaderDataObject)theData.ValueArray[0]).Value);
            if (subTypeClass == "StructProperty") // This structure has been seen using the length, type and flag information
            {
                if (ReadFile.Version > 412)
                {
                    builder.AddBits(theObj.PropertyName);
                    builder.AddBits(0);
                    builder.AddBits(theData.GetValue(0));
                    builder.AddBits(0);
                }
                // Struct arrays are handed whole to the struct Rebuild once, so the per-element
                // loop below is skipped.
                Tools.ClassInvoke(subTypeClass, "Rebuild", builder, fileReader, theData, theObj, false);
                return;
            }
            // Other element types are rebuilt one stat at a time, each paired with the sub whose
            // Index matches; FirstOrDefault yields null when none matches.
            for(int x = 0; x < theObj.TheStats.Count; x++)
            {
                var theStat = (SaveObject)theObj.TheStats[x];
                var theSub = theObj.TheSubs.FirstOrDefault(y => y.Index == theStat.Index);
                Tools.ClassInvoke(subTypeClass, "Rebuild", builder, fileReader, theStat, theSub, false);
            }
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            List<byte> subBuilder = new List<byte>();
            Construct(theData, theObj, fileReader, subBuilder);
            // Computed as a long; the extra 4 covers the element count written after the flag,
            // e.g. a 12-byte body gives 16.
            builder.AddBits(subBuilder.Count + 4L); // Length of data after length and flags
            builder.AddBits(theData.GetValue(0));
            builder.AddBits(0);
            builder.ExtraByte(fromStruct);
            builder.AddBits(theObj.TheStats.Count);
            builder.AddRange(subBuilder);
        }
    }
}
