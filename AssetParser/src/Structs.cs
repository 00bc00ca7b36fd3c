/*
 * Reads and writes fixed-layout struct values, each a SaveObject built through the shorter base
 * constructor that takes only the owning item, reader, index and type. Each reading constructor
 * reads a set number of fields straight from the BinaryReader into ValueArray. Each static Rebuild
 * writes the same fields back in the same order with no size prefix and no ExtraByte. Floats are
 * widened to double slots and cast back to float on write, and opaque blocks are kept as hex
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class BoxStruct : SaveObject
    {
        public BoxStruct()
        {
        }
        /// <summary>
        /// Six floats become double slots 0 to 5, and the byte that follows goes into Tag rather
        /// than a slot.
        /// </summary>
        public BoxStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            for (int i = 0; i < 6; i++)
            {
                AddStat<double>(reader.ReadSingle());
            }
            Tag = reader.ReadByte();
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            for (int i = 0; i < 6; i++)
                builder.AddBits((float)theData.GetValue<double>(i));
            // Tag is cast back to a byte, so a Tag set above 255 writes only its low byte.
            builder.Add((byte)theData.Tag);
        }

    }
    public class ColorMaterialInputStruct : SaveObject
    {
        public ColorMaterialInputStruct()
        {
        }
        public ColorMaterialInputStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // 44 raw bytes are kept as 88 hex digits with the dashes removed. Rebuild parses them
            // two at a time, so an odd length or a non-hex digit throws.
            AddStat(BitConverter.ToString(reader.ReadBytes(44)).Replace("-", string.Empty));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            string hexString = theData.GetValue<string>(0);
            int numberChars = hexString.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            builder.AddRange(bytes);
        }

    }

    public class ColorStruct : SaveObject
    {
        public ColorStruct()
        {
        }
        public ColorStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {

            // Four bytes, each in its own slot, written back in the same order.
            for (int i = 0; i < 4; i++)
            {
                AddStat(reader.ReadByte());
            }
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            for (int i = 0; i < 4; i++)
                builder.Add(theData.GetValue<byte>(i));
        }

    }
    public class ComponentDelegateBindingStruct : SaveObject
    {
        public ComponentDelegateBindingStruct()
        {
        }
        public ComponentDelegateBindingStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // 132 raw bytes are kept as dash-separated hex such as "0A-1B-…", with the dashes left
            // in because Rebuild splits on them.
            AddStat(BitConverter.ToString(reader.ReadBytes(132)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            // Each dash-separated pair becomes one byte, so the number of bytes written equals the
            // number of pairs, not a fixed 132.
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++)
                builder.Add(Convert.ToByte(hexBytes[i], 16));
        }

    }
    public class DateTimeStruct : SaveObject
    {
        public DateTimeStruct()
        {
        }
        public DateTimeStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // One int64 slot, written back unchanged.
            AddStat(reader.ReadInt64());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            builder.AddBits(theData.GetValue<long>(0));
        }

    }
    public class ExpressionInputStruct : SaveObject
    {
        public ExpressionInputStruct()
        {
        }
        public ExpressionInputStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            Console.WriteLine("a " + reader.BaseStream.Position);
            // Layout: an int kept in Tag, an int, a length-prefixed string, four ints, an int
            // checked by Tools.Expect against 0 and not stored, then two ints. The slots run 0 to
            // 7, with the string in slot 1.
            Tag = reader.ReadInt32();
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadLengthPrefixedString());
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
            Tools.Expect(reader, 0);
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
            Console.WriteLine("b " + reader.BaseStream.Position);
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
                builder.AddBits(theData.Tag);
                builder.AddBits(theData.GetValue<int>(0));
                builder.AddString(theData.GetValue<string>(1));
                builder.AddBits(theData.GetValue<int>(2));
                builder.AddBits(theData.GetValue<int>(3));
                builder.AddBits(theData.GetValue<int>(4));
                builder.AddBits(theData.GetValue<int>(5));
                // The int that Tools.Expect checked on read has no slot, so a literal 0 is written
                // in its place.
                builder.AddBits(0);
                builder.AddBits(theData.GetValue<int>(6));
                builder.AddBits(theData.GetValue<int>(7));
        }

    }
    public class GuidStruct : SaveObject
    {
        public GuidStruct()
        {
        }
        public GuidStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // 16 bytes as 32 hex digits, the same form and pairwise parsing as LazyObjectProperty.
            AddStat(BitConverter.ToString(reader.ReadBytes(16)).Replace("-", string.Empty));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            string hexString = theData.GetValue<string>(0);
            int numberChars = hexString.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            builder.AddRange(bytes);
        }

    }

    public class IntPointStruct : SaveObject
    {
        public IntPointStruct()
        {
        }
        public IntPointStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // Two int slots, written back in order.
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            builder.AddBits(theData.GetValue<int>(0));
            builder.AddBits(theData.GetValue<int>(1));
        }

    }

    public class ItemsBitArrayStruct : SaveObject
    {
        public ItemsBitArrayStruct()
        {
        }
        public ItemsBitArrayStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // Same dash-separated 132-byte form as ComponentDelegateBindingStruct; Rebuild writes
            // one byte per pair.
            AddStat(BitConverter.ToString(reader.ReadBytes(132)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for(int i = 0; i < hexBytes.Length; i++)
                builder.Add(Convert.ToByte(hexBytes[i], 16));
        }
    }
    public class LinearColorStruct : SaveObject
    {
        public LinearColorStruct()
        {
        }
        public LinearColorStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // Four floats widened to double slots; Rebuild narrows each back with a cast.
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            builder.AddBits((float)theData.GetValue<double>(0));
            builder.AddBits((float)theData.GetValue<double>(1));
            builder.AddBits((float)theData.GetValue<double>(2));
            builder.AddBits((float)theData.GetValue<double>(3));

        }

    }
    public class PerPlatformFloatStruct : SaveObject
    {
        public PerPlatformFloatStruct()
        {
        }
        public PerPlatformFloatStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // An int in slot 0, then a float widened to a double in slot 1.
            AddStat(reader.ReadInt32());
            AddStat<double>(reader.ReadSingle());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            builder.AddBits(theData.GetValue<int>(0));
            builder.AddBits((float)theData.GetValue<double>(1));
        }

    }
    public class PointerToUberGraphFrameStruct : SaveObject
    {
        public PointerToUberGraphFrameStruct()
        {
        }
        public PointerToUberGraphFrameStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // One int64 slot, written back unchanged.
            AddStat(reader.ReadInt64());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            builder.AddBits(theData.GetValue<long>(0));
        }

    }
    public class QuatStruct : SaveObject
    {
        public QuatStruct()
        {
        }
        public QuatStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type)
        {
            // Four floats as double slots, narrowed back to float in the same order on write.
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
            AddStat<double>(reader.ReadSingle());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj)
        {
            builder.AddBits((float)theData.GetValue<double>(0));
            builder.AddBits((float)theData.GetValue<double>(1));
            builder.AddBits((float)theData.GetValue<double>(2));
            builder.AddBits((float)theData.GetValue<double>(3));

        }

    }

}
