/*
 * Reads and writes a set property in one of two layouts, chosen by ReadFile.Version. Above 414 the
 * header names a key type, and each element is a child SetProperty whose value is built and
 * rebuilt by the class named after that key type, through Tools.ClassCreate and Tools.ClassInvoke.
 * At 414 or below, the elements are plain 32-bit ints kept as stats of one child. Rebuild writes
 * the same header and elements back, so its byte order must keep matching the structure
 * constructor.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class SetProperty : CoreItem
    {
        /// <summary>
        /// Header index of the key type. Rebuild writes it back and uses its name to pick the
        /// element class.
        /// </summary>
        int mKey;
        /// <summary>
        /// Holds a key type name assigned while Asset is still null. UpdateRefs passes it through
        /// KeyType again, so it becomes a header index.
        /// </summary>
        private string importKey;

        // The key type as a word, so that an exported set keeps it
        public string KeyType
        {
            get { return Asset.GetHeaderRef(mKey); }
            set { if (Asset == null) importKey = value; else mKey = Asset.GetHeaderIndex(value); }
        }

        public SetProperty() { }

        public SetProperty(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int subType, int arrayCount) : base(fileReader, index, name, subType)
        {
            
            // Each of the arrayCount ints goes into its own SaveObject under this property.
            // Construct reads these back through TheStats in the same order.
            for (int x = 0; x < arrayCount; x++)
            {
                var theObj = new SaveObject(this, fileReader, index, name, 0, subType, 0, reader.BaseStream.Position);
                theObj.AddStat<int>(reader.ReadInt32());

            }
        }

        // For Set Arrays
        public SetProperty(BinaryReader reader, ReadFile fileReader, int mKey, int x, int name, int length, int type) : base(fileReader, x, name, type)
        {
            this.mKey = mKey;
            // The element is parsed by the class whose name is the key type, with fromStruct
            // false.
            Tools.ClassCreate(fileReader.GetHeaderRef(mKey), this, reader, fileReader, x, name, 0, mKey, length, 0, reader.BaseStream.Position, false);
        }

        // For Set Structures
        public SetProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(fileReader, index, name, type)
        {
            mKey = 0;
            if (ReadFile.Version > 414)
            {
                // The key type int is followed by a 32-bit word that must be 0. Rebuild writes the
                // pair back as one 64-bit value.
                mKey = reader.ReadInt32();
                reader.Expect(0);
            }
            // Five bytes are skipped unread. In the newer layout, Rebuild writes five zero bytes
            // in their place.
            reader.Blank(5);
            int totalArrayItems = reader.ReadInt32();
            if (ReadFile.Version > 414)
            {
                // The stat under the parent keeps the key index, while this object itself joins
                // the parent's subs and holds the elements.
                var theObj1 = new SaveObject(theObj, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
                theObj1.AddHStat(mKey);
                theObj.TheSubs.Add(this);
                for (int x = 0; x < totalArrayItems; x++)
                {
                    new SaveObject(this, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
                    // Element x gets index x*2; for example, the third element (x = 2) gets index
                    // 4.
                    TheSubs.Add(new SetProperty(reader, fileReader, mKey, x * 2, name, length, type));
                }
                return;
            }

            // In the old layout, a new SetProperty reads the int values and is added to the parent
            // in place of this one.
            new SaveObject(theObj, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
            theObj.TheSubs.Add(new SetProperty(index, reader, fileReader, length, name, type, totalArrayItems));
        }

        public override void UpdateRefs(ReadFile fileReader)
        {
            base.UpdateRefs(fileReader);
            KeyType = importKey;
        }

        // Rebuilding

        public static void Construct(SaveObject theData, CoreItem theObj, ReadFile fileReader, List<byte> builder)
        {
            for (int x = 0; x < theObj.TheStats.Count; x++)
            {
                 builder.AddBits(((SaveObject)theObj.TheStats[x]).GetValue<int>(0));
            }
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            List<byte> subBuilder = new List<byte>();
            if (ReadFile.Version > 414)
            {
                var setObj = (SetProperty)theObj;
                for (int x = 0; x < theObj.TheSubs.Count; x++)
                {
                    // Each element is rebuilt by the key type's class from its first stat, into
                    // subBuilder, so that the length can be written first.
                    Tools.ClassInvoke(fileReader.GetHeaderRef(setObj.mKey), "Rebuild", subBuilder, fileReader, theObj.TheSubs[x].TheStats[0], theObj.TheSubs[x], false);
                }
                // The length is the element bytes plus 8; for example, two 4-byte elements give 8
                // + 8 = 16.
                builder.AddBits((long)(subBuilder.Count + 8)); // Length of data after length and flags
                // Written as 64 bits, so it fills both the key int and the zero word that the
                // constructor reads.
                builder.AddBits((long)setObj.mKey);
                builder.AddRange(new byte[5]);
                builder.AddBits(theObj.TheSubs.Count); // Total items in array subs
                builder.AddRange(subBuilder);
                return;
            }

            Construct(theData, theObj, fileReader, subBuilder);
            builder.AddBits(subBuilder.Count + 8L); // Length of data after length and flags
            builder.AddBits(theData.Flag);
            builder.Add(0);
            builder.AddBits(theObj.TheStats.Count);
            builder.AddRange(subBuilder);

        }
    }
}
