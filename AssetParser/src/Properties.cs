/*
 * Reads and writes the tagged property values of an asset, with one class per property kind, each
 * a SaveObject. The long constructor receives header fields that its caller has already read and
 * passes them to the base. It then reads the value from the BinaryReader and stores it in
 * ValueArray through AddStat, AddHStat or AddLStat. The static Rebuild writes those same slots
 * back into a byte list in file order. When fromStruct is set, reading first goes through
 * ReadFile.ExtraByte, and Rebuild first writes a prefix, usually AddLPN with the value's byte size
 * and Flag, while the needsInit constructor seeds empty slots shaped like a read value.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace AssetParser
{
    public class AssetObjectProperty : SaveObject {
        public AssetObjectProperty() {
        }
        /// <summary>
        /// Binds the property to fileReader; with needsInit it also seeds one empty string slot,
        /// the slot Rebuild reads as index 0, so a newly made property can be rebuilt without being
        /// read first.
        /// </summary>
        public AssetObjectProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<string>() };
            }
        }
        /// <summary>
        /// The header arguments are only forwarded to the base; the value itself is one
        /// length-prefixed string read after ExtraByte.
        /// </summary>
        public AssetObjectProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadLengthPrefixedString());
        }

        /// <summary>
        /// Inside a struct, AddLPS receives both Flag and the string and writes them together;
        /// elsewhere only the string is written, through AddString.
        /// </summary>
        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPS(theData.GetValue<string>(0), theData.Flag, fromStruct);
            }
            else
            {
                builder.AddString(theData.GetValue<string>(0));
            }
        }
    }
    public class BoolProperty : SaveObject {
        public BoolProperty() {
        }
        public BoolProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                // One byte slot, matching the single byte that the reading constructor stores.
                ValueArray = new List<DataObject> { new DataObject<byte>() };
            }
        }
        // The value is a byte of the tag, before the extra byte; in an array, one byte an element
        public BoolProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            AddStat(reader.ReadByte());
            fileReader.ExtraByte(reader, fromStruct);
        }

        /// <summary>
        /// Mirrors the read order: inside a struct the AddLPN prefix comes first, with size 0 and
        /// false as its last argument unlike the numeric properties, then the value byte, and
        /// ExtraByte only after it rather than before.
        /// </summary>
        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPN(0, theData.Flag, false);
            }
            builder.Add(theData.GetValue<byte>(0));
            builder.ExtraByte(fromStruct);
        }
    }
    public class ByteProperty : SaveObject {
        public ByteProperty() {
        }
        public ByteProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                // Seeds a name slot followed by a byte slot.
                ValueArray = new List<DataObject> { new HeaderDataObject(), new DataObject<byte>() };
            }
        }
        // The tag holds the enum name (its number goes to Tag); the value is a byte when that name
        // is None, else a name. In an array a length of 1 means byte elements.
        public ByteProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            bool isByte = length == 1;
            if (fromStruct)
            {
                AddHStat(reader.ReadInt32());
                Tag = reader.ReadInt32();
                fileReader.ExtraByte(reader, fromStruct);
                // Inside a struct the earlier length test is overridden: only an enum name that
                // resolves to "None" keeps the value as a single byte, and any other name makes
                // the value a name plus an int.
                isByte = fileReader.GetHeaderRef(GetValue(0)) == "None";
            }
            if (isByte)
            {
                AddStat(reader.ReadByte());
            }
            else
            {
                // Non-byte value: a name index kept as a header slot, then an int kept as a plain
                // slot, eight bytes in all.
                AddHStat(reader.ReadInt32());
                AddStat(reader.ReadInt32());
            }
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            // first skips the enum-name slot that only struct-read values carry, so
            // ValueArray[first] is the value itself.
            int first = fromStruct ? 1 : 0;
            // Byte versus name is decided from the stored slot's type rather than by looking the
            // enum name up again, so the layout written follows whatever type that slot holds.
            bool isByte = theData.ValueArray[first] is DataObject<byte>;
            if (fromStruct)
            {
                // The prefix size follows that choice: 1 for a byte, 8 for a name index plus int.
                // For example, a struct-read value under enum name None holds [name, byte], so
                // ValueArray[1] is the byte and the size is 1.
                builder.AddLPN(isByte ? 1 : 8, theData.Flag, false);
                builder.AddBits(theData.GetValue(0));
                builder.AddBits(theData.Tag);
                // ExtraByte comes after the enum name and Tag, at the same point where the
                // constructor consumed it.
                builder.ExtraByte(fromStruct);
            }
            if (isByte)
            {
                builder.Add(theData.GetValue<byte>(first));
            }
            else
            {
                builder.AddBits(theData.GetValue(first));
                builder.AddBits(theData.GetValue<int>(first + 1));
            }
        }
    }
    public class EnumProperty : SaveObject {
        public EnumProperty() {
        }
        public EnumProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                // Three slots, enum name, value name and int, the shape of a value read inside a
                // struct; outside a struct the constructor stores only the last two.
                ValueArray = new List<DataObject> { new HeaderDataObject(), new HeaderDataObject(), new DataObject<int>() };
            }
        }
        // The tag holds the enum name (its number goes to Tag), the value is a name; in an array or
        // a map just the name
        public EnumProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            if (fromStruct)
            {
                AddHStat(reader.ReadInt32());
                Tag = reader.ReadInt32();
                fileReader.ExtraByte(reader, fromStruct);
            }
            AddHStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            // first becomes 1 when the enum-name slot leads ValueArray, because the value name and
            // its int always follow it.
            int first = 0;
            if (fromStruct)
            {
                // The prefix size is fixed at 8 for the name index and int, with false as the last
                // argument, as in ByteProperty.
                builder.AddLPN(8, theData.Flag, false);
                builder.AddBits(theData.GetValue(0));
                builder.AddBits(theData.Tag);
                builder.ExtraByte(fromStruct);
                first = 1;
            }
            builder.AddBits(theData.GetValue(first));
            builder.AddBits(theData.GetValue<int>(first + 1));
        }
    }
    public class FloatProperty : SaveObject {
        public FloatProperty() {
        }
        public FloatProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<double>() };
            }
        }
        public FloatProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            // The single is widened to a double slot; Rebuild narrows it back with a cast, so an
            // edited value is rounded to the nearest single on write.
            AddStat<double>(reader.ReadSingle());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 4 is the byte size of the single written below.
                builder.AddLPN(4, theData.Flag, fromStruct);
            }
            builder.AddBits((float)theData.GetValue<double>(0));
        }
    }
    public class Int16Property : SaveObject {
        public Int16Property() {
        }
        public Int16Property(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<short>() };
            }
        }
        public Int16Property(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadInt16());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 2 is the byte size of the short written below.
                builder.AddLPN(2, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<short>(0));
        }
    }
    public class Int64Property : SaveObject {
        public Int64Property() {
        }
        public Int64Property(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<long>() };
            }
        }
        public Int64Property(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadInt64());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 8 is the byte size of the long written below.
                builder.AddLPN(8, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<long>(0));
        }
    }
    public class IntProperty : SaveObject {
        public IntProperty() {
        }
        public IntProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<int>() };
            }
        }
        public IntProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 4 is the byte size of the int written below.
                builder.AddLPN(4, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<int>(0));
        }
    }
    public class LazyObjectProperty : SaveObject {
        public LazyObjectProperty() {
        }
        public LazyObjectProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<string>() };
            }
        }
        public LazyObjectProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            // The 16 raw bytes are kept as 32 hex digits with the dashes removed; for example,
            // bytes 0A 1B become "0A1B".
            AddStat(BitConverter.ToString(reader.ReadBytes(16)).Replace("-", string.Empty));
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            // Parses the string two hex digits at a time back into bytes. This happens before
            // anything is appended, so an invalid digit or an odd length throws while builder is
            // still unchanged.
            string hexString = theData.GetValue<string>(0);
            int numberChars = hexString.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);

            if (fromStruct)
            {
                builder.AddLPN(16, theData.Flag, fromStruct);
            }
            builder.AddRange(bytes);
        }
    }
    public class MulticastDelegateProperty : SaveObject {
        public MulticastDelegateProperty() {
        }
        public MulticastDelegateProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                // Four int slots, the four ints the reading constructor stores.
                ValueArray = new List<DataObject> { new DataObject<int>(), new DataObject<int>(), new DataObject<int>(), new DataObject<int>() };
            }
        }
        public MulticastDelegateProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            // The first two ints are held back so that the third int lands in slot 0. For example,
            // file ints 10, 20, 30, 40 become slots [30, 20, 10, 40].
            int part2 = reader.ReadInt32();
            int part3 = reader.ReadInt32();
            AddStat(reader.ReadInt32());
            AddStat(part3);
            AddStat(part2);
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 16 is the size of the four ints.
                builder.AddLPN(16, theData.Flag, fromStruct);
            }
            // Writes slots 2, 1, 0, 3, which undoes the reorder: slots [30, 20, 10, 40] give back
            // 10, 20, 30, 40 in file order.
            builder.AddBits(theData.GetValue<int>(2));
            builder.AddBits(theData.GetValue<int>(1));
            builder.AddBits(theData.GetValue<int>(0));
            builder.AddBits(theData.GetValue<int>(3));
        }

    }
    public class MulticastSparseDelegateProperty : SaveObject {
        public MulticastSparseDelegateProperty() {
        }
        public MulticastSparseDelegateProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<int>(), new DataObject<int>(), new DataObject<int>(), new DataObject<int>() };
            }
        }
        public MulticastSparseDelegateProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            // Same reorder as MulticastDelegateProperty, which is why Rebuild below writes slots
            // in the order 2, 1, 0, 3.
            int part2 = reader.ReadInt32();
            int part3 = reader.ReadInt32();
            AddStat(reader.ReadInt32());
            AddStat(part3);
            AddStat(part2);
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPN(16, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<int>(2));
            builder.AddBits(theData.GetValue<int>(1));
            builder.AddBits(theData.GetValue<int>(0));
            builder.AddBits(theData.GetValue<int>(3));
        }
    }
    public class NameProperty : SaveObject {
        public NameProperty() {
        }
        public NameProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new HeaderDataObject(), new DataObject<int>() };
            }
        }
        public NameProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            // A name index kept as a header slot, then an int kept as a plain slot; Rebuild writes
            // them back in this order, 8 bytes in all.
            AddHStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPN(8, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue(0));
            builder.AddBits(theData.GetValue<int>(1));
        }

    }
    public class ObjectProperty : SaveObject {
        public ObjectProperty() {
        }
        public ObjectProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new LinkDataObject() };
            }
        }
        public ObjectProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            // The single int is stored as a link slot; Rebuild writes it back through the untyped
            // GetValue.
            AddLStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPN(4, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue(0));
        }
    }

    public class SoftObjectProperty : SaveObject
    {
        public SoftObjectProperty()
        {
        }

        public SoftObjectProperty(ReadFile fileReader, bool needsInit = false)
        {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<int>(), new DataObject<int>(), new DataObject<int>() };
            }
        }

        public SoftObjectProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset)
        {
            if (fromStruct)
            {
                // Inside a struct, one byte is consumed directly instead of through ExtraByte.
                reader.ReadByte();
            }
            // A header slot then two ints, 12 bytes, the size that Rebuild gives AddLPN.
            AddHStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPN(12, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue(0));
            builder.AddBits(theData.GetValue<int>(1));
            builder.AddBits(theData.GetValue<int>(2));
        }

    }


    public class StrProperty : SaveObject {
        public StrProperty() {
        }
        public StrProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<string>() };
            }
        }
        public StrProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadLengthPrefixedString());
        }

        /// <summary>
        /// Same layout as AssetObjectProperty: inside a struct, AddLPS writes Flag with the string;
        /// otherwise only the string is written.
        /// </summary>
        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                builder.AddLPS(theData.GetValue<string>(0), theData.Flag, fromStruct);
            }
            else
            {
                builder.AddString(theData.GetValue<string>(0));
            }
        }
    }
    public class TextProperty : SaveObject {
        /// <summary>
        /// flags, historyType and rawHistory are set only when the value is read inside a struct;
        /// Construct reads them back from the TextProperty instance.
        /// </summary>
        private int flags;
        private byte historyType;
        private byte[] rawHistory;
        public TextProperty() {
        }
        public TextProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                // Three string slots in the [source, namespace, key] order that both reading paths
                // store.
                ValueArray = new List<DataObject> { new DataObject<string>(), new DataObject<string>(), new DataObject<string>() };
            }
        }
        public TextProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            // Outside a struct the layout is an int kept as Tag, one skipped byte, then the
            // namespace, key and source strings. They are stored reordered as [source, namespace,
            // key].
            if (!fromStruct)
            {
                Tag = reader.ReadInt32();
                reader.ReadByte();
                string textNamespace = reader.ReadLengthPrefixedString();
                string key = reader.ReadLengthPrefixedString();
                AddStat(reader.ReadLengthPrefixedString());
                AddStat(textNamespace);
                AddStat(key);
            }
            else
            {
                Console.WriteLine("a " + reader.BaseStream.Position);
                fileReader.ExtraByte(reader, fromStruct);
                // flags ends up in Tag at the end, and historyType picks the layout of the rest.
                flags = reader.ReadInt32();
                historyType = reader.ReadByte();
                // History 255: versions above 421 carry a count and that many strings, each stored
                // as its own slot. Older versions carry nothing more, so three empty slots keep
                // the usual shape.
                if (historyType == 255)
                {
                    if(ReadFile.Version > 421)
                    {
                        var count = reader.ReadInt32();
                        for (var i = 0; i < count; i++)
                        {
                            AddStat(reader.ReadLengthPrefixedString());
                        }
                    }
                    else
                    {
                        AddStat("");
                        AddStat("");
                        AddStat("");
                    }
                } else if (historyType == 11)
                {
                    // History 11: an int, four skipped bytes, then a string, stored as [string,
                    // number], so slot 1 holds an int here.
                    var number = reader.ReadInt32();
                    reader.ReadBytes(4);
                    AddStat(reader.ReadLengthPrefixedString());
                    AddStat(number);
                }
                else if (historyType == 4)
                {
                    // History 4 is kept as opaque bytes. For example, a length of 25 reads 20 raw
                    // bytes, and Construct writes rawHistory.Length + 5 as the length, giving back
                    // 25.
                    rawHistory = reader.ReadBytes(length - 5);
                }
                else
                {
                    // Any other history: namespace, key and source, stored in the same [source,
                    // namespace, key] order as the non-struct form.
                    string textNamespace = reader.ReadLengthPrefixedString();
                    string key = reader.ReadLengthPrefixedString();
                    string source = reader.ReadLengthPrefixedString();
                    AddStat(source);
                    AddStat(textNamespace);
                    AddStat(key);
                }
                
                Tag = flags;
            }
 
        }

        /// <summary>
        /// Writes a struct-held text value with its own length in front. The branches are tried in
        /// this order: history 255 on newer versions or a blank source, then history 4, then 11,
        /// then a non-null fourth slot, and finally the plain namespace, key and source form.
        /// </summary>
        public static void Construct(List<byte> builder, SaveObject item)
        {
            // A SaveObject that is not a TextProperty counts as history 0.
            int historyType = 0;
            TextProperty text = item as TextProperty;
            if (text != null)
                historyType = text.historyType;

            string source = item.GetValue<string>(0);
            string textNamespace = item.GetValue<string>(1);
            string key = item.GetValue<string>(2);
            string numberText = item.GetValue<string>(3);

            
            // A null, empty or whitespace source takes this branch whatever the history type. For
            // example, history 11 with source "" is written in the 255 form.
            if ((historyType == 255 && ReadFile.Version > 421) || (String.IsNullOrWhiteSpace(source)))
            {
                var head = new List<byte>();
                var items = new List<byte>();
                head.AddBits(item.Flag);
                head.ExtraByte(true);
                head.AddBits(item.Tag);
                head.Add(255);
                // Only versions above 421 write the slot count and every slot as a string; older
                // ones stop after the 255 byte.
                if (ReadFile.Version > 421)
                {
                    head.AddBits(item.ValueArray.Count);
                    for (var i = 0; i < item.ValueArray.Count; i++)
                    {
                        items.AddRange(Tools.StringToByte(item.GetValue<string>(i)));
                    }
                }
                // The length is 9 plus the strings' bytes for newer versions and a fixed 5 for
                // older ones, and it goes before the head and items.
                builder.AddBits((ReadFile.Version > 421) ? (9 + items.Count) : 5);
                builder.AddRange(head);
                builder.AddRange(items);
                return;
            }
            else if (historyType == 4)
            {
                // The length adds back the 5 that the reader subtracted, and five zero bytes
                // precede flags, the history byte and the raw bytes.
                builder.AddBits(text.rawHistory.Length + 5);
                builder.AddRange(new byte[5]);
                builder.AddBits(text.flags);
                builder.Add(text.historyType);
                builder.AddRange(text.rawHistory);
                return;
            }
            else if (historyType == 11)
            {
                // The length is source.Length plus 18. The number from slot 1 and four zero bytes
                // sit where the reader found the number and the four bytes it skipped.
                builder.AddBits(source.Length + 18);
                builder.AddRange(new byte[9]);
                builder.Add(11);
                builder.AddBits(item.GetValue<int>(1));
                builder.AddRange(new byte[4]);
                builder.AddRange(Tools.StringToByte(item.GetValue<string>(0)));
                return;
            }
            else if (numberText != null)
            {
                // Same layout as history 11, but the fourth slot's text is passed to AddBits in
                // place of the slot 1 int.
                builder.AddBits(source.Length + 18);
                builder.AddRange(new byte[9]);
                builder.Add(11);
                builder.AddBits(numberText);
                builder.AddRange(new byte[4]);
                builder.AddRange(Tools.StringToByte(source));
                return;
            }
            // Plain form: theData collects Tag, a zero byte, namespace, key and source, so that
            // its byte count can lead the output.
            var theData = new List<byte>();

            theData.AddBits(item.Tag);
            theData.Add(0);
            theData.AddRange(Tools.StringToByte(textNamespace));
            theData.AddRange(Tools.StringToByte(key));

            if (source == null)
            {
                theData.AddBits(1);
                theData.Add(0); 
            }
            else if (Tools.ContainsUnicodeCharacter(source))
            {
                // When Tools.ContainsUnicodeCharacter reports true, the length is negated and
                // counts the terminator, and the text is UTF-16 with a two-byte zero end; for
                // example, "é" gives -2, two bytes, 0, 0.
                theData.AddBits(-source.Length-1);
                theData.AddRange(System.Text.Encoding.Unicode.GetBytes(source));
                theData.Add(0);
                theData.Add(0);

            }
            else
            {
                // ASCII form: the length counts the terminator, so "Hi" gives 3, 'H', 'i', 0.
                theData.AddBits(source.Length + 1);
                theData.AddRange(System.Text.Encoding.ASCII.GetBytes(source));
                theData.Add(0);
            }

            // The count covers theData only; Flag and ExtraByte are written between the count and
            // the data.
            builder.AddBits(theData.Count);
            builder.AddBits(item.Flag);
            builder.ExtraByte(true);
            builder.AddRange(theData);
        }



        /// <summary>
        /// Struct-held text goes through Construct. Otherwise the layout read by the non-struct
        /// constructor is written back with no length of its own.
        /// </summary>
        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                Construct(builder, theData);

            }
            else
            {
                var source = theData.GetValue<string>(0);
                var textNamespace = theData.GetValue<string>(1);
                var key = theData.GetValue<string>(2);

                builder.AddBits(theData.Tag);
                builder.Add(0);
                // An empty namespace is written as four zero bytes, a zero length with no
                // terminator. Key and source always get their length plus one and a trailing zero,
                // so an empty key becomes 1 then 0.
                if (textNamespace.Length > 0)
                {
                    builder.AddBits(textNamespace.Length + 1);
                    builder.AddRange(System.Text.Encoding.ASCII.GetBytes(textNamespace));
                    builder.Add(0);
                }
                else
                {
                    builder.AddRange(new byte[4]);
                }
                builder.AddBits(key.Length + 1);
                builder.AddRange(System.Text.Encoding.ASCII.GetBytes(key));
                builder.Add(0);
                builder.AddBits(source.Length + 1);
                builder.AddRange(System.Text.Encoding.ASCII.GetBytes(source));
                builder.Add(0);
            }
        }
    }
    public class UInt16Property : SaveObject {
        public UInt16Property() {
        }
        public UInt16Property(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<UInt16>() };
            }
        }
        public UInt16Property(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadUInt16());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 2 is the byte size of the ushort written below.
                builder.AddLPN(2, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<UInt16>(0));
        }
    }
    public class UInt32Property : SaveObject {
        public UInt32Property() {
        }
        public UInt32Property(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<UInt32>() };
            }
        }
        public UInt32Property(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadUInt32());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 4 is the byte size of the uint written below.
                builder.AddLPN(4, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<UInt32>(0));
        }
    }
    public class UInt64Property : SaveObject {
        public UInt64Property() {
        }
        public UInt64Property(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit)
            {
                ValueArray = new List<DataObject> { new DataObject<UInt64>() };
            }
        }
        public UInt64Property(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);
            AddStat(reader.ReadUInt64());
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            if (fromStruct)
            {
                // 8 is the byte size of the ulong written below.
                builder.AddLPN(8, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<UInt64>(0));
        }
    }
}
