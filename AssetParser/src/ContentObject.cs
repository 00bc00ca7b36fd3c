/*
 * Reads one export map entry field by field, in a layout chosen by the engine version. GetData
 * then seeks to the export's bytes and parses its tagged properties into an item type chosen from
 * the export's class name. It keeps whatever follows those properties as raw bytes. Construct
 * writes the subs back in order, followed by those bytes, so an export whose properties fail to
 * parse still round-trips unchanged. GetData must run before Construct, because the remainder
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    /// <summary>
    /// One entry of the export map and the export's data: its tagged properties as the first sub,
    /// a DataTable's rows or a UserDefinedEnum's entries as the next, and the bytes after them.
    /// </summary>
    public class ContentObject : CoreItem
    {
        /// <summary>
        /// Holds the bytes from where parsing stopped to the export's end. It starts empty, so
        /// Construct on an object never passed to GetData writes only its subs.
        /// </summary>
        private byte[] remainder = new byte[0];

        public int Neg1 { get; set; }
        public int Neg2 { get; set; }
        public int Neg3 { get; set; }
        public int Pos1 { get; set; }
        public int Pos2 { get; set; }
        public int Pos3 { get; set; }
        public int Unknown1 { get; set; }
        public int MemberType { get; set; }
        public int Unknown2 { get; set; }
        public int M { get; set; }
        public int N { get; set; }
        public int O { get; set; }
        public int P { get; set; }
        public int Q { get; set; }
        public int Negative { get; set; }
        public int Unknown3 { get; set; }
        public int R { get; set; }
        public int S { get; set; }
        public int T { get; set; }
        public int U { get; set; }
        public int V { get; set; }
        public int W { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }

        public ContentObject() { }

        // Fields in the order ReadFile.CreateSave writes them
        public ContentObject(ReadFile fileReader, BinaryReader reader, int version)
        {
            Asset = fileReader;
            Neg1 = reader.ReadInt32();
            Neg2 = reader.ReadInt32();
            // Newer versions add Neg3, Pos3 and a longer middle block. The reads must stay in this
            // order, or every later field shifts.
            if (version > 414)
                Neg3 = reader.ReadInt32();
            Pos1 = reader.ReadInt32();
            Pos2 = reader.ReadInt32();
            if (version > 414)
            {
                Pos3 = reader.ReadInt32();
                MemberType = reader.ReadInt16();
                Unknown1 = reader.ReadInt16();
                Length = reader.ReadInt32();
                Unknown2 = reader.ReadInt32();
                Start = reader.ReadInt32();
                M = reader.ReadInt32();
                N = reader.ReadInt32();
                O = reader.ReadInt32();
                P = reader.ReadInt32();
                Q = reader.ReadInt32();
                Negative = reader.ReadInt32();
                Unknown3 = reader.ReadInt32();
                R = reader.ReadInt32();
                S = reader.ReadInt32();
            }
            else
            {
                // In this layout Unknown1 is 32 bits and comes before MemberType, and Unknown2 is
                // 16 bits. The newer layout swaps their sizes and places.
                Unknown1 = reader.ReadInt32();
                MemberType = reader.ReadInt16();
                Unknown2 = reader.ReadInt16();
                Length = reader.ReadInt32();
                Start = reader.ReadInt32();
                Q = reader.ReadInt32();
            }
            T = reader.ReadInt32();
            U = reader.ReadInt32();
            V = reader.ReadInt32();
            W = reader.ReadInt32();
            X = reader.ReadInt32();
            Y = reader.ReadInt32();
            Z = reader.ReadInt32();
            // Older versions read Negative and Unknown3 at the end, while newer ones read them in
            // the middle block above.
            if (version < 414)
            {
                Negative = reader.ReadInt32();
                Unknown3 = reader.ReadInt32();
            }
        }

        public void GetData(ReadFile fileReader, BinaryReader reader)
        {
            Asset = fileReader;
            // When Uexp is set, the header's byte length is subtracted from Start. For example,
            // Start 5000 with a 3000-byte header seeks to 2000.
            long start = fileReader.Uexp != null ? Start - fileReader.Bytes.Length : Start;
            long end = start + Length;
            reader.BaseStream.Position = start;
            try
            {
                string className = fileReader.GetConst(Neg1);
                // Function gives FunctionItem, a name ending in Property gives MemberProperty, one
                // ending in Class gives ClassProperty, and anything else gives StructProperty. The
                // chosen type name goes to Tools.ClassCreate, and the result becomes the first
                // sub.
                string kind = className == "Function" ? "FunctionItem" : className.EndsWith("Property") ? "MemberProperty" : className.EndsWith("Class") ? "ClassProperty" : "StructProperty";
                TheSubs.Add((CoreItem)Tools.ClassCreate(kind, 0, reader, fileReader, Length, Pos2, -1));
                if (className == "DataTable")
                    TheSubs.Add(new DataTable(reader, fileReader, (int)(end - reader.BaseStream.Position), fileReader.GetHeaderIndex("None")));
                else if (className == "UserDefinedEnum")
                    TheSubs.Add(new UserDefinedEnum(reader, fileReader, Pos2));
                // Running past the export counts as a failure, so the catch below discards any
                // partly read subs.
                if (reader.BaseStream.Position > end)
                    throw new InvalidDataException("The properties run past the export's end.");
            }
            catch (Exception)
            {
                // Properties that can't be read: the export keeps all of its bytes
                TheSubs.Clear();
                // Rewinding to start makes the remainder hold the whole export, so Construct
                // writes it back byte for byte.
                reader.BaseStream.Position = start;
            }
            // After a successful parse this is the tail after the properties. It is empty when
            // parsing stopped exactly at end.
            remainder = reader.ReadBytes((int)(end - reader.BaseStream.Position));
        }

        public List<byte> Construct(ReadFile fileReader)
        {
            var builder = new List<byte>();
            foreach (var sub in TheSubs)
            {
                // DataTable and UserDefinedEnum subs use their own writers, and every other sub
                // type goes through StructProperty.Construct.
                if (sub is DataTable)
                    DataTable.Construct(sub, fileReader, builder);
                else if (sub is UserDefinedEnum)
                    UserDefinedEnum.Construct(sub, fileReader, builder);
                else
                    StructProperty.Construct(sub, fileReader, builder);
            }
            builder.AddRange(remainder);
            return builder;
        }

        public override string ToString()
        {
            // The name is looked up by the object's position in ContentArray plus one, so the
            // first export uses constant 1.
            return Asset.GetConst(Asset.ContentArray.IndexOf(this) + 1);
        }
    }
}
