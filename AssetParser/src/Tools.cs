/*
 * Extension helpers for the binary asset format, plus XML save and load and reflection lookups by
 * class name. Readers decode length-prefixed strings and 24- and 16-bit integers of either byte
 * order. Writers append BitConverter bytes and length-prefixed strings, built by StringToByte, to
 * a List<byte>, in the layout ReadLengthPrefixedString reads back. ExtraByte reads the global
 * ReadFile.Version, so AddLPN and AddLPS output depends on that version being set before writing.
 * CreateCustomSerializer registers the concrete element types of CoreItem's TheSubs and TheStats
 * lists so SerialiseObject and DeserialiseObject can round-trip them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Xml.Serialization;
using System.Diagnostics;
namespace AssetParser
{
    public static class Tools {
        /// <summary>
        /// Collapses each run of whitespace to the run's first character and keeps it as is, so
        /// "a\t  b" becomes "a\tb". It compacts in place: write index `index` trails read index i
        /// in the same char array.
        /// </summary>
        public static string NormalizeWhiteSpaceForLoop(string input)
        {
            int len = input.Length, index = 0, i = 0;
            var src = input.ToCharArray();
            bool skip = false;
            for (; i < len; i++)
            {
                var ch = src[i];
                switch (ch)
                {
                    case '\u0009':
                    case '\u000A':
                    case '\u000B':
                    case '\u000C':
                    case '\u000D':
                    case '\u0020':
                    case '\u0085':
                    case '\u00A0':
                    case '\u1680':
                    case '\u2000':
                    case '\u2001':
                    case '\u2002':
                    case '\u2003':
                    case '\u2004':
                    case '\u2005':
                    case '\u2006':
                    case '\u2007':
                    case '\u2008':
                    case '\u2009':
                    case '\u200A':
                    case '\u2028':
                    case '\u2029':
                    case '\u202F':
                    case '\u205F':
                    case '\u3000':
                        // skip is true right after a whitespace character was kept, so later
                        // members of the run are dropped.
                        if (skip) continue;
                        src[index++] = ch;
                        skip = true;
                        continue;
                }
                // Any non-whitespace character ends the run, so the next whitespace is kept again.
                skip = false;
                src[index++] = ch;
            }
            return new string(src, 0, index);
        }
        /// <summary>
        /// Reads and returns the next Int32; the value of expected does not change what is
        /// returned.
        /// </summary>
        public static int Expect(this BinaryReader reader, int expected) {
            var current = reader.ReadInt32();

            return current;
        }
        /// <summary>
        /// The prefix's sign picks the encoding: positive is an ASCII byte count, negative a UTF-16
        /// character count (-5 reads 10 bytes). The count includes the null terminator, which
        /// TrimEnd removes; StringToByte writes this layout.
        /// </summary>
        public static string ReadLengthPrefixedString(this BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length == 0)
                return string.Empty;
            if (length > 0)
                return Encoding.ASCII.GetString(reader.ReadBytes(length)).TrimEnd('\0');
            return Encoding.Unicode.GetString(reader.ReadBytes(-length * 2)).TrimEnd('\0');
        }
        /// <summary>
        /// The length is one unsigned byte, so at most 255 ASCII bytes, with no terminator trimmed.
        /// </summary>
        public static string ReadBytePrefixedString(this BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
        }
        /// <summary>
        /// Little-endian: bytes 01 02 03 give 0x030201. The top byte stays clear, so the result is
        /// never negative.
        /// </summary>
        public static int ReadInt24(this BinaryReader reader)
        {
            var bytes = reader.ReadBytes(3);
            return bytes[0] | bytes[1] << 8 | bytes[2] << 16;
        }
        /// <summary>
        /// Big-endian: bytes 01 02 03 give 0x010203.
        /// </summary>
        public static int ReadReverseInt24(this BinaryReader reader)
        {
            var bytes = reader.ReadBytes(3);
            return bytes[0] << 16 | bytes[1] << 8 | bytes[2];
        }
        /// <summary>
        /// Big-endian and unsigned: FF FF gives 65535, not -1.
        /// </summary>
        public static int ReadReverseInt16(this BinaryReader reader)
        {
            var bytes = reader.ReadBytes(2);
            return bytes[0] << 8 | bytes[1];
        }
        /// <summary>
        /// Each AddBits overload appends the value's BitConverter bytes in machine order: 2 for
        /// short/ushort, 4 for int/uint/float, 8 for long/ulong/double.
        /// </summary>
        public static void AddBits(this List<byte> builder, int value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, long value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, short value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, ushort value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, uint value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, ulong value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, float value) { builder.AddRange(BitConverter.GetBytes(value)); }
        public static void AddBits(this List<byte> builder, double value) { builder.AddRange(BitConverter.GetBytes(value)); }
        /// <summary>
        /// Parses the text as an invariant-culture int and appends 4 bytes; text that is not an
        /// integer throws FormatException.
        /// </summary>
        public static void AddBits(this List<byte> builder, string value) { builder.AddBits(int.Parse(value, CultureInfo.InvariantCulture)); }
        public static void AddString(this List<byte> builder, string value)
        {
            builder.AddRange(StringToByte(value));
        }
        /// <summary>
        /// Appends one zero byte only when ReadFile.Version is above 412 and the value is written
        /// inside a struct.
        /// </summary>
        public static void ExtraByte(this List<byte> builder, bool fromStruct)
        {
            if (ReadFile.Version > 412 && fromStruct)
                builder.Add(0);
        }
        /// <summary>
        /// Writes a 4-byte size, a 4-byte flag and the optional extra byte: 8 or 9 bytes in all.
        /// </summary>
        public static void AddLPN(this List<byte> builder, int size, int flag, bool fromStruct)
        {
            builder.AddBits(size);
            builder.AddBits(flag);
            builder.ExtraByte(fromStruct);
        }
        /// <summary>
        /// The size written is the whole StringToByte length, including its own 4-byte prefix and
        /// terminator, so "abc" writes size 8 followed by those 8 bytes.
        /// </summary>
        public static void AddLPS(this List<byte> builder, string value, int flag, bool fromStruct)
        {
            var bytes = StringToByte(value);
            builder.AddLPN(bytes.Length, flag, fromStruct);
            builder.AddRange(bytes);
        }
        /// <summary>
        /// Uses the invariant culture, so "1.5".Convert&lt;double&gt;() is 1.5 in any locale; text
        /// that cannot be converted throws.
        /// </summary>
        public static T Convert<T>(this string value)
        {
            return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the index of the first match, or -1 when none matches or the collection is
        /// empty.
        /// </summary>
        public static int FindIndex<T>(this ObservableCollection<T> collection, Predicate<T> match)
        {
            for (int i = 0; i < collection.Count; i++)
                if (match(collection[i]))
                    return i;
            return -1;
        }
        public static void CheckLocation(this BinaryReader reader, int expected) {
            var current = (int)reader.BaseStream.Position;
        }
        public static void Expect(long address, int expected) { return; }
        /// <summary>
        /// Advances the reader by range bytes one at a time; zero or negative range reads nothing,
        /// and running past the end throws EndOfStreamException.
        /// </summary>
        public static void Blank(this BinaryReader reader, int range)
        {
            for (int i = 0; i < range; i++) { reader.ReadByte(); }
        }
        /// <summary>
        /// Alert and Info both write the value's string form to the Trace listeners.
        /// </summary>
        public static void Alert<T>(T check)
        {
            Trace.WriteLine(System.Convert.ToString(check));
        }
        public static void Info<T>(T check)
        {
            Trace.WriteLine(System.Convert.ToString(check));
        }
        /// <summary>
        /// Calls to Debug, including evaluation of their argument, are removed when the caller is
        /// compiled without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug<T>(T check)
        {
            Trace.WriteLine(System.Convert.ToString(check));
        }
        /// <summary>
        /// -0.0 == 0.0 is true, so only the bit pattern tells negative zero apart.
        /// </summary>
        private static readonly long NegativeZeroBits = BitConverter.DoubleToInt64Bits(-0.0);
        /// <summary>
        /// Returns "-0" for negative zero and otherwise the round-trip "R" form, which parses back
        /// to the same double.
        /// </summary>
        public static string CheckForNegZero(double aNum)
        {
            var num = BitConverter.DoubleToInt64Bits(aNum);
            if (num == NegativeZeroBits)
            {
                return "-0";
            }
            return aNum.ToString("R");
        }
        /// <summary>
        /// Inverse for single-precision output: "-0" gives the little-endian float bytes of -0.0,
        /// whose only set bit is the sign in the last byte. Other text goes through
        /// Convert.ToSingle with the current culture.
        /// </summary>
        public static byte[] RevertNegZero(string aNum) {
            if (aNum == "-0")
            {
                return new byte[] { 0, 0, 0, 0x80 };
            }
            return BitConverter.GetBytes(System.Convert.ToSingle(aNum));
        }
        /// <summary>
        /// Any character above 127 marks the string as non-ASCII, so StringToByte encodes it as
        /// UTF-16.
        /// </summary>
        public static bool ContainsUnicodeCharacter(string input)
        {
            return input.Any(c => c > 127);
        }
        /// <summary>
        /// Adler-32 as used by zlib, with modulus 65521, the largest prime below 65536. Reducing
        /// after every byte keeps both sums far below 2^32. For the single byte 'a' (97), adler is
        /// 98 and s2 is 98, giving 0x00620062.
        /// </summary>
        public static uint Adler32(byte[] str)
        {
            uint adler = 1, s2 = 0;
            foreach (byte stringChar in str)
            {
                adler = (adler + stringChar) % 65521;
                s2 = (s2 + adler) % 65521;
            }
            return s2 << 16 | adler;
        }
        /// <summary>
        /// Builds a 4-byte length prefix, the text and a zero terminator. "abc" gives 8 bytes: 04
        /// 00 00 00 'a' 'b' 'c' 00. Non-ASCII text of n UTF-16 units gives 2n+6 bytes with prefix
        /// -(n+1). Null or empty gives four zero bytes, which ReadLengthPrefixedString reads back
        /// as empty.
        /// </summary>
        public static byte[] StringToByte(string word)
        {
            if (string.IsNullOrEmpty(word)) { return new byte[4]; }
            int charCount = word.Length;
            byte[] convert, index, length;
            if (ContainsUnicodeCharacter(word))
            {
                // The terminator is not copied; it comes from the array being zero-initialized and
                // one character longer than the text.
                convert = new byte[charCount * 2 + 6];
                length = BitConverter.GetBytes((-charCount) - 1);
                index = System.Text.Encoding.Unicode.GetBytes(word);
            }
            else
            {
                convert = new byte[charCount + 5];
                length = BitConverter.GetBytes(charCount + 1);
                index = System.Text.Encoding.ASCII.GetBytes(word);
            }
            Buffer.BlockCopy(length, 0, convert, 0, 4);
            Buffer.BlockCopy(index, 0, convert, 4, index.Length);
            return convert;
        }
        /// <summary>
        /// Decodes pairs of hex digits in either case, so "0AFF" gives {0x0A, 0xFF}; an odd length
        /// makes the last Substring throw.
        /// </summary>
        public static byte[] HexToByte(this string Value)
        {
            int NumberChars = Value.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = System.Convert.ToByte(Value.Substring(i, 2), 16);
            }
            return bytes;
        }
        /// <summary>
        /// Looks the name up only inside the AssetParser namespace; without an assembly name,
        /// Type.GetType searches the calling assembly and the core library.
        /// </summary>
        public static System.Type CheckType(string className) {
            System.Type type = System.Type.GetType("AssetParser." + className);
            if (type == null) throw new Exception("Type " + className + " does not exist.\n");
            return type;
        }
        /// <summary>
        /// The constructor is chosen by matching the given parameters.
        /// </summary>
        public static object ClassCreate(string className, params object[] parameters)
        {
            return Activator.CreateInstance(CheckType(className), parameters);
        }
        /// <summary>
        /// Invokes a public method by name with a null target, so only static methods work; several
        /// overloads with that name make GetMethod throw. Exceptions from the call are traced and
        /// then rethrown unchanged.
        /// </summary>
        public static object ClassInvoke(string className, string methodName, params object[] parameters)
        {
            MethodInfo method = CheckType(className).GetMethod(methodName);
            if (method == null) throw new Exception("Method " + methodName + " does not exist on class " + className + ".");
            else
            {       try {return method.Invoke(null, parameters);}
                    catch (Exception e) {
                    Alert("Method Missing?\n" + e);
                    throw; }
            }
        }
        /// <summary>
        /// XmlSerializer writes a polymorphic list only if each runtime element type is declared.
        /// These overrides list the container types allowed in TheSubs and the value types allowed
        /// in TheStats; an item of any other type fails to serialize.
        /// </summary>
        private static XmlSerializer CreateCustomSerializer()
        {
            XmlAttributes subOverrides = new XmlAttributes();
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ArrayProperty)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataTable)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(GameplayTagContainerStruct)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(MapProperty)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(SetProperty)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(StructProperty)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(FunctionItem)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(MemberProperty)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ClassProperty)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(UserDefinedEnum)));
            subOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(CoreItem)));

            XmlAttributes statOverrides = new XmlAttributes();
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(AssetObjectProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(BoolProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ByteProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(EnumProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(FloatProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(Int16Property)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(Int64Property)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(IntProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(MulticastDelegateProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(NameProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ObjectProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(SoftObjectProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(StrProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(TextProperty)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(UInt32Property)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(UInt64Property)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(BoxStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ColorMaterialInputStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ColorStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DateTimeStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ExpressionInputStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(GuidStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(IntPointStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ItemsBitArrayStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(LinearColorStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(PointerToUberGraphFrameStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(QuatStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(RichCurveKeyStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(RotatorStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ScalarMaterialInputStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(Vector2DStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(Vector4Struct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(VectorMaterialInputStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(VectorStruct)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(SaveObject)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(UpdateClass)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(LinkDataObject)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(ConstDataObject)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(HeaderDataObject)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<string>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<byte>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<short>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<int>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<long>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<float>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject<double>)));
            statOverrides.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(DataObject)));
            

            // Both overrides are attached to CoreItem's members, and CoreItem is the root type, so
            // only CoreItem graphs round-trip.
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(CoreItem), "TheSubs", subOverrides);
            overrides.Add(typeof(CoreItem), "TheStats", statOverrides);
            return new XmlSerializer(typeof(CoreItem), overrides);
        }
        /// <summary>
        /// Builds a new serializer on each call and overwrites fileName; theObject must be a
        /// CoreItem.
        /// </summary>
        public static void SerialiseObject(object theObject, string fileName)
        { 
            var serializer = CreateCustomSerializer();
            using (TextWriter writer = new StreamWriter(fileName))
                serializer.Serialize(writer, theObject);
        }
        /// <summary>
        /// Any failure, such as a missing file or malformed XML, returns null, so callers must
        /// check for null.
        /// </summary>
        public static CoreItem DeserialiseObject(string fileName)
        {
            try
            {
                var serializer = CreateCustomSerializer();
                using (TextReader reader = new StreamReader(fileName))
                    return (CoreItem)serializer.Deserialize(reader);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Decodes hex by arithmetic and expects uppercase digits, unlike HexToByte, which also
        /// accepts lowercase. Length / 2 drops an odd trailing character, so "0AF" gives {0x0A}.
        /// </summary>
        public static byte[] StringToHex(string tx)
        {
            return Enumerable.Range(0, tx.Length / 2).Select(y => 
            { var c = tx[y * 2];
              var j = tx[y * 2 + 1];
              return (byte)(((c < 'A' ? c - '0' : c - 'A' + 10) << 4) + (j < 'A' ? j - '0' : j - 'A' + 10));
            }).ToArray();
        }

    }
}
