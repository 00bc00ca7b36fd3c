/*
 * Parses a binary package file into five observable collections (names, link entries, reference
 * pairs, strings and content entries) and rebuilds the bytes for saving. GetTheData picks one of
 * two layouts from the first 32-bit value, walks each section, and checks stream positions against
 * offsets read from the header. Content bodies are read from the same stream, or from the sibling
 * .uexp bytes when those were loaded. The static Version is shared by every instance, may be
 * adjusted while parsing, and then steers both the reference-list format and the layout CreateSave
 * writes. CreateSave serializes each collection and patches counts and offsets into a copy of the
 * original header bytes; SaveFile writes the result, and the lookup helpers map between indices
 * and name strings, with negative indices denoting link entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.HashFunction;
using System.Data.HashFunction.CityHash;
using System.IO;
using System.Linq;
using System.Text;

namespace AssetParser
{
    public class ReadFile
    {
        /// <summary>
        /// Name table. Other data refers to names by their position here; GetHeaderRef and
        /// GetHeaderIndex translate in both directions.
        /// </summary>
        public ObservableCollection<StringBinding> HeadArray { get; set; } = new ObservableCollection<StringBinding>();
        public ObservableCollection<LinkedClass> LinkArray { get; set; } = new ObservableCollection<LinkedClass>();
        /// <summary>
        /// Each element is a pair: the 1-based index of the owning content entry, then a raw 32-bit
        /// id read from the reference list.
        /// </summary>
        public ObservableCollection<int[]> ReferenceArray { get; set; } = new ObservableCollection<int[]>();
        public ObservableCollection<StringBinding> StringArray { get; set; } = new ObservableCollection<StringBinding>();
        /// <summary>
        /// Content entries in file order. GetConst refers to entry i as the value i + 1, so 0 can
        /// mean "none".
        /// </summary>
        public ObservableCollection<ContentObject> ContentArray { get; set; } = new ObservableCollection<ContentObject>();

        /// <summary>
        /// Whole main-file contents. CreateSave copies the first headerStart bytes from here, so
        /// this must still hold the bytes the instance was parsed from.
        /// </summary>
        public byte[] Bytes;
        /// <summary>
        /// Companion file bytes. When non-null, content bodies are read from here and CreateSave
        /// returns them as a second output instead of appending them to the main file.
        /// </summary>
        public byte[] Uexp;
        /// <summary>
        /// Static, so one parse changes it for every instance. GetTheData only moves it to 418 when
        /// it is below 414, or to 413 when it is above 414, depending on the header size; otherwise
        /// it keeps its prior value.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Bytes from detailStart up to fileEnd, captured only when a strings section exists.
        /// </summary>
        private byte[] detailList;
        /// <summary>
        /// Offset of the name table, which is also the length of the fixed header that CreateSave
        /// copies and patches.
        /// </summary>
        private int headerStart;
        /// <summary>
        /// Byte distance from the end of the content table to detailStart. It is kept so CreateSave
        /// can reproduce the gap as zero bytes.
        /// </summary>
        private int gapSize;
        /// <summary>
        /// When true, GetHeaderIndex appends unknown names instead of returning -1.
        /// </summary>
        public bool isImporting;
        /// <summary>
        /// Starts empty so the length checks in CreateSave work when this section is absent from
        /// the file.
        /// </summary>
        private byte[] unknownList = new byte[0];

        public ReadFile() { }
        /// <summary>
        /// Reads the whole file, then defers to the byte constructor, which also looks for a .uexp
        /// next to it.
        /// </summary>
        public ReadFile(string fileName) : this(File.ReadAllBytes(fileName), fileName) { }
        /// <summary>
        /// Load the Asset
        /// </summary>
        /// <param name="data">Stream holding the asset content</param>
        public ReadFile(Stream data)
        {
            // Copies the stream into memory so Bytes holds the full content CreateSave needs. This
            // path never looks for a companion file, so Uexp stays null.
            using (var mem = new MemoryStream())
            {
                data.CopyTo(mem);
                Bytes = mem.ToArray();
            }

            // CopyTo left the position at the end, so rewinding is required before parsing; the
            // stream must therefore support seeking.
            data.Seek(0, SeekOrigin.Begin);
            GetTheData(data);
            data.Dispose();
        }
        public ReadFile(byte[] bytes, string fileName)
        {
            Bytes = bytes;

            // Dirty .uexp and .uasset checker
            var uexpFile = Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar.ToString() + Path.GetFileNameWithoutExtension(fileName) + ".uexp";
            // The companion path keeps the directory and base name and swaps the extension, e.g.
            // "Maps/Level.uasset" becomes "Maps/Level.uexp".
            if (File.Exists(uexpFile))
                Uexp = File.ReadAllBytes(uexpFile);

            // Parses from a fresh stream over Bytes, so parsing does not depend on the caller's
            // stream position.
            using (var mem = new MemoryStream(Bytes))
            {
                GetTheData(mem);
            }
        }

        /// <summary>
        /// Fills every collection from the stream. It must run once per instance, because it only
        /// appends to the collections.
        /// </summary>
        private void GetTheData(Stream input)
        {
            // Disposing the BinaryReader also closes the stream passed in.
            using (var reader = new BinaryReader(input))
            {
                // .uasset 4.17 and above check
                if (reader.ReadInt32() == unchecked((int)0x9E2A83C1))
                {
                    // Start of inital values
                    var unknown1 = reader.ReadInt32();
                    var unknown2 = reader.ReadInt32();
                    var unknown3 = reader.ReadInt32();
                    var unknownSize = reader.ReadInt32();

                    // Each custom-version entry is a 16-byte block plus an int32, so 20 bytes.
                    // That is why the size tests below subtract customVersionCount * 20; for
                    // example, 3 entries take 60 bytes.
                    var customVersionCount = reader.ReadInt32();
                    for (int i = 0; i < customVersionCount; i++)
                    {
                        reader.ReadBytes(16);
                        reader.ReadInt32();
                    }

                    var fileEnd = reader.ReadInt32();
                    reader.ReadLengthPrefixedString();

                    var unknown5 = reader.ReadInt32();

                    var countNames = reader.ReadInt32();
                    // headerStart is where the name table begins; the fixed header ends here.
                    headerStart = reader.ReadInt32();

                    Tools.Expect(reader, 0);
                    Tools.Expect(reader, 0);

                    var countContent = reader.ReadInt32();
                    var contentStart = reader.ReadInt32();
                    var linkArraySize = reader.ReadInt32();
                    var linkStart = reader.ReadInt32();
                    var contentEnd = reader.ReadInt32();
                    var countString = reader.ReadInt32();
                    var stringsStart = reader.ReadInt32();

                    Tools.Expect(reader, 0);

                    // The header length without custom versions decides the layout. Above 185 adds
                    // an extra zero here and two ints before the names. For example, headerStart
                    // 245 with 3 entries gives 245 - 60 = 185, which takes the equal-185 branch
                    // below instead.
                    if (headerStart - (customVersionCount * 20) > 185)
                    {
                        if (Version < 414)
                            Version = 418;
                        Tools.Expect(reader, 0);
                    }

                    reader.ReadBytes(16);
                    Tools.Expect(reader, 1);

                    Tools.Expect(reader, countContent);
                    Tools.Expect(reader, countNames);

                    Tools.Blank(reader, 36);
                    var unknownSize2 = reader.ReadInt32();
                    Tools.Expect(reader, 0);

                    // The exact-185 layout has one extra int here. Version is lowered to 413 only
                    // if it was above 414; a value of exactly 414 is left alone.
                    if (headerStart - (customVersionCount * 20) == 185)
                    {
                        if (Version > 414)
                            Version = 413;
                        reader.ReadInt32();
                    }

                    var detailStart = reader.ReadInt32();
                    var unknown10 = reader.ReadInt32();

                    Tools.Expect(reader, 0);

                    var unknown11 = reader.ReadInt32();

                    Tools.Expect(reader, 0);

                    // Stays 0 for the shorter layout. If stringsStart is also 0, the length
                    // potentialThumbStart - detailStart is then negative and CheckLength throws.
                    var potentialThumbStart = 0;
                    if (headerStart - (customVersionCount * 20) > 185)
                    {
                        var unknown12 = reader.ReadInt32();
                        potentialThumbStart = reader.ReadInt32();
                    }

                    // Names are at the start
                    Tools.Expect(reader.BaseStream.Position, headerStart);
                    // Each name is followed by a 4-byte value that is read and dropped; CreateSave
                    // computes a new one from the name text.
                    for (int i = 0; i < countNames; i++)
                    {
                        HeadArray.Add(new StringBinding(reader.ReadLengthPrefixedString()));
                        reader.ReadInt32(); // hashes
                    }

                    // Now we are at Class Definitions
                    Tools.Expect(reader.BaseStream.Position, linkStart);
                    // The LinkedClass constructor reads one entry's fields from the reader's
                    // current position.
                    for (int i = 0; i < linkArraySize; i++)
                    {
                        LinkArray.Add(new LinkedClass(this, reader));
                    }

                    // These are the containers
                    Tools.Expect(reader.BaseStream.Position, contentStart);
                    // The content-table entries are parsed with the current Version, which selects
                    // how many fields each entry has.
                    for (int i = 0; i < countContent; i++)
                    {
                        ContentArray.Add(new ContentObject(this, reader, Version));
                    }

                    Tools.Expect(reader.BaseStream.Position, contentEnd);
                    // With no strings section, the bytes between contentEnd and detailStart are
                    // skipped and their length kept in gapSize. The bytes from detailStart to
                    // potentialThumbStart are kept in unknownList; e.g. contentEnd 1000 and
                    // detailStart 1040 give gapSize 40.
                    if (stringsStart == 0)
                    {
                        // Miscellaneous list at end of file
                        gapSize = detailStart - contentEnd;
                        // CheckLength rejects a negative size or one larger than what remains,
                        // before any bytes are consumed.
                        CheckLength(reader, gapSize);
                        Tools.Blank(reader, gapSize);

                        CheckLength(reader, (long)potentialThumbStart - detailStart);
                        unknownList = reader.ReadBytes(potentialThumbStart - detailStart);
                    }

                    //Now the list of ID Numbers
                    for (int i = 0; i < countContent; i++)
                    {
                        // Below 415, each entry's id list is prefixed by its own count. From 415
                        // on, the count is W + X + Y + Z from the entry header. For example, W=2,
                        // X=1, Y=0, Z=0 on entry 0 reads three ints, stored as {1,a}, {1,b},
                        // {1,c}.
                        if (Version < 415)
                        {
                            var count = reader.ReadInt32();
                            for (int x = 0; x < count; x++)
                                ReferenceArray.Add(new int[] { i + 1, reader.ReadInt32() });
                        }
                        else
                        {
                            var count = ContentArray[i].W + ContentArray[i].X + ContentArray[i].Y + ContentArray[i].Z;
                            for (int x = 0; x < count; x++)
                                ReferenceArray.Add(new int[] { i + 1, reader.ReadInt32() });
                        }
                    }

                    // Check the position is now where it should be
                    Tools.Expect(reader.BaseStream.Position, stringsStart != 0 ? stringsStart : fileEnd);

                    // The strings come first, then everything from detailStart up to fileEnd is
                    // kept raw in detailList.
                    if (stringsStart != 0)
                    {
                        // Ending list of Strings
                        for (int i = 0; i < countString; i++)
                        {
                            StringArray.Add(new StringBinding(reader.ReadLengthPrefixedString()));
                        }

                        Tools.Expect(reader.BaseStream.Position, detailStart);
                        CheckLength(reader, (long)fileEnd - reader.BaseStream.Position);
                        detailList = reader.ReadBytes(fileEnd - (int)reader.BaseStream.Position);
                        Tools.Expect(reader.BaseStream.Position, fileEnd);
                    }

                    // Without a companion file, the bodies follow in this same stream. Every
                    // MemberType 1 entry is read before any other, each pass in array order.
                    if (Uexp == null)
                    {
                        for (int i = 0; i < ContentArray.Count; i++)
                            if (ContentArray[i].MemberType == 1)
                                ContentArray[i].GetData(this, reader);

                        for (int i = 0; i < ContentArray.Count; i++)
                        {
                            if (ContentArray[i].MemberType != 1)
                                ContentArray[i].GetData(this, reader);
                        }
                    }

                    // End of Structured Section
                }
                else
                {
                    // Below is for when the unreal version is before 4.17
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    // Older layout: a fixed run of 64-bit, byte and int32 fields, echoed to the
                    // console. size4 and size6 to size10 act as section offsets below.
                    var assetEnd = reader.ReadInt64();
                    var assetEnd2 = reader.ReadInt64();
                    Tools.Blank(reader, 2);
                    var byte1 = reader.ReadByte();
                    var byte2 = reader.ReadByte();
                    var size1 = reader.ReadInt32();
                    var size2 = reader.ReadInt32();
                    var size3 = reader.ReadInt32();
                    var size4 = reader.ReadInt32();
                    var size5 = reader.ReadInt32();
                    var size6 = reader.ReadInt32();
                    var size7 = reader.ReadInt32();
                    var size8 = reader.ReadInt32();
                    var size9 = reader.ReadInt32();
                    var size10 = reader.ReadInt32();
                    reader.ReadInt32();
                    Tools.Blank(reader, 1);
                    Console.WriteLine(string.Format("1  - {0}", assetEnd));
                    Console.WriteLine(string.Format("2  - {0}", assetEnd2));
                    Console.WriteLine(string.Format("b1 - {0}", byte1));
                    Console.WriteLine(string.Format("b2 - {0}", byte2));
                    Console.WriteLine(string.Format("4  - {0}", size1));
                    Console.WriteLine(string.Format("5  - {0}", size2));
                    Console.WriteLine(string.Format("6  - {0}", size3));
                    Console.WriteLine(string.Format("7  - {0}", size4));
                    Console.WriteLine(string.Format("8  - {0}", size5));
                    Console.WriteLine(string.Format("9  - {0}", size6));
                    Console.WriteLine(string.Format("10 - {0}", size7));
                    Console.WriteLine(string.Format("11 - {0}", size8));
                    Console.WriteLine(string.Format("12 - {0}", size9));
                    Console.WriteLine(string.Format("13 - {0}", size10));

                    // Names are byte-prefixed strings, read until the next character peeked is
                    // zero.
                    while (reader.PeekChar() != 0x00)
                    {
                        HeadArray.Add(new StringBinding(reader.ReadBytePrefixedString()));
                    }

                    // A 64-bit CityHash instance from the System.Data.HashFunction library. Here
                    // it only feeds console output and does not affect parsing.
                    var config = new CityHashConfig
                    {
                        HashSizeInBits = 64
                    };
                    var hasher = CityHashFactory.Instance.Create(config);

                    Console.WriteLine(hasher.Config.HashSizeInBits);

                    //Manually check location because the structure here is weird
                    Console.WriteLine(hasher.ComputeHash("/Game/Audio/UserInterface/Inventory/S_UI_Player_Eat_Cue".ToLower()).AsHexString());
                    Console.WriteLine(hasher.ComputeHash("/Game/Audio/UserInterface/Inventory/S_UI_Player_Equip".ToLower()).AsHexString());
                    Console.WriteLine(hasher.ComputeHash("ZoneManagerComponent".ToLower()).AsHexString());
                    Console.WriteLine(string.Format("Headers -  {0}", HeadArray.Count));

                    // At size4 there is a float, four blank bytes, then 8 bytes per name, all
                    // skipped.
                    reader.BaseStream.Seek(size4, SeekOrigin.Begin);

                    reader.ReadSingle();
                    Tools.Blank(reader, 4);
                    CheckLength(reader, HeadArray.Count * 8L);
                    reader.ReadBytes(HeadArray.Count * 8);

                    Tools.CheckLocation(reader, size6);
                    Console.WriteLine(string.Format("location = {0}", size6));

                    // Each entry between size6 and size7 is 8 bytes, e.g. size6 400 and size7 480
                    // give 10 entries and 80 skipped bytes.
                    var jumperCount = (size7 - size6) / 8;
                    Console.WriteLine(string.Format("Jumpers -  {0}", jumperCount));
                    CheckLength(reader, jumperCount * 8L);
                    reader.ReadBytes(jumperCount * 8);

                    Tools.CheckLocation(reader, size7);
                    Console.WriteLine(string.Format("location = {0}", size7));

                    // Each record is 72 bytes: two int64s, two int32s, one int64, four 8-byte
                    // blocks and four int16s (8+8+4+4+8+32+8). Only length, id and member type are
                    // kept, and Start is set later.
                    var hops = (size8 - size7) / 72;
                    Console.WriteLine(string.Format("Hoppers -  {0}", hops));

                    for (int i = 0; i < hops; i++)
                    {
                        reader.ReadInt64();
                        var length = reader.ReadInt64();
                        var id = reader.ReadInt32();
                        // The result is discarded. GetHeaderRef returns an empty string for an
                        // out-of-range id rather than throwing.
                        GetHeaderRef(id);
                        reader.ReadInt32();
                        reader.ReadInt64();
                        reader.ReadBytes(8);
                        reader.ReadBytes(8);
                        reader.ReadBytes(8);
                        reader.ReadBytes(8);
                        var memberType = reader.ReadInt16();
                        reader.ReadInt16();
                        reader.ReadInt16();
                        reader.ReadInt16();
                        ContentArray.Add(new ContentObject() { Index = i, Asset = this, Length = (int)length, Pos2 = id, MemberType = memberType, Unknown1 = -5 });
                    }

                    Tools.CheckLocation(reader, size8);
                    Console.WriteLine(string.Format("location = {0}", size8));

                    // After one skipped int comes a count of (index, flag) pairs. Indices whose
                    // flag is 1 are collected; they index ContentArray below, so each must be
                    // below the record count.
                    reader.ReadInt32();
                    var circleCount = reader.ReadInt32();
                    Console.WriteLine(string.Format("Circles -  {0}", circleCount));

                    var shaders = new List<int>();
                    for (int i = 0; i < circleCount; i++)
                    {
                        var idx = reader.ReadInt32();
                        var cir = reader.ReadInt32();

                        if (cir == 1)
                            shaders.Add(idx);

                        Console.WriteLine(string.Format("{0} - {1} - {2}", i, idx, cir));
                    }

                    Tools.CheckLocation(reader, size9);

                    // Each entry is 20 bytes (one uint64 and three int32s) and is skipped.
                    var entryCount = reader.ReadInt32();
                    for (int i = 0; i < entryCount; i++)
                    {
                        reader.ReadUInt64();
                        reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt32();
                    }

                    Console.WriteLine("Got here");

                    // Collected bodies lie back to back from size9 + size10. For example, size9
                    // 2000, size10 100 and lengths 50 and 30 give starts 2100 and 2150; each Start
                    // is set before GetData reads the body.
                    var start = size9 + size10;
                    for (int i = 0; i < shaders.Count; i++)
                    {
                        ContentArray[shaders[i]].Start = start;
                        ContentArray[shaders[i]].GetData(this, reader);
                        start += ContentArray[shaders[i]].Length;
                    }
                }
            }
            // This runs after either layout branch. Bodies come from the companion bytes, with the
            // same two passes: MemberType 1 first, then the rest.
            if (Uexp != null)
            {
                using (MemoryStream mem = new MemoryStream(Uexp))
                {
                    using (BinaryReader read = new BinaryReader(mem))
                    {
                        for (int i = 0; i < ContentArray.Count; i++)
                            if (ContentArray[i].MemberType == 1)
                                ContentArray[i].GetData(this, read);

                        for (int i = 0; i < ContentArray.Count; i++)
                        {
                            if (ContentArray[i].MemberType != 1)
                                ContentArray[i].GetData(this, read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: with 100 bytes left, a count of 120 throws, while 0 passes.
        /// </summary>
        private static void CheckLength(BinaryReader reader, long count)
        {
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Section size exceeds the remaining data.");
        }

        /// <summary>
        /// Any index outside the table yields an empty string instead of an exception.
        /// </summary>
        public string GetHeaderRef(int index)
        {
            if (index < 0 || index >= HeadArray.Count)
                return string.Empty;
            return HeadArray[index].Word;
        }
        /// <summary>
        /// Null or empty returns -1. A numeric string is returned as its number, so "5" means index
        /// 5, not a name "5". An unknown name returns -1, unless either import flag is set, in
        /// which case it is appended and its new index returned.
        /// </summary>
        public int GetHeaderIndex(string value, bool importing = false)
        {
            if (string.IsNullOrEmpty(value))
                return -1;

            int num;
            if (int.TryParse(value, out num))
                return num;

            var index = HeadArray.FindIndex(x => x.Word == value);
            if ((isImporting || importing) && index < 0)
            {
                index = HeadArray.Count;
                HeadArray.Add(new StringBinding(value));
            }

            return index;
        }
        /// <summary>
        /// A negative index -k maps to LinkArray[k - 1].connection, so -1 reads the first link.
        /// Anything else returns the negated value; e.g. 3 gives -3, and -50 with only 10 links
        /// gives 50.
        /// </summary>
        public int GetLinkedHeaderIndex(int index)
        {
            if (index < 0 && Math.Abs(index) <= LinkArray.Count)
                return LinkArray[index * -1 - 1].connection;

            return -index;
        }
        /// <summary>
        /// Non-negative values are returned as their digits. Negative ones resolve through the
        /// link's connection to a name, which is empty if that index falls outside the name table.
        /// </summary>
        public string GetLinkedHeaderString(int index)
        {
            if (index >= 0)
                return index.ToString();

            return GetHeaderRef( GetLinkedHeaderIndex(index));
        }
        /// <summary>
        /// Useful when importing from .txt
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int GetLinkFromHeaderIndex(int index)
        {
            // Inverse of GetLinkedHeaderIndex: the first link at position p whose connection
            // equals index gives -(p + 1). When none matches, FindIndex's -1 yields 0.
            return -LinkArray.FindIndex(x => x.connection == index) -1;
        }

        /// <summary>
        /// Create a new LinkArray object
        /// </summary>
        /// <param name="aBase"></param>
        /// <param name="aClass"></param>
        /// <param name="aLink"></param>
        /// <param name="aConnection"></param>
        /// <param name="numeric"></param>
        /// <returns></returns>
        public LinkedClass AddLink(string aBase, string aClass, int aLink, string aConnection, int numeric = 0)
        {
            if (!string.IsNullOrEmpty(aConnection))
            {
                var splits = aConnection.Split('_');

                if (splits.Last()[0] != '0' && int.TryParse(splits.Last(), out var value))
                {
                    numeric = value + 1;
                    aConnection = string.Join("_", splits.Take(splits.Length - 1));
                }
            }
            var output = new LinkedClass(this, aBase, aClass, aLink, aConnection, numeric);
            LinkArray.Add(output);
            return output;
        }

        /// <summary>
        /// other values link to their relative location in the namelist
        /// </summary>
        /// <param name="i">Value to check</param>
        /// <returns>Relative reference</returns>
        public string GetConst(int i)
        {
            try
            {
                if (i == 0)
                    return "BLANK!";
                else if (i < 0)
                    return GetLinkedHeaderString(i);
                else if (ContentArray[i - 1].Pos3 == 0)
                    return HeadArray[ContentArray[i - 1].Pos2].Word;
                else
                    return HeadArray[ContentArray[i - 1].Pos2].Word + "_" + (ContentArray[i - 1].Pos3 - 1).ToString();
            }
            catch
            {
                return i + " (nope)";
            }
        }

        /// <summary>
        /// Add the extra byte in 4.18 and above
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="fromStruct">Is this within a struct, meaning it will be before the next element</param>
        public void ExtraByte(BinaryReader reader, bool fromStruct)
        {
            // Consumes one byte only when Version is above 412 and the caller passes fromStruct;
            // otherwise the reader does not move.
            if (Version > 412 & fromStruct)
                reader.ReadByte();
        }

        /// <summary>
        /// Returns two lists. Element 0 is the main file; element 1 holds the companion bytes and
        /// stays null when Uexp is null.
        /// </summary>
        public List<byte>[] CreateSave()
        {
            //Create each byte[] array for each section

            List<byte> bytesHeaderList = new List<byte>();
            // Each name is written with a 4-byte CRC. The CRC uses Unicode encoding when the name
            // has non-ASCII characters, and ASCII otherwise.
            for (int i = 0; i < HeadArray.Count; i++)
            {
                var word = HeadArray[i].Word;
                bytesHeaderList.AddRange(Tools.StringToByte(word));
                var hash = BitConverter.GetBytes(CRCGenerator.GenerateHash(word, Tools.ContainsUnicodeCharacter(word) ? Encoding.Unicode : Encoding.ASCII));

                // Only names starting with the lowercase "/game" or "/engine" get the upper two
                // hash bytes cleared; the test is case-sensitive.
                if (word.StartsWith("/game") || word.StartsWith("/engine"))
                {
                    hash[2] = 0x00;
                    hash[3] = 0x00;
                }

                bytesHeaderList.AddRange(hash);
            }

            List<byte> bytesJumpList = new List<byte>();
            for (int i = 0; i < LinkArray.Count; i++)
            {
                // Field order here must match the order the LinkedClass constructor reads.
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i]._base));
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i].B));
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i]._class));
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i].D));
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i].Link));
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i].connection));
                bytesJumpList.AddRange(BitConverter.GetBytes(LinkArray[i].Numeric));
            }

            List<byte> byteIdList = new List<byte>();
            //< 414
            if (Version < 414)
            {
                int id = 0; int num = 0;
                for(int i = 0; i < ContentArray.Count; i++)
                {
                    var count = ReferenceArray.Count(y => y[0] == i + 1);
                    byteIdList.AddRange(BitConverter.GetBytes(count));

                    num += count;
                    for (; id < num; id++)
                        byteIdList.AddRange(BitConverter.GetBytes(ReferenceArray[id][1]));
                }
            }
            else
            {
                // No counts are written here, because readers derive each entry's count from W + X
                // + Y + Z.
                for (int i = 0; i < ReferenceArray.Count; i++)
                {
                    byteIdList.AddRange(BitConverter.GetBytes(ReferenceArray[i][1]));
                }
            }

            List<byte> bytesStringList = new List<byte>();
            // The length includes the terminating zero; e.g. "abc" writes 4, then 'a', 'b', 'c',
            // 0, which is 8 bytes.
            for (int i = 0; i < StringArray.Count; i++)
            {
                string str = StringArray[i].Word;
                bytesStringList.AddRange(BitConverter.GetBytes(str.Length + 1));
                bytesStringList.AddRange(Encoding.ASCII.GetBytes(str));
                bytesStringList.Add(0x0);
            }

            List<List<byte>> contentBuffer = new List<List<byte>>();
            // Bodies are built first so their sizes are known before the content table, which
            // stores each size and start, is written.
            for (int i = 0; i < ContentArray.Count; i++)
            {
                List<byte> byteContent = ContentArray[i].Construct(this);
                contentBuffer.Add(byteContent);
            }

            List<byte> bytesContentInfoList = new List<byte>();
            // The offset of the first body is 4 + headerStart + every section + the gap and
            // unknownList (4 bytes less when longer than 4) + the content table. The table takes
            // 0x48 (72) bytes per entry below 414 and 0x68 (104) otherwise; e.g. two newer-layout
            // entries take 208 bytes.
            var containerStart = 4 + headerStart + bytesHeaderList.Count + bytesJumpList.Count + byteIdList.Count + bytesStringList.Count + (gapSize + (unknownList.Length > 4 ? unknownList.Length - 4 : 0)) + (Version < 414 ? ContentArray.Count * 0x48 : ContentArray.Count * 0x68);

            // Fields depend on Version, and exactly 414 writes neither version-specific block.
            // containerStart advances by each body's size, so entry i's start is the sum of all
            // earlier body sizes.
            for (int i = 0; i < ContentArray.Count; i++)
            {
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Neg1));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Neg2));
                if (Version > 414)
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Neg3));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Pos1));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Pos2));
                if (Version > 414)
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Pos3));
                //< 414
                if (Version < 414)
                {
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Unknown1));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes((short)ContentArray[i].MemberType));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes((short)ContentArray[i].Unknown2));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(contentBuffer[i].Count));
                }
                // > 414
                if (Version > 414)
                {
                    bytesContentInfoList.AddRange(BitConverter.GetBytes((short)ContentArray[i].MemberType));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes((short)ContentArray[i].Unknown1));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(contentBuffer[i].Count));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Unknown2));
                }
                bytesContentInfoList.AddRange(BitConverter.GetBytes(containerStart));

                if (Version > 414)
                {
                    // 4.18
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].M));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].N));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].O));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].P));
                }

                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Q));
                if (Version > 414)
                {
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Negative));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Unknown3));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].R));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].S));
                }
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].T));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].U));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].V));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].W));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].X));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Y));
                bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Z));

                if (Version < 414)
                {
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Negative));
                    bytesContentInfoList.AddRange(BitConverter.GetBytes(ContentArray[i].Unknown3));
                }

                containerStart += contentBuffer[i].Count;
            }

            List<byte>[] output = new List<byte>[2];
            
            List<byte> bytes = new List<byte>();

            //byteBuffer fix
            byte[] bytesFirstHeaderBuffer = new byte[headerStart];
            // Bytes must still hold the original file, at least headerStart bytes long, because
            // the fixed header is reused and only the fields below are overwritten.
            Buffer.BlockCopy(Bytes, 0, bytesFirstHeaderBuffer, 0, headerStart);
            // The custom-version count was read as the int32 at offset 20, right after the magic
            // and four ints. Here only its low byte is used, and every later field shifts by 20
            // bytes per entry.
            int customVersionsSize = 20 * bytesFirstHeaderBuffer[20];
            // offset tracks the running end of the output as each section is accounted for.
            int offset = headerStart;
            // These offsets match the read order when the length-prefixed string after the custom
            // versions takes nine bytes. Under that assumption, 69 + cv is the link-table start
            // read earlier, and 41 + cv is the name count.
            Buffer.BlockCopy(BitConverter.GetBytes(offset + bytesHeaderList.Count), 0, bytesFirstHeaderBuffer, 69+customVersionsSize, 4);
            //FStart end
            offset += bytesHeaderList.Count;
            
            //Fend fix
            Buffer.BlockCopy(BitConverter.GetBytes(offset + bytesJumpList.Count), 0, bytesFirstHeaderBuffer, 61 + customVersionsSize, 4);
            offset += bytesJumpList.Count;

            //import fix
            Buffer.BlockCopy(BitConverter.GetBytes(offset + bytesContentInfoList.Count), 0, bytesFirstHeaderBuffer, 73 + customVersionsSize, 4);
            offset += bytesContentInfoList.Count;

            //misc
            if (Version > 414)
                Buffer.BlockCopy(BitConverter.GetBytes(offset + gapSize + unknownList.Length), 0, bytesFirstHeaderBuffer, 189 + customVersionsSize, 4);

            //Exports fix
            if (Version < 414)
                Buffer.BlockCopy(BitConverter.GetBytes(offset + byteIdList.Count), 0, bytesFirstHeaderBuffer, 81 + customVersionsSize, 4);

            // The reference list is counted before the gap only without a companion file; with
            // one, it is added after unknownList.
            if (Uexp == null)
                offset += byteIdList.Count;
            offset += gapSize;

            //Total header size
            Buffer.BlockCopy(BitConverter.GetBytes(offset + bytesStringList.Count), 0, bytesFirstHeaderBuffer, 165 + customVersionsSize, 4);
            offset += unknownList.Length > 4 ? unknownList.Length - 4 : 0;

            if (Uexp != null)
                offset += byteIdList.Count;

            offset += bytesStringList.Count;

            //Bulk Size fix
            Buffer.BlockCopy(BitConverter.GetBytes(offset + 4), 0, bytesFirstHeaderBuffer, 24 + customVersionsSize, 4);
            for (int i = 0; i < contentBuffer.Count; i++)
            {
                offset += contentBuffer[i].Count;
            }

            //Asset fix
            Buffer.BlockCopy(BitConverter.GetBytes(offset + 4), 0, bytesFirstHeaderBuffer, 169 + customVersionsSize, 4);

            //Counts
            Buffer.BlockCopy(BitConverter.GetBytes(HeadArray.Count), 0, bytesFirstHeaderBuffer, 41 + customVersionsSize, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(ContentArray.Count), 0, bytesFirstHeaderBuffer, 57 + customVersionsSize, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(LinkArray.Count), 0, bytesFirstHeaderBuffer, 65 + customVersionsSize, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(StringArray.Count), 0, bytesFirstHeaderBuffer, 77 + customVersionsSize, 4);

            // The older layout repeats the content and name counts at 109 + cv and 113 + cv, where
            // GetTheData compared them after the 16-byte block.
            if (Version < 414)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(ContentArray.Count), 0, bytesFirstHeaderBuffer, 109 + customVersionsSize, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(HeadArray.Count), 0, bytesFirstHeaderBuffer, 113 + customVersionsSize, 4);
            }

            // Main-file order is: header, names, links, content table, then for the newer layout
            // the gap and unknownList, then ids and strings.
            bytes.AddRange(bytesFirstHeaderBuffer);
            bytes.AddRange(bytesHeaderList);
            bytes.AddRange(bytesJumpList);
            bytes.AddRange(bytesContentInfoList);
            //Gap and unknown list (above 414)
            if (Version > 414)
            {
                // The gap is written as zeros, four fewer when there is no companion file.
                bytes.AddRange(new byte[gapSize - (Uexp != null ? 0 : 4)]);
                bytes.AddRange(unknownList);
            }

            bytes.AddRange(byteIdList);
            bytes.AddRange(bytesStringList);

            // output[0] refers to the same list, so the bodies appended below for the no-companion
            // case still end up in it.
            output[0] = bytes;

            //Add the .uexp
            if(Uexp != null)
            {
                // The companion output is all bodies in table order, followed by the same 32-bit
                // tag value that GetTheData checks at the start of the main file.
                List<byte> uexpBytes = new List<byte>();
                //Import content
                for (int i = 0; i < contentBuffer.Count; i++)
                {
                    uexpBytes.AddRange(contentBuffer[i]);
                }

                uexpBytes.AddRange(BitConverter.GetBytes(unchecked((int)0x9E2A83C1)));
                output[1] = uexpBytes;
            }
            //No .uexp
            if(Uexp == null)
            {
                //start
                bytes.AddRange(new byte[4]);

                // Without a companion file, the bodies follow a 4-byte zero inside the main file,
                // in content-table order.
                for (int i = 0; i < contentBuffer.Count; i++)
                {
                    bytes.AddRange(contentBuffer[i]);
                }
                //end
                bytes.AddRange(BitConverter.GetBytes(unchecked((int)0x9E2A83C1)));
            }

            return output;
        }

        /// <summary>
        /// The companion is written next to fileName with a .uexp extension, and only when Uexp was
        /// loaded.
        /// </summary>
        public void SaveFile(string fileName)
        {
            var uexpFile = Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar.ToString() + Path.GetFileNameWithoutExtension(fileName) + ".uexp";
            var bytes = CreateSave();
            File.WriteAllBytes(fileName, bytes[0].ToArray());
            if (Uexp != null)
                File.WriteAllBytes(uexpFile, bytes[1].ToArray());
        }
    }
}
