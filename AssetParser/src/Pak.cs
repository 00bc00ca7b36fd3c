/*
 * Reads a pak archive's footer and index into a list of UAsset entries. It finds the footer by
 * probing for the magic number at several offsets from the end of the stream, takes the version
 * and index location from there, and decrypts the index with AES when its leading length looks
 * implausible. Versions below 10 let UAsset parse each entry. Later versions parse a compact entry
 * record here, then attach file names from a directory listing through an id-to-index table.
 * IoStore instead builds its entries from the sibling .utoc, and both share PakParent's Contents,
 * from which ExtractSelected writes only checked entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetParser {
    #region Pak Stuff
    public class Pak : PakParent {
        internal const int PakMagicNumber = 0x5A6F12E1;

        public long Start;
        public long FilesStart;
        public long DataStart;
        public long DataLength;
        public Byte[] FileHash;

        public string ziptype;

        public Pak(BinaryReader reader) {
            this.CreatePak(reader);
        }

        private void CreatePak(BinaryReader reader) {
            // Each probe reads 4 bytes and compares them to the magic number, and Spacer records
            // which probe matched. If the last probe also fails, Spacer is still 161 and reading
            // continues from there.
            reader.BaseStream.Seek(-44, SeekOrigin.End);
            if (reader.ReadInt32() == PakMagicNumber)
                Spacer = 0;
            else {
                reader.BaseStream.Seek(-172, SeekOrigin.End);
                if (reader.ReadInt32() == PakMagicNumber)
                    Spacer = 128;
                else {
                    reader.BaseStream.Seek(-204, SeekOrigin.End);
                    if (reader.ReadInt32() == PakMagicNumber)
                        Spacer = 160;
                    else {
                        reader.BaseStream.Seek(-205, SeekOrigin.End);
                        if (reader.ReadInt32() == PakMagicNumber)
                            Spacer = 161;
                        else Spacer = 161;
                    }
                }
            }

            // After the matching ReadInt32, the position is 4 bytes past the magic number, so
            // Start is where the magic sits. Start also serves as the end bound of the index read
            // below.
            Start = reader.BaseStream.Position - 4;
            Console.WriteLine(Start);
            Version = reader.ReadInt16();
            Console.WriteLine(Version);
            
            // A version of 0 is treated as 9, which sends it down the pre-10 entry path.
            if (Version == 0)
                Version = 9;
            SubVersion = reader.ReadInt16();
            DataStart = BitConverter.ToInt64(reader.ReadBytes(8), 0);    //8 bytes -> DataStart;
            DataLength = BitConverter.ToInt64(reader.ReadBytes(8), 0);   //8 byte  -> DataLength
            FileHash = reader.ReadBytes(20);

            // The 4-byte ziptype is read only when bytes remain after the hash and the next
            // character is non-zero.
            if (reader.BaseStream.Position != reader.BaseStream.Length) {
                if (reader.PeekChar() != 0) {
                    ziptype = System.Text.Encoding.Default.GetString(reader.ReadBytes(4));

                }
            }
            // The index is read from the position stored in DataStart up to Start.
            reader.BaseStream.Position = DataStart;

            int mountPointLength = reader.ReadInt32();
            // The length is only peeked, and the rewind lets ReadLengthPrefixedString read it
            // again from the decrypted or copied buffer.
            reader.BaseStream.Position -= 4;
            BinaryReader fileData;

            Console.WriteLine(reader.BaseStream.Position);
            Console.WriteLine(mountPointLength);

            // A mount point length outside 0..255 is taken to mean the index is encrypted.
            if (mountPointLength < 0 || mountPointLength > 255) {
                //AES
                byte[] key = Properties.Settings.Default.AESString.HexToByte();
                int length = (int)(Start - reader.BaseStream.Position);
                // The read is trimmed to whole 16-byte blocks; for example 1000 bytes becomes 992.
                length -= length % 16;
                byte[] fileDataDecrypt = reader.ReadBytes(length);
                // The decryption uses ECB with zero padding and a key parsed from the hex
                // AESString setting. ECB ignores the IV, and CreateDecryptor is given the key
                // explicitly.
                using (var rijndaelManaged = new System.Security.Cryptography.RijndaelManaged { Key = key, KeySize = 256, BlockSize = 128, Mode = System.Security.Cryptography.CipherMode.ECB, Padding = System.Security.Cryptography.PaddingMode.Zeros, IV = new byte[16] })
                using (var cryptoTransform = rijndaelManaged.CreateDecryptor(key, new byte[16]))
                    fileDataDecrypt = cryptoTransform.TransformFinalBlock(fileDataDecrypt, 0, fileDataDecrypt.Length);

                fileData = new BinaryReader(new MemoryStream(fileDataDecrypt));

                // The decrypted index is copied to text.ubulk in the working directory, replacing
                // any existing file. The stream is then rewound for parsing.
                var fileTest = File.Create("text.ubulk");
                fileData.BaseStream.Seek(0, SeekOrigin.Begin);
                fileData.BaseStream.CopyTo(fileTest);
                fileTest.Close();

                fileData.BaseStream.Seek(0, SeekOrigin.Begin);
                Console.WriteLine("Got here");
            } else {
                fileData = new BinaryReader(new MemoryStream(reader.ReadBytes((int)(Start - reader.BaseStream.Position))));
            }

            // Leading "../" parts are removed and separators turned to backslashes; for example
            // "../../../Game/" becomes "Game\".
            MountPoint = fileData.ReadLengthPrefixedString().Replace("../", "").Replace("/", "\\");
            FileCount = fileData.ReadInt32();

            FilesStart = fileData.BaseStream.Position;
            Contents = new UAsset[FileCount];

            if (Version < 10) {
                for (int i = 0; i < FileCount; i++) {
                    Contents[i] = new UAsset(fileData, this);
                }
            } else {
                // These fixed-size fields before the entry records are read and discarded, with no
                // values kept.
                fileData.ReadInt64();
                fileData.ReadInt32();
                fileData.ReadInt64();
                fileData.ReadInt64();
                fileData.ReadBytes(20);
                fileData.ReadInt32();

                fileData.ReadInt64();
                fileData.ReadInt64();
                fileData.ReadBytes(20);
                fileData.ReadInt32();
                Console.WriteLine(fileData.BaseStream.Position);


                Dictionary<int, int> offsetTable = new Dictionary<int, int>();

                for (int i = 0; i < FileCount; i++) {
                    long offset = 0L;
                    Int32 compressionMethodIndex = -1;
                    // An entry starts with two skipped bytes and a flag byte. A fourth byte of
                    // 0x60 selects a 64-bit offset; anything else gives a 32-bit one.
                    fileData.ReadByte();
                    fileData.ReadByte();
                    byte flags2 = fileData.ReadByte();
                    if (fileData.ReadByte() == 0x60) 
                        offset = fileData.ReadInt64();
                    else
                        offset = fileData.ReadUInt32();

                    int fileSize = fileData.ReadInt32(); //param -> fileSize
                    List<long[]> chunkOffsets = new List<long[]>(0);
                    // Flag values 0 and 0x40 both mean uncompressed; only other values read a
                    // compression index.
                    bool isCompressed = flags2 != 0 && flags2 != (1 << 6);
                    if (isCompressed) {
                        compressionMethodIndex = fileData.ReadInt32();
                        int numChunks = 0;
                        // Chunk sizes follow only for compressed files larger than 65536 bytes;
                        // for example 150000 bytes gives ceil(2.29) = 3 chunks. Smaller compressed
                        // files get an empty chunk list.
                        if (fileSize > 65536) { //If The file is split into chunks
                            numChunks = (int)Math.Ceiling(fileSize / (float)65536);
                            // The first chunk's data starts after a header that grows by 16 per
                            // chunk, 105 bytes for 3 chunks. Each range is [start, start+size),
                            // and the next chunk begins where the previous one ends.
                            long curChunkDataOffset = (57 + 16 * numChunks);  //calculate The offset for First chunk
                            for (int chunk = 0; chunk < numChunks; chunk++) {
                                int cmpSize = fileData.ReadInt32();
                                chunkOffsets.Add(new long[2] { offset + curChunkDataOffset, offset + curChunkDataOffset + cmpSize });
                                curChunkDataOffset += cmpSize;
                            }
                        }
                    }

                    Contents[i] = new UAsset(this, offset, fileSize, compressionMethodIndex, isCompressed, chunkOffsets);
                }
                Console.WriteLine(fileData.BaseStream.Position);
                //Contents is build now just need to link in FileNames
                fileData.ReadBytes(4);
                fileData.ReadInt32();

                {
                    // This maps each entry's id to its position in Contents. A repeated id makes
                    // Dictionary.Add throw.
                    for (int i = 0; i < FileCount; i++) {
                        fileData.ReadInt64();
                        int id = fileData.ReadInt32();
                        offsetTable.Add(id, i);
                    }
                    Console.WriteLine(fileData.BaseStream.Position);
                    Console.WriteLine(1);
                    // Two directory lists follow in turn, each giving a count, then per directory
                    // a prefix and its file names.
                    for (int i = 0; i < 2; i++) {
                        Int32 dirCount = fileData.ReadInt32();
                        for (int j = 0; j < dirCount; j++) {
                            Console.WriteLine(j + " - " + dirCount);
                            string prefix = fileData.ReadLengthPrefixedString();  //ReadLengthPrefixedString
                            Int32 xDirCount = fileData.ReadInt32();
                            for (int k = 0; k < xDirCount; k++) {
                                string fileName = prefix + fileData.ReadLengthPrefixedString();
                                Int32 offsetID = fileData.ReadInt32();
                                // The id selects the entry that receives the joined path. An id
                                // absent from the table throws KeyNotFoundException.
                                Contents[offsetTable[offsetID]].FileName = fileName.Replace('/', '\\');
                                Console.WriteLine(fileName);
                            }
                        }
                        Console.WriteLine(fileData.BaseStream.Position);
                    }
                    Console.WriteLine(2);
                    Console.WriteLine(fileData.BaseStream.Position);
                }
            }
        }

        public override void ExtractSelected(BinaryReader reader, string folderName) {
            // Only entries flagged isChecked are extracted, in Contents order, each through its
            // own ExtractTo.
            List<UAsset> itemsToExtract = Contents.Where(x => x.isChecked).ToList();

            for (int i = 0; i < itemsToExtract.Count; i++) {
                UAsset fileObj = itemsToExtract[i];
                fileObj.ExtractTo(reader, folderName);
                Console.WriteLine((i + 1).ToString() + "/" + itemsToExtract.Count + " - " + fileObj.FileName);
            }
        }
    }

    // An IoStore container (.ucas), whose index stands in the .utoc of the same name beside it
    public class IoStore : PakParent {
        private readonly List<PackedAsset> Assets;

        /// <summary>
        /// The entries come from the .utoc at the same path. Each UAsset gets offset 0, the data
        /// length as size, no compression and the packed name.
        /// </summary>
        public IoStore(string fileName) {
            Assets = Packager.ReadUtoc(Path.ChangeExtension(fileName, ".utoc"));
            FileCount = Assets.Count;
            Contents = Assets.Select(x => new UAsset(this, 0, x.Data.Length, 0, false, new List<long[]>()) { FileName = x.Name }).ToArray();
        }

        /// <summary>
        /// Contents was projected from Assets in the same order, so index i pairs each checkbox
        /// with its data.
        /// </summary>
        public override void ExtractSelected(BinaryReader reader, string folderName) {
            for (int i = 0; i < FileCount; i++)
                if (Contents[i].isChecked)
                    Packager.WriteUnder(folderName, Assets[i]);
        }
    }

    /// <summary>
    /// Holds the state common to both containers: the header values, the entry array the UI reads,
    /// and the extraction entry point.
    /// </summary>
    public abstract class PakParent {
        public string MountPoint;
        public int FileCount;
        public int Version;
        public int SubVersion;
        public int Spacer;

        public UAsset[] Contents { get; set; }

        public abstract void ExtractSelected(BinaryReader reader, string folderName);
    }

    #endregion
}
