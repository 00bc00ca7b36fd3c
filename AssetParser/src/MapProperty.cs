/*
 * Reads and writes a map property in two layouts chosen by ReadFile.Version. Above 414, the map
 * structure constructor reads the key and value type indices and adds one child per entry. Each
 * child reads its key and value through Tools.ClassCreate by type name, and Rebuild writes them
 * back through Tools.ClassInvoke with the same names. At 414 and below, each entry is a name
 * index, a tag and a StructProperty, and Rebuild writes those from TheStats. KeyType and ValueType
 * hold type names as text while no asset is attached, and UpdateRefs turns them back into indices.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetParser
{
    public class MapProperty : CoreItem
    {
        private int mKey;
        private int mValue;
        private string importKey;
        private string importValue;

        // The key and value types as words, so that an exported map keeps them
        public string KeyType
        {
            get { return Asset.GetHeaderRef(mKey); }
            // Without an asset the text is parked in importKey, and UpdateRefs applies it once
            // Asset is set.
            set { if (Asset == null) importKey = value; else mKey = Asset.GetHeaderIndex(value); }
        }
        public string ValueType
        {
            get { return Asset.GetHeaderRef(mValue); }
            set { if (Asset == null) importValue = value; else mValue = Asset.GetHeaderIndex(value); }
        }

        public MapProperty() { }

        public MapProperty(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int subType, int arrayCount) : base(fileReader, index, name, subType)
        {
            for (int x = 0; x < arrayCount; x++)
            {
                // Each entry is a name index and an int kept as the SaveObject's Tag, followed by
                // the entry's properties read with the map's subType.
                int mProperty = reader.ReadInt32();
                int mData = reader.ReadInt32();

                var theObj = new SaveObject(this, fileReader, x, mProperty);
                theObj.Tag = mData;
                TheSubs.Add(new StructProperty(x, reader, fileReader, length, mProperty, subType));
            }
        }

        // For Map Arrays
        public MapProperty(int mKey, int mValue, BinaryReader reader, ReadFile fileReader, int x, int name, int length, int type) : base(fileReader, x, name, type)
        {
            this.mKey = mKey;
            this.mValue = mValue;
            // A leading zero is consumed. Anything else belongs to the key, so the stream steps
            // back to reread it.
            if (reader.ReadInt32() != 0)
            {
                reader.BaseStream.Position -= 4; // This is for property names at the start of the set
            }

            // The key is created at index x and the value at x + 1. The map structure constructor
            // passes x * 2, so entry 3 uses indices 6 and 7. Both are read one after the other
            // from the current position.
            Tools.ClassCreate(fileReader.GetHeaderRef(mKey), this, reader, fileReader, x, name, 0, mKey, length, 0, reader.BaseStream.Position, false);
            Tools.ClassCreate(fileReader.GetHeaderRef(mValue), this, reader, fileReader, x + 1, name, 0, mValue, length, 0, reader.BaseStream.Position, false);
        }

        // For Map Structures
        public MapProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(fileReader, index, name, type)
        {
            mKey = 0;
            mValue = 0;
            // Only newer layouts carry the key and value type indices, each followed by a zero.
            // Older layouts leave both at 0.
            if (ReadFile.Version > 414)
            {
                mKey = reader.ReadInt32();
                reader.Expect(0);
                mValue = reader.ReadInt32();
                reader.Expect(0);
            }
            // reader.Blank(5) sits where Rebuild writes five zero bytes before the count.
            reader.Blank(5);
            int totalArrayItems = reader.ReadInt32();
            if (ReadFile.Version > 414)
            {
                
                // The header SaveObject goes under the parent, with the key and value type indices
                // as its stats. This map is attached to the parent before its entries are read.
                var theObj1 = new SaveObject(theObj, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
                theObj1.AddHStat(mKey);
                theObj1.AddHStat(mValue);
                theObj.TheSubs.Add(this);
                for (int x = 0; x < totalArrayItems; x++)
                {
                    // Each entry gets a SaveObject under this map at the current position, then a
                    // child MapProperty that reads one key and one value.
                    new SaveObject(this, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
                    TheSubs.Add(new MapProperty(mKey, mValue, reader, fileReader, x * 2, name, length, type));
                }
                return;
            }
            
            // In the older layout this object only reads. A separate MapProperty holding the
            // entries is what gets added to the parent.
            new SaveObject(theObj, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
            theObj.TheSubs.Add(new MapProperty(index, reader, fileReader, length, name, type, totalArrayItems));
        }

        public override void UpdateRefs(ReadFile fileReader)
        {
            base.UpdateRefs(fileReader);
            // Called once an asset is attached, so the parked type names become name map indices.
            KeyType = importKey;
            ValueType = importValue;
        }

        // Rebuilding
        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, MapProperty theObj, bool fromStruct)
        {
            List<byte> subBuilder = new List<byte>();
            if (ReadFile.Version > 414)
            {
                for (int x = 0; x < theObj.TheSubs.Count; x++)
                {            
                    // For each child, the key is rebuilt from its first stat and the value from
                    // its second, the order ClassCreate read them in. The key and value type names
                    // pick the class whose Rebuild is invoked.
                    Tools.ClassInvoke(fileReader.GetHeaderRef(theObj.mKey), "Rebuild", subBuilder, fileReader, theObj.TheSubs[x].TheStats[0], theObj.TheSubs[x], false);
                    Tools.ClassInvoke(fileReader.GetHeaderRef(theObj.mValue), "Rebuild", subBuilder, fileReader, theObj.TheSubs[x].TheStats[1], theObj.TheSubs[x], false);
                }
                // Example: two entries of 10 bytes each make subBuilder 20 bytes long, so 28 is
                // written as a long.
                builder.AddBits((long)(subBuilder.Count + 8)); // Length of data after length and flags, this includes the total count data
                builder.AddBits((long)theObj.mKey);
                builder.AddBits((long)theObj.mValue);
                builder.AddRange(new byte[5]);
                builder.AddBits(theObj.TheSubs.Count);
                builder.AddRange(subBuilder);
                return;
            }

            // Older layout: each stat's property name is turned back into a name index, then its
            // tag is written, then the sub whose Index matches the stat's Index.
            for (int x = 0; x < theObj.TheStats.Count; x++)
            {
                subBuilder.AddBits(fileReader.GetHeaderIndex(((SaveObject)theObj.TheStats[x]).PropertyName));
                subBuilder.AddBits(((SaveObject)theObj.TheStats[x]).Tag);
                StructProperty.Construct(theObj.TheSubs.FirstOrDefault(y => y.Index == ((SaveObject)theObj.TheStats[x]).Index), fileReader, subBuilder);
            }

            // Unlike the newer layout, the length is passed as an int, followed by nine zero bytes
            // and the stat count before the entries.
            builder.AddBits(subBuilder.Count + 8); // Length of data after length and flags
            builder.AddRange(new byte[9]);
            builder.AddBits(theObj.TheStats.Count);
            builder.AddRange(subBuilder);
        }
    }

}
