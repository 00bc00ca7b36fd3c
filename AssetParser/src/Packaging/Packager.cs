/*
 * Builds and unpacks package files. PackageFolder writes every file of a folder except .pak files
 * into one .pak: each file's record, then its bytes, then an index and a footer that locates the
 * index. CompressedUnpack extracts .pak and .bak files through Pak and UAsset, and reads .utoc
 * tables together with their paired .ucas data itself. ReadUtoc walks the directory tree from the
 * root, resolves each file's path and gets its bytes through ReadChunk. WriteUnder then writes
 * each result below the target folder.
 */
using Ionic.Zlib;
using K4os.Compression.LZ4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AssetParser {
    public static class Packager {
        public static void PackageFolder(string folderName, string mountPoint, string pakName) {
            string name = new DirectoryInfo(folderName).Name;
            // Example: for folder Data the mount point becomes "../../../Data/", and the pak is
            // Data.pak, written inside that folder.
            if (string.IsNullOrEmpty(mountPoint))
                mountPoint = "../../../" + name + "/";
            if (string.IsNullOrEmpty(pakName))
                pakName = name + ".pak";

            // Existing .pak files are skipped, so a pak written into the folder earlier is not
            // packed into the new one.
            string[] files = Directory.GetFiles(folderName, "*", SearchOption.AllDirectories)
                .Where(x => !x.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)).ToArray();

            List<byte> index = new List<byte>();
            index.AddString(mountPoint);
            index.AddBits(files.Length);

            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folderName, pakName)))) {
                foreach (string file in files) {
                    byte[] data = File.ReadAllBytes(file);
                    // The offset is the writer's position before the record is written, so it
                    // points at the record, and the data follows the record.
                    byte[] record = EntryRecord(writer.BaseStream.Position, data);
                    writer.Write(record);
                    writer.Write(data);
                    // Paths are relative to the folder and use forward slashes, so sub\a.uasset
                    // becomes sub/a.uasset.
                    index.AddString(Path.GetRelativePath(folderName, file).Replace('\\', '/'));
                    index.AddRange(record);
                }

                byte[] indexData = index.ToArray();
                long indexOffset = writer.BaseStream.Position;
                writer.Write(indexData);
                // The footer is the magic number, the int 3, the index offset and length as longs,
                // then the 20-byte SHA-1 of the index.
                writer.Write(Pak.PakMagicNumber);
                writer.Write(3);
                writer.Write(indexOffset);
                writer.Write((long)indexData.Length);
                writer.Write(SHA1.HashData(indexData));
            }
        }

        //offset, size, uncompressed size, method (none), SHA-1, encrypted, block size
        private static byte[] EntryRecord(long offset, byte[] data) {
            List<byte> record = new List<byte>();
            record.AddBits(offset);
            // Size and uncompressed size are equal because the data is stored as is. The record
            // holds no path, which the index writes before its copy of the record.
            record.AddBits((long)data.Length);
            record.AddBits((long)data.Length);
            record.AddBits(0);
            record.AddRange(SHA1.HashData(data));
            record.Add(0);
            record.AddBits(0);
            return record.ToArray();
        }

        public static void CompressedUnpack(string[] fileNames, string folderName) {
            foreach (string fileName in fileNames) {
                string extension = Path.GetExtension(fileName).ToLowerInvariant();
                // The extension check ignores case, and files with any other extension are passed
                // over silently.
                if (extension == ".pak" || extension == ".bak") {
                    using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName))) {
                        Pak pak = new Pak(reader);
                        foreach (UAsset asset in pak.Contents)
                            asset.ExtractTo(reader, folderName);
                    }
                } else if (extension == ".utoc") {
                    // A .utoc is read together with the .ucas of the same name, which ReadUtoc
                    // opens itself.
                    foreach (PackedAsset asset in ReadUtoc(fileName))
                        WriteUnder(folderName, asset);
                }
            }
        }

        // Writes an entry's data at its index path under the folder
        internal static void WriteUnder(string folderName, PackedAsset asset) {
            string path = Path.Combine(folderName, asset.Name);
            // Directories along the path are created first, since an entry may sit several levels
            // deep. An existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, asset.Data);
        }

        internal static List<PackedAsset> ReadUtoc(string fileName) {
            List<PackedAsset> assets = new List<PackedAsset>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            using (BinaryReader ucas = new BinaryReader(File.OpenRead(Path.ChangeExtension(fileName, ".ucas")))) {
                // Only these counts and sizes from the header are used. The position then jumps to
                // headerSize, so any further header bytes are skipped.
                reader.ReadBytes(20);                   //magic, version, reserved
                uint headerSize = reader.ReadUInt32();
                uint entryCount = reader.ReadUInt32();
                uint blockCount = reader.ReadUInt32();
                reader.ReadUInt32();                    //block entry size
                uint methodCount = reader.ReadUInt32();
                uint methodLength = reader.ReadUInt32();
                reader.ReadUInt32();                    //block size
                reader.ReadUInt32();                    //directory index size
                reader.BaseStream.Position = headerSize;

                // Chunk ids are parsed only to move past them, since the tables that follow are
                // read in order.
                for (int i = 0; i < entryCount; i++)
                    new IoChunkId(reader);
                BlockAllocation[] chunks = new BlockAllocation[entryCount];
                for (int i = 0; i < entryCount; i++)
                    chunks[i] = new BlockAllocation(reader);
                ChunkBlock[] blocks = new ChunkBlock[blockCount];
                for (int i = 0; i < blockCount; i++)
                    blocks[i] = new ChunkBlock(reader);
                string[] methods = new string[methodCount];
                for (int i = 0; i < methodCount; i++)
                    methods[i] = System.Text.Encoding.ASCII.GetString(reader.ReadBytes((int)methodLength)).TrimEnd('\0');

                // The directory index follows: the mount point (skipped), the directory entries,
                // the file entries, then the name table those entries point into.
                reader.ReadLengthPrefixedString();      //mount point
                IoDirectoryIndexEntry[] directories = new IoDirectoryIndexEntry[reader.ReadInt32()];
                for (int i = 0; i < directories.Length; i++)
                    directories[i] = new IoDirectoryIndexEntry(reader);
                IoFileIndexEntry[] files = new IoFileIndexEntry[reader.ReadInt32()];
                for (int i = 0; i < files.Length; i++)
                    files[i] = new IoFileIndexEntry(reader);
                string[] names = new string[reader.ReadInt32()];
                for (int i = 0; i < names.Length; i++)
                    names[i] = reader.ReadLengthPrefixedString();

                Stack<int> pending = new Stack<int>();
                // Directory 0 is the root, with an empty path. An explicit stack walks the tree
                // instead of recursion.
                directories[0].DirectoryFromMount = "";
                pending.Push(0);
                while (pending.Count > 0) {
                    IoDirectoryIndexEntry directory = directories[pending.Pop()];
                    // Children and files are linked lists ended by -1. Example: a root child named
                    // "Docs" gets the path "Docs", and its file "a.txt" gets "Docs/a.txt".
                    for (int child = directory.FirstChildEntry; child != -1; child = directories[child].NextSiblingEntry) {
                        directories[child].DirectoryFromMount = Under(directory.DirectoryFromMount, names[directories[child].Name]);
                        pending.Push(child);
                    }
                    for (int file = directory.FirstFileEntry; file != -1; file = files[file].NextFileEntry) {
                        files[file].PathFromMount = Under(directory.DirectoryFromMount, names[files[file].Name]);
                        // A file whose chunk uses an unsupported method gets null and is left out
                        // of the result.
                        byte[] data = ReadChunk(ucas, chunks[files[file].FileEntryIndex], blocks, methods, files[file].PathFromMount);
                        if (data != null)
                            assets.Add(new PackedAsset(data, files[file].PathFromMount));
                    }
                }
            }
            return assets;
        }

        // A name under a directory of the index; the root's path is empty
        private static string Under(string directory, string name) {
            // At the root the name stands alone rather than gaining a leading slash.
            return directory.Length == 0 ? name : directory + "/" + name;
        }

        private static byte[] ReadChunk(BinaryReader ucas, BlockAllocation chunk, ChunkBlock[] blocks, string[] methods, string name) {
            List<byte> data = new List<byte>();
            // A chunk spans NumElements consecutive blocks starting at ChunkId. Each block is read
            // at its own offset and appended in order.
            for (int i = chunk.ChunkId; i < chunk.ChunkId + chunk.NumElements; i++) {
                ChunkBlock block = blocks[i];
                ucas.BaseStream.Position = block.Offset;
                byte[] compressed = ucas.ReadBytes(block.CompressedSize);
                // Method 0 means uncompressed and 1 to n index the name table. A number past the
                // table is kept as digits, so the alert can name it.
                string method = block.CompressionMethod == 0 ? "None" : block.CompressionMethod <= methods.Length ? methods[block.CompressionMethod - 1] : block.CompressionMethod.ToString();
                if (method == "None")
                    data.AddRange(compressed);
                else if (method.Equals("Zlib", StringComparison.OrdinalIgnoreCase))
                    data.AddRange(ZlibStream.UncompressBuffer(compressed));
                else if (method.Equals("LZ4", StringComparison.OrdinalIgnoreCase)) {
                    // LZ4Codec.Decode writes into a buffer the caller sizes, here taken from the
                    // block's UncompressedSize.
                    byte[] decoded = new byte[block.UncompressedSize];
                    LZ4Codec.Decode(compressed, 0, compressed.Length, decoded, 0, decoded.Length);
                    data.AddRange(decoded);
                } else {
                    Tools.Alert(name + ": compression method " + method + " is not supported.");
                    // One unsupported block drops the whole file after the alert, rather than
                    // returning partial data.
                    return null;
                }
            }
            return data.ToArray();
        }
    }
}
