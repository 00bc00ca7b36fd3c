/*
 * Builds pak archives in memory, byte by byte, and checks two things: that Pak lists their
 * entries, and that ExtractSelected writes the checked entries under a per-test temporary folder.
 * Str, Record and Footer write the pieces the archives share. OldPak lays out archives before
 * version 10: the entries come first, then an index that repeats each record with its real offset,
 * then the footer. ReadsVersion11Index writes the newer index by hand. Each test builds the
 * archive, parses it from a BinaryReader and hands that same reader to ExtractSelected to read the
 * entry data back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AssetParser;
using Ionic.Zlib;
using Xunit;

namespace AssetParser.Tests {
    public class PakTests : IDisposable {
        /// <summary>
        /// A fresh folder name per instance. xUnit creates one instance per test, so the
        /// constructor makes the folder and Dispose deletes it recursively, along with everything
        /// extracted into it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private static readonly byte[] Stored = Encoding.ASCII.GetBytes("stored entry bytes");
        /// <summary>
        /// 3000 bytes cycling through 0 to 6. The extraction test splits them into a 1000-byte
        /// block and a 2000-byte block.
        /// </summary>
        private static readonly byte[] Packed = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7)).ToArray();

        public PakTests() {
            Directory.CreateDirectory(root);
        }

        public void Dispose() {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs a write callback into a memory stream and returns what it wrote, so an index can be
        /// built before its size and offset are placed in the footer.
        /// </summary>
        private static byte[] Bytes(Action<BinaryWriter> write) {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        private static void Str(BinaryWriter w, string s) {
            // The length counts the trailing zero byte, so "Maps/" is written as the int 6
            // followed by six bytes.
            w.Write(s.Length + 1);
            w.Write(Encoding.ASCII.GetBytes(s + "\0"));
        }

        // An entry record; blocks == null is a stored entry, else its zlib blocks lie one after another from firstBlock
        private static void Record(BinaryWriter w, long offset, byte[] data, byte[][] blocks, long firstBlock) {
            w.Write(offset);
            // Both branches of the conditional meet as long, so the compressed size is always
            // eight bytes. It is the data length for a stored entry and the sum of the block
            // lengths otherwise.
            w.Write(blocks == null ? data.Length : blocks.Sum(b => (long)b.Length));
            w.Write((long)data.Length);
            w.Write(blocks == null ? 0 : 1);
            w.Write(new byte[20]);
            if (blocks != null) {
                w.Write(blocks.Length);
                foreach (var block in blocks) {
                    // Each block is written as a start and an end, and the += makes each end the
                    // next block's start. Blocks of 40 and 30 bytes starting at 89 are written as
                    // 89..129 and 129..159.
                    w.Write(firstBlock);
                    w.Write(firstBlock += block.Length);
                }
            }
            w.Write((byte)0);
            w.Write(65536);
        }

        // Magic, version, index place and hash, then `names` bytes of compression names ("Zlib" first)
        private static void Footer(BinaryWriter w, short version, long indexOffset, long indexSize, int names) {
            w.Write(0x5A6F12E1);
            w.Write(version);
            w.Write((short)0);
            w.Write(indexOffset);
            w.Write(indexSize);
            w.Write(new byte[20]);
            if (names > 0)
                w.Write(Encoding.ASCII.GetBytes("Zlib").Concat(new byte[names - 4]).ToArray());
        }

        // A pak before version 10: each entry is its record (offset 0) and its data, then the index, then the footer
        private static byte[] OldPak(short version, int names, (string Name, byte[] Data, byte[][] Blocks)[] files, Func<byte[], byte[]> encrypt = null) {
            var pak = new MemoryStream();
            var w = new BinaryWriter(pak);
            var offsets = new long[files.Length];
            var firstBlocks = new long[files.Length];
            for (int i = 0; i < files.Length; i++) {
                var (_, data, blocks) = files[i];
                offsets[i] = pak.Position;
                // head is this record's own size. A stored entry takes 53 bytes: three longs, an
                // int, 20 hash bytes, a byte and an int. Each block adds a count of 4 plus a
                // 16-byte start/end pair, so two blocks give 89.
                long head = 53 + (blocks == null ? 0 : 4 + 16 * blocks.Length);
                // For example, a stored 18-byte entry at 0 puts the next entry at 71. If that
                // entry has two blocks, its data starts at 71 + 89 = 160 as an absolute offset
                // before version 5, or at 89 from version 5 on.
                firstBlocks[i] = version >= 5 ? head : offsets[i] + head;
                // The record in front of the data carries offset 0; only the index copy written
                // below carries the entry's real position.
                Record(w, 0, data, blocks, firstBlocks[i]);
                foreach (var part in blocks ?? new[] { data })
                    w.Write(part);
            }
            byte[] index = Bytes(x => {
                Str(x, "../../../Game/");
                x.Write(files.Length);
                for (int i = 0; i < files.Length; i++) {
                    Str(x, files[i].Name);
                    Record(x, offsets[i], files[i].Data, files[i].Blocks, firstBlocks[i]);
                }
            });
            // After this the footer records the encrypted, padded length rather than the plain
            // index length.
            index = encrypt == null ? index : encrypt(index);
            long indexOffset = pak.Position;
            w.Write(index);
            // The flag byte sits between the index and the footer, so indexOffset still points at
            // the start of the encrypted index.
            if (encrypt != null)
                w.Write((byte)1); // the encrypted-index flag before the footer
            Footer(w, version, indexOffset, index.Length, names);
            return pak.ToArray();
        }

        private string[] Written(string folder) {
            // Paths are made relative, given forward slashes and sorted, so assertions compare the
            // whole extraction result whatever the platform separator or listing order.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).OrderBy(f => f).ToArray();
        }

        // Block offsets are absolute before version 5, relative to the entry from then on; version 8 has 4 names after the footer
        [Theory]
        [InlineData(3, 0)]
        [InlineData(8, 128)]
        public void ExtractsOnlyTheCheckedEntries(short version, int names) {
            // Each half is compressed on its own, so extraction must inflate both blocks and join
            // them to get Packed back.
            byte[][] blocks = { ZlibStream.CompressBuffer(Packed.Take(1000).ToArray()), ZlibStream.CompressBuffer(Packed.Skip(1000).ToArray()) };
            byte[] bytes = OldPak(version, names, new[] { ("Content/a.uasset", Stored, (byte[][])null), ("Maps/b.umap", Packed, blocks) });
            var reader = new BinaryReader(new MemoryStream(bytes));

            var pak = new Pak(reader);
            Assert.Equal(new[] { "Content/a.uasset", "Maps/b.umap" }, pak.Contents.Select(c => c.FileName));
            // Only the second entry is checked, and the assertion below shows that the stored
            // first entry is not written at all.
            pak.Contents[1].isChecked = true;
            pak.ExtractSelected(reader, root);

            // The mount point ../../../Game/ ends up as a Game folder directly under root.
            Assert.Equal(new[] { "Game/Maps/b.umap" }, Written(root));
            Assert.Equal(Packed, File.ReadAllBytes(Path.Combine(root, "Game", "Maps", "b.umap")));
        }

        // The index from version 10 as Pak reads it; entries are stored, compression names after the footer
        [Fact]
        public void ReadsVersion11Index() {
            var pak = new MemoryStream();
            var w = new BinaryWriter(pak);
            var files = new[] { (Id: 7, Data: Stored), (Id: 3, Data: Packed) };
            var offsets = new long[2];
            for (int i = 0; i < 2; i++) {
                offsets[i] = pak.Position;
                // Stored records are written with offset 0 ahead of each entry's data, while
                // offsets keeps their real positions for the encoded entries below.
                Record(w, 0, files[i].Data, null, 0);
                w.Write(files[i].Data);
            }
            byte[] index = Bytes(x => {
                Str(x, "../../../Game/");
                x.Write(2);
                x.Write(0L);                                          // path hash seed
                x.Write(1); x.Write(0L); x.Write(0L); x.Write(new byte[20]); // path hash index
                x.Write(1); x.Write(0L); x.Write(0L); x.Write(new byte[20]); // full directory index
                x.Write(0);                                           // encoded entries size
                // The two encoded entries differ in the top bit of their flag word. The second
                // writes its offset as four bytes instead of eight, and each is followed by its
                // data length as an int.
                x.Write(new byte[] { 0, 0, 0, 0x60 }); x.Write(offsets[0]); x.Write(Stored.Length);
                x.Write(new byte[] { 0, 0, 0, 0xE0 }); x.Write((uint)offsets[1]); x.Write(Packed.Length);
                x.Write(new byte[4]);
                x.Write(0);
                // Writes a zero long and an id per file. The directory records below refer to
                // files by these same ids: 7 for Maps/a.umap and 3 for Data/Sub/b.uasset.
                foreach (var file in files) { x.Write(0L); x.Write(file.Id); }
                x.Write(1); Str(x, "Maps/"); x.Write(1); Str(x, "a.umap"); x.Write(7);
                x.Write(1); Str(x, "Data/Sub/"); x.Write(1); Str(x, "b.uasset"); x.Write(3);
            });
            long indexOffset = pak.Position;
            w.Write(index);
            Footer(w, 11, indexOffset, index.Length, 160);
            var reader = new BinaryReader(new MemoryStream(pak.ToArray()));

            var parsed = new Pak(reader);
            // Names assembled from directory and file records come back with backslashes, unlike
            // the names read from the old index above.
            Assert.Equal(new[] { "Maps\\a.umap", "Data\\Sub\\b.uasset" }, parsed.Contents.Select(c => c.FileName));
            foreach (var entry in parsed.Contents)
                entry.isChecked = true;
            parsed.ExtractSelected(reader, root);

            Assert.Equal(Stored, File.ReadAllBytes(Path.Combine(root, "Game", "Maps", "a.umap")));
            Assert.Equal(Packed, File.ReadAllBytes(Path.Combine(root, "Game", "Data", "Sub", "b.uasset")));
        }

        [Fact]
        public void DecryptsAnEncryptedIndexWithTheAesKey() {
            // 32 key bytes, so Aes.Create runs AES-256.
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)(i * 7 + 1)).ToArray();
            Func<byte[], byte[]> encrypt = index => {
                using (var aes = Aes.Create()) {
                    aes.Key = key;
                    // Zero bytes pad the index to a multiple of 16 because ECB runs with no
                    // padding mode. A 100-byte index gets 12 zeros; a 96-byte one gets none.
                    return aes.EncryptEcb(index.Concat(new byte[(16 - index.Length % 16) % 16]).ToArray(), PaddingMode.None);
                }
            };
            byte[] bytes = OldPak(4, 0, new[] { ("Content/a.uasset", Stored, (byte[][])null) }, encrypt);
            string current = Directory.GetCurrentDirectory();
            // Pak gets the key only through the shared settings, as hex, so it is set before
            // parsing and cleared in finally. The working directory is likewise switched to root
            // and restored.
            AssetParser.Properties.Settings.Default.AESString = Convert.ToHexString(key);
            Directory.SetCurrentDirectory(root);
            try {
                var pak = new Pak(new BinaryReader(new MemoryStream(bytes)));

                // A readable mount point and entry name show the index was decrypted. The written
                // ../../../Game/ comes back as Game\.
                Assert.Equal("Game\\", pak.MountPoint);
                Assert.Equal("Content/a.uasset", pak.Contents.Single().FileName);
            } finally {
                Directory.SetCurrentDirectory(current);
                AssetParser.Properties.Settings.Default.AESString = "";
            }
        }
    }
}
