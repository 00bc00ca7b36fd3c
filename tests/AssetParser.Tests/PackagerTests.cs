/*
 * Checks Packager, Pak and IoStore. The PackageFolder tests pack a folder into a .pak and read it
 * back with Pak. The utoc tests build a .utoc and .ucas pair with WriteUtoc, with blocks stored
 * plain, zlib or LZ4, a directory tree and a name table. CompressedUnpack or IoStore must then
 * recreate each file from its chunk's blocks at its tree path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using AssetParser;
using Ionic.Zlib;
using K4os.Compression.LZ4;
using Xunit;

namespace AssetParser.Tests {
    public class PackagerTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
        /// removes.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public PackagerTests() {
            Directory.CreateDirectory(root);
        }

        public void Dispose() {
            Directory.Delete(root, true);
        }

        private string Put(string relative, string text) {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static byte[] Lz4(byte[] data) {
            // Encodes into a buffer of LZ4's worst-case size and keeps only as many bytes as
            // Encode reports.
            byte[] target = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
            return target.Take(LZ4Codec.Encode(data, 0, data.Length, target, 0, target.Length)).ToArray();
        }

        // Writes path (.utoc) and its .ucas. A chunk is its blocks: (method, bytes as stored, uncompressed size).
        // Directories are {Name, FirstFileEntry, NextSiblingEntry, FirstChildEntry}, files {Name, NextFileEntry, FileEntryIndex}.
        private static void WriteUtoc(string path, string[] methods, (byte, byte[], int)[][] chunks, int[][] directories, int[][] files, string[] names) {
            var ucas = new MemoryStream();
            var blocks = new BinaryWriter(new MemoryStream());
            var allocations = new BinaryWriter(new MemoryStream());
            int blockCount = 0;
            foreach (var chunk in chunks) {
                // Each chunk's 10-byte entry holds its first block index, then its block count,
                // each as three big-endian bytes and two zeros; in the zlib test chunk 1 is 00 00
                // 01 00 00, 00 00 02 00 00.
                allocations.Write(new byte[] { (byte)(blockCount >> 16), (byte)(blockCount >> 8), (byte)blockCount, 0, 0 });
                allocations.Write(new byte[] { (byte)(chunk.Length >> 16), (byte)(chunk.Length >> 8), (byte)chunk.Length, 0, 0 });
                foreach (var (method, data, size) in chunk) {
                    // Each 12-byte block entry: its .ucas offset as an int, a zero byte, the
                    // stored and uncompressed sizes as their low three bytes, then the method.
                    blocks.Write((int)ucas.Position);
                    blocks.Write((byte)0);
                    blocks.Write(BitConverter.GetBytes(data.Length), 0, 3);
                    blocks.Write(BitConverter.GetBytes(size), 0, 3);
                    // Method 0 is stored, and n names methods[n - 1], so in the zlib test 1 is
                    // Zlib and 2 is LZ4.
                    blocks.Write(method);
                    ucas.Write(data);
                    blockCount++;
                }
            }

            var index = new BinaryWriter(new MemoryStream());
            // The index: mount point, the directory then file tables, each a count and their ints,
            // then the name strings.
            index.Write(Tools.StringToByte("../../../"));
            foreach (int[][] table in new[] { directories, files }) {
                index.Write(table.Length);
                foreach (int value in table.SelectMany(x => x))
                    index.Write(value);
            }
            index.Write(names.Length);
            foreach (string name in names)
                index.Write(Tools.StringToByte(name));

            using (var toc = new BinaryWriter(File.Create(path))) {
                // A sixteen-byte magic and four version bytes, then nine ints: header size 144,
                // chunk and block counts, entry size 12, method count, name length 32, 65536,
                // index length and 1, padded to 144 bytes.
                toc.Write(Encoding.ASCII.GetBytes("-==--==--==--==-"));
                toc.Write(new byte[] { 3, 0, 0, 0 });
                foreach (int value in new[] { 144, chunks.Length, blockCount, 12, methods.Length, 32, 65536, (int)index.BaseStream.Length, 1 })
                    toc.Write(value);
                toc.Write(new byte[144 - 56]);
                // Then 12 zero bytes per chunk, the allocations, blocks, method names, the index
                // and 33 zero bytes per chunk.
                toc.Write(new byte[12 * chunks.Length]);
                toc.Write(((MemoryStream)allocations.BaseStream).ToArray());
                toc.Write(((MemoryStream)blocks.BaseStream).ToArray());
                foreach (string method in methods)
                    toc.Write(Encoding.ASCII.GetBytes(method.PadRight(32, '\0')));
                toc.Write(((MemoryStream)index.BaseStream).ToArray());
                toc.Write(new byte[33 * chunks.Length]);
            }
            File.WriteAllBytes(Path.ChangeExtension(path, ".ucas"), ucas.ToArray());
        }

        [Fact]
        public void PackageFolder_PakReadsBackTheFolder() {
            string folder = Path.Combine(root, "Mod");
            Put("Mod/a.txt", "first file");
            Put("Mod/sub/b.bin", "second file, in a sub-folder");
            Put("Mod/old.pak", "not packed");

            // An empty mount point and name give Mod.pak inside the folder, mounted at Mod\, with
            // two files: the existing old.pak is left out.
            Packager.PackageFolder(folder, "", "");

            string output = Path.Combine(root, "out");
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(folder, "Mod.pak")))) {
                Pak pak = new Pak(reader);
                Assert.Equal("Mod\\", pak.MountPoint);
                Assert.Equal(2, pak.FileCount);
                // Only checked entries are extracted.
                foreach (UAsset asset in pak.Contents)
                    asset.isChecked = true;
                pak.ExtractSelected(reader, output);
            }
            Assert.Equal("first file", File.ReadAllText(Path.Combine(output, "Mod", "a.txt")));
            Assert.Equal("second file, in a sub-folder", File.ReadAllText(Path.Combine(output, "Mod", "sub", "b.bin")));
        }

        [Fact]
        public void PackageFolder_UsesTheGivenMountPointAndName() {
            string folder = Path.Combine(root, "Mod");
            Put("Mod/a.txt", "x");

            // The ../../../ prefix is dropped and slashes become backslashes in the mount point
            // that is read back.
            Packager.PackageFolder(folder, "../../../Game/Content/", "Custom_P.pak");

            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(folder, "Custom_P.pak"))))
                Assert.Equal("Game\\Content\\", new Pak(reader).MountPoint);
        }

        [Fact]
        public void CompressedUnpack_Pak_WritesEveryEntry() {
            string folder = Path.Combine(root, "Mod");
            Put("Mod/sub/b.bin", "packed bytes");
            Packager.PackageFolder(folder, "", "");

            // CompressedUnpack needs no selection and writes every entry, with the mount folder
            // Mod in its path.
            Packager.CompressedUnpack(new[] { Path.Combine(folder, "Mod.pak") }, Path.Combine(root, "out"));

            Assert.Equal("packed bytes", File.ReadAllText(Path.Combine(root, "out", "Mod", "sub", "b.bin")));
        }

        [Fact]
        public void CompressedUnpack_Utoc_DecodesStoredZlibAndLz4Files() {
            byte[] stored = Encoding.ASCII.GetBytes("stored bytes");
            byte[] zlib1 = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("zlib block one ", 20)));
            byte[] zlib2 = Encoding.ASCII.GetBytes("zlib block two");
            byte[] lz4 = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("lz4 data ", 30)));
            string utoc = Path.Combine(root, "global.utoc");
            // The root (name -1) has child A; A holds file 0 and has sibling B, whose child C
            // holds file 2. s.bin is chunk 0 and links to z.bin (chunk 1, two zlib blocks); l.bin
            // is chunk 2, so the output holds A/s.bin, A/z.bin and B/C/l.bin.
            WriteUtoc(utoc, new[] { "Zlib", "LZ4" },
                new[] {
                    new[] { ((byte)0, stored, stored.Length) },
                    new[] { ((byte)1, ZlibStream.CompressBuffer(zlib1), zlib1.Length), ((byte)1, ZlibStream.CompressBuffer(zlib2), zlib2.Length) },
                    new[] { ((byte)2, Lz4(lz4), lz4.Length) },
                },
                // root -> A (files s.bin, z.bin), sibling B -> C (file l.bin)
                new[] { new[] { -1, -1, -1, 1 }, new[] { 0, 0, 2, -1 }, new[] { 1, -1, -1, 3 }, new[] { 2, 2, -1, -1 } },
                new[] { new[] { 3, 1, 0 }, new[] { 4, -1, 1 }, new[] { 5, -1, 2 } },
                new[] { "A", "B", "C", "s.bin", "z.bin", "l.bin" });

            string output = Path.Combine(root, "out");
            Packager.CompressedUnpack(new[] { utoc }, output);

            Assert.Equal(stored, File.ReadAllBytes(Path.Combine(output, "A", "s.bin")));
            // z.bin's two zlib blocks are decompressed and joined in order.
            Assert.Equal(zlib1.Concat(zlib2), File.ReadAllBytes(Path.Combine(output, "A", "z.bin")));
            Assert.Equal(lz4, File.ReadAllBytes(Path.Combine(output, "B", "C", "l.bin")));
        }

        [Fact]
        public void IoStore_ListsEntriesAndExtractsOnlyThePickedOne() {
            byte[] first = Encoding.ASCII.GetBytes("first entry");
            byte[] second = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("second entry ", 10)));
            WriteUtoc(Path.Combine(root, "pakchunk0.utoc"), new[] { "Zlib" },
                new[] { new[] { ((byte)0, first, first.Length) }, new[] { ((byte)1, ZlibStream.CompressBuffer(second), second.Length) } },
                new[] { new[] { -1, -1, -1, 1 }, new[] { 0, 0, -1, -1 } },
                new[] { new[] { 1, 1, 0 }, new[] { 2, -1, 1 } },
                new[] { "Game", "a.uasset", "b.uexp" });

            string ucas = Path.Combine(root, "pakchunk0.ucas");
            // Given the .ucas path, IoStore lists its entries from the .utoc of the same name.
            PakParent store = new IoStore(ucas);
            // Entry names join directory and file names with slashes.
            Assert.Equal(new[] { "Game/a.uasset", "Game/b.uexp" }, store.Contents.Select(x => x.FileName));
            store.Contents[1].isChecked = true;
            string output = Path.Combine(root, "out");
            using (var reader = new BinaryReader(File.Open(ucas, FileMode.Open)))
                store.ExtractSelected(reader, output);

            Assert.Equal(second, File.ReadAllBytes(Path.Combine(output, "Game", "b.uexp")));
            Assert.False(File.Exists(Path.Combine(output, "Game", "a.uasset")));
        }

        [Fact]
        public void CompressedUnpack_Utoc_UnknownMethodSkipsOnlyThatFile() {
            byte[] data = Encoding.ASCII.GetBytes("plain");
            string utoc = Path.Combine(root, "global.utoc");
            // bad.bin's chunk is a stored block followed by one of method 1, Oodle; good.bin's is
            // one stored block. The root holds both files, so they land directly in the output
            // folder.
            WriteUtoc(utoc, new[] { "Oodle" },
                new[] { new[] { ((byte)0, data, data.Length), ((byte)1, data, data.Length) }, new[] { ((byte)0, data, data.Length) } },
                new[] { new[] { -1, 0, -1, -1 } },
                new[] { new[] { 0, 1, 0 }, new[] { 1, -1, 1 } },
                new[] { "bad.bin", "good.bin" });

            // A trace listener collects messages during the unpack and is removed in finally, so
            // it doesn't outlive the test.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try {
                Packager.CompressedUnpack(new[] { utoc }, Path.Combine(root, "out"));
            } finally {
                Trace.Listeners.Remove(listener);
            }

            // Nothing of bad.bin is written, not even its stored first block, while good.bin is;
            // the trace must name both the file and the method.
            Assert.False(File.Exists(Path.Combine(root, "out", "bad.bin")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "out", "good.bin")));
            Assert.Contains("bad.bin", log.ToString());
            Assert.Contains("Oodle", log.ToString());
        }
    }
}
