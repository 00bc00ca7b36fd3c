/*
 * Defines value types that a property reader builds into a CoreItem's stat list and writes back
 * out, plus small readers for pak and IoStore index records. Each SaveObject subclass has a
 * reading constructor that consumes bytes from a BinaryReader and stores them with AddStat into
 * ValueArray, and a static Rebuild that appends the same layout to a byte list, reading the values
 * back by position with GetValue. Rebuild must ask for the same indices and types that the
 * constructor added, or GetValue returns defaults. Opaque structs keep their raw bytes as a
 * dash-separated hex string so they round-trip byte for byte. The index record classes read fixed
 * fields in sequence and keep only some of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AssetParser {
    #region data types
    /// <summary>
    /// Holds one double at ValueArray index 0, read directly after whatever ExtraByte consumes.
    /// </summary>
    public class DoubleProperty : SaveObject {
        public DoubleProperty() { // empty construct for ItemModel
        }

        /// <summary>
        /// With needsInit a single default DataObject&lt;double&gt; is placed at index 0, so
        /// GetValue&lt;double&gt;(0) has a slot to read before any data is loaded.
        /// </summary>
        public DoubleProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit) {
                ValueArray = new List<DataObject>() { // NULL object, only really used for ItemModel
                    new DataObject<double>()
                };
            }
        }

        /// <summary>
        /// The base constructor inserts this object into theObj.TheStats before the value is read.
        /// The length parameter is not used, because a double is always 8 bytes.
        /// </summary>
        public DoubleProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);

            // get value
            AddStat(reader.ReadDouble());
        }

        /// <summary>
        /// Inside a struct, a length/flag prefix of 8 (the size of the double) is written first,
        /// then the value itself.
        /// </summary>
        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct) {
            // rebuild data
            if (fromStruct) {
                builder.AddLPN(8, theData.Flag, fromStruct);
            }
            builder.AddBits(theData.GetValue<double>(0));
        }
    }
    #endregion

    #region Advanced Saves
    /// <summary>
    /// Stores a variable number of ints: a count, one more int, and two extra ints only when the
    /// count is exactly 1. This gives 2 or 4 entries in ValueArray.
    /// </summary>
    public class FieldPathProperty : SaveObject {
        public FieldPathProperty() { // empty construct for ItemModel
        }

        public FieldPathProperty(ReadFile fileReader, bool needsInit = false) {
            Asset = fileReader;
            if (needsInit) {
                // Four default int slots match the largest layout that the reading constructor can
                // produce.
                ValueArray = new List<DataObject>() { // NULL object, only really used for ItemModel
                    new DataObject<int>(),
                    new DataObject<int>(),
                    new DataObject<int>(),
                    new DataObject<int>(),
                };
            }
        }

        public FieldPathProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct) : base(theObj, fileReader, index, name, nIndex, type, flag, offset) {
            fileReader.ExtraByte(reader, fromStruct);

            // get value
            int nameCount = reader.ReadInt32();
            Console.WriteLine(reader.BaseStream.Position);
            AddStat(nameCount);
            AddStat(reader.ReadInt32());
            Console.WriteLine(reader.BaseStream.Position);
            // Only a count of 1 carries the two extra ints. Any other count, including 0, stops
            // after the first two.
            if (nameCount == 1) {
                AddStat(reader.ReadInt32());
                AddStat(reader.ReadInt32());
            }
            Console.WriteLine(reader.BaseStream.Position);
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct) {
            // rebuild data
            if (fromStruct) {
                // The prefix length is four bytes per stored int. A value read with count 1 has 4
                // entries, giving 16; any other count gives 8.
                builder.AddLPN(theData.ValueArray.Count * 4, theData.Flag, fromStruct);
            }
            var nameCount = theData.GetValue<int>(0);
            builder.AddBits(theData.GetValue<int>(0));
            builder.AddBits(theData.GetValue<int>(1));
            // This is the same branch as the reader, so the write order and byte count mirror what
            // was read.
            if (nameCount == 1) {
                builder.AddBits(theData.GetValue<int>(2));
                builder.AddBits(theData.GetValue<int>(3));
            }
        }
    }
    /// <summary>
    /// Reads four floats followed by a tag byte. The floats are widened to double for storage.
    /// </summary>
    public class Box2DStruct : SaveObject {
        public Box2DStruct() { // empty construct for ItemModel
        }
        public Box2DStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            for (int i = 0; i < 4; i++) {
                AddStat((double)reader.ReadSingle());
            }
            Tag = reader.ReadByte();
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            for (int i = 0; i < 4; i++) {
                // Narrowing back to float is exact for values that came from floats, so unedited
                // boxes rebuild to the same bytes.
                builder.AddBits((float)theData.GetValue<double>(i));
            }
            // Tag is written after the four floats, matching the read order.
            builder.Add((byte)theData.Tag);
        }
    }
    public class MovieSceneEvalTemplatePtrStruct : SaveObject {
        public MovieSceneEvalTemplatePtrStruct() { // empty construct for ItemModel
        }
        public MovieSceneEvalTemplatePtrStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // BitConverter.ToString turns the fixed-length block into text like "0A-FF-..." so it
            // can be stored and edited as a single string value.
            AddStat(BitConverter.ToString(reader.ReadBytes(533)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            // Splitting on '-' and parsing each piece as base 16 reverses ToString; for example
            // "0A-FF" gives bytes 0x0A and 0xFF. The number of bytes written equals the number of
            // pieces, so an edited string can change the length.
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneEvaluationKeyStruct : SaveObject {
        public MovieSceneEvaluationKeyStruct() { // empty construct for ItemModel
        }
        public MovieSceneEvaluationKeyStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The 12 bytes are kept as a hex string and written back unchanged by Rebuild.
            AddStat(BitConverter.ToString(reader.ReadBytes(12)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneFloatChannelStruct : SaveObject {
        public MovieSceneFloatChannelStruct() { // empty construct for ItemModel
        }
        public MovieSceneFloatChannelStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The whole 98-byte block is kept as one hex string rather than being split into
            // fields.
            AddStat(BitConverter.ToString(reader.ReadBytes(98)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneFrameRangeStruct : SaveObject {
        public MovieSceneFrameRangeStruct() { // empty construct for ItemModel
        }
        public MovieSceneFrameRangeStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The middle field is read as a short, so it is stored as DataObject<short>. Rebuild
            // must use GetValue<short>(1), because GetValue<int>(1) would fail the type check and
            // return 0.
            AddStat(reader.ReadInt32());
            AddStat(reader.ReadInt16());
            AddStat(reader.ReadInt32());
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            builder.AddBits(theData.GetValue<int>(0));
            // The short keeps this field at 2 bytes, so the rebuilt record stays at 4+2+4 bytes.
            builder.AddBits(theData.GetValue<short>(1));
            builder.AddBits(theData.GetValue<int>(2));
        }
    }
    public class MovieSceneSegmentIdentifierStruct : SaveObject {
        public MovieSceneSegmentIdentifierStruct() { // empty construct for ItemModel
        }

        public MovieSceneSegmentIdentifierStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The four bytes are stored as a hex string such as "01-02-03-04".
            AddStat(BitConverter.ToString(reader.ReadBytes(4)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneSegmentStruct : SaveObject {
        public MovieSceneSegmentStruct() { // empty construct for ItemModel
        }
        public MovieSceneSegmentStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The 153-byte block is copied as text and rebuilt by splitting on '-'.
            AddStat(BitConverter.ToString(reader.ReadBytes(153)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneSequenceIDStruct : SaveObject {
        public MovieSceneSequenceIDStruct() { // empty construct for ItemModel
        }
        public MovieSceneSequenceIDStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The four bytes are held as a hex string and written back by the shared
            // split-and-parse pattern.
            AddStat(BitConverter.ToString(reader.ReadBytes(4)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneTrackIdentifierStruct : SaveObject {
        public MovieSceneTrackIdentifierStruct() { // empty construct for ItemModel
        }
        public MovieSceneTrackIdentifierStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The same four-byte hex round-trip as the other identifier structs.
            AddStat(BitConverter.ToString(reader.ReadBytes(4)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class MovieSceneTrackImplementationPtrStruct : SaveObject {
        public MovieSceneTrackImplementationPtrStruct() { // empty construct for ItemModel
        }
        public MovieSceneTrackImplementationPtrStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The four bytes are stored as hex text. Rebuild writes as many bytes as there are
            // dash-separated pieces.
            AddStat(BitConverter.ToString(reader.ReadBytes(4)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    public class SectionEvaluationDataTreeStruct : SaveObject {
        public SectionEvaluationDataTreeStruct() { // empty construct for ItemModel
        }
        public SectionEvaluationDataTreeStruct(CoreItem theObj, ReadFile fileReader, BinaryReader reader, int index, int type) : base(theObj, fileReader, index, type) {
            // The 223-byte block is kept opaque as one hex string.
            AddStat(BitConverter.ToString(reader.ReadBytes(223)));
        }

        public static void Rebuild(List<byte> builder, SaveObject theData, CoreItem theObj) {
            var hexBytes = theData.GetValue<string>(0).Split('-');
            for (int i = 0; i < hexBytes.Length; i++) {
                builder.Add(Convert.ToByte(hexBytes[i], 16));
            }
        }
    }
    #endregion

    #region Pak



    /// <summary>
    /// Reads an 8-byte hash followed by four single-byte flags, 12 bytes in all.
    /// </summary>
    public class IoChunkId {
        public UInt64 ChunkHash;   //8 bytes
        public byte Flags1;
        public byte Flags2;
        public byte Flags3;
        public byte Flags4;

        public IoChunkId(BinaryReader reader) {
            ChunkHash = reader.ReadUInt64();
            Flags1 = reader.ReadByte();
            Flags2 = reader.ReadByte();
            Flags3 = reader.ReadByte();
            Flags4 = reader.ReadByte();
        }
    }

    /// <summary>
    /// Reads two packed integers and skips one 16-bit field between them, using the reader's
    /// reverse-order helpers.
    /// </summary>
    public class BlockAllocation {
        public int ChunkId;
        public int NumElements;
        public int LastElementSize;

        public BlockAllocation(BinaryReader reader) {
            ChunkId = reader.ReadReverseInt24();
            reader.ReadReverseInt16();
            NumElements = reader.ReadReverseInt24();
            LastElementSize = reader.ReadReverseInt16();
            // A non-zero last-element size counts as one more element; for example NumElements 3
            // with LastElementSize 100 becomes 4.
            if (LastElementSize != 0)
                NumElements++;
        }
    }

    public class ChunkBlock {
        public int Offset;
        public int CompressedSize;
        public int UncompressedSize;
        public int CompressionMethod;

        //size: 13byte
        public ChunkBlock(BinaryReader reader) {
            Offset = reader.ReadInt32();
            // One byte between the offset and the two sizes is consumed and discarded.
            reader.ReadByte();
            CompressedSize = reader.ReadInt24();       //3byte
            UncompressedSize = reader.ReadInt24();     //3byte
            CompressionMethod = reader.ReadByte();
        }
    }

    /// <summary>
    /// The constructor reads four ints in order and leaves DirectoryFromMount null.
    /// </summary>
    public class IoDirectoryIndexEntry {
        public Int32 Name;             //4byte
        public Int32 FirstFileEntry;   //4byte
        public Int32 NextSiblingEntry; //4byte
        public Int32 FirstChildEntry;  //4byte
        public string DirectoryFromMount;

        //size: 16byte
        public IoDirectoryIndexEntry(BinaryReader reader) {
            Name = reader.ReadInt32();
            FirstFileEntry = reader.ReadInt32();
            NextSiblingEntry = reader.ReadInt32();
            FirstChildEntry = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Reads three ints. The parameterless constructor leaves them at 0 and PathFromMount null, for
    /// callers that fill the fields themselves.
    /// </summary>
    public class IoFileIndexEntry {
        public Int32 Name;
        public Int32 NextFileEntry;
        public Int32 FileEntryIndex;
        public string PathFromMount;

        public IoFileIndexEntry() {

        }

        //size: 12byte
        public IoFileIndexEntry(BinaryReader reader) {
            Name = reader.ReadInt32();
            NextFileEntry = reader.ReadInt32();
            FileEntryIndex = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Each instance advances the reader by 33 bytes: it keeps the first 20 as hash and skips the
    /// next 13.
    /// </summary>
    public class ChunkBlockSignatures {
        public byte[] hash;

        public ChunkBlockSignatures(BinaryReader reader) {
            hash = reader.ReadBytes(20);
            reader.ReadBytes(13);
        }
    }
    #endregion

    #region Legend
    /// <summary>
    /// Pairs raw bytes with a name. IoStore uses Data.Length as the entry size and Name as the file
    /// name.
    /// </summary>
    public class PackedAsset {
        public byte[] Data;
        public string Name;

        public PackedAsset(byte[] data, string name) {
            this.Data = data;
            this.Name = name;
        }
    }
    #endregion
}
