/*
 * Checks older asset layouts and the IoStore global table reader. OldAsset writes a pre-4.17 asset
 * byte by byte, patching header offsets once their targets are known, and Read hands the bytes to
 * ReadFile. A 4.14 set must rebuild to its exact bytes, and UtocGlobal must write a CSV of its
 * entries. Each test sets the static ReadFile.Version itself, since it picks the layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AssetParser;
using AssetParser.Packaging;
using Xunit;

namespace AssetParser.Tests {
    public class OldLayoutTests {
        /// <summary>
        /// The writers below rely on this order: None 0, IntProperty 1, Alpha 2, Beta 3.
        /// </summary>
        private static readonly string[] Names = { "None", "IntProperty", "Alpha", "Beta" };

        /// <summary>
        /// Writes an int at an earlier offset, then returns to where writing had reached.
        /// </summary>
        private static void Patch(BinaryWriter w, int at, int value) {
            long back = w.BaseStream.Position;
            w.BaseStream.Position = at;
            w.Write(value);
            w.BaseStream.Position = back;
        }

        // A pre-4.17 asset: names, two exports (72-byte records) each holding one IntProperty,
        // the "circles" table marking exports, then the marked exports' data from size9 + size10.
        private static byte[] OldAsset(int[] values, (int export, int mark)[] circles) {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(new byte[65]); // two int64, 2 blank, 2 bytes, size1..size10, int32, 1 blank
            // Each name is a length byte and its ASCII; a zero byte ends the list.
            foreach (string name in Names) {
                w.Write((byte)name.Length);
                w.Write(Encoding.ASCII.GetBytes(name));
            }
            w.Write((byte)0);

            Patch(w, 32, (int)w.BaseStream.Position); // size4
            w.Write(0f);
            w.Write(0);
            w.Write(new byte[Names.Length * 8]);
            Patch(w, 40, (int)w.BaseStream.Position); // size6
            // size6 and size7 are equal, so the table between them is empty.
            Patch(w, 44, (int)w.BaseStream.Position); // size7: no 8-byte entries
            // Each export record is 8 + 8 + 4 + 44 + 2 + 6 = 72 bytes.
            foreach (var _ in values) {
                w.Write(0L);
                // 36 = 8 for the name, four tag ints (16), the 4-byte value and 8 for None.
                w.Write(36L); // length of the data: one property and "None"
                w.Write(2);   // name
                w.Write(new byte[44]);
                w.Write((short)1);
                w.Write(new byte[6]);
            }
            Patch(w, 48, (int)w.BaseStream.Position); // size8
            // A zero int, then the circles count and its (export, mark) pairs.
            w.Write(0);
            w.Write(circles.Length);
            foreach (var (export, mark) in circles) {
                w.Write(export);
                w.Write(mark);
            }
            Patch(w, 52, (int)w.BaseStream.Position); // size9
            w.Write(0);
            // Data starts at size9 + 4, just past the zero written after size9.
            Patch(w, 56, 4); // size10
            // Only exports marked 1 get data, written in table order with their own values.
            foreach (var (export, mark) in circles.Where(c => c.mark == 1)) {
                w.Write(3L); // Alpha, number 0
                w.Write(1);  // IntProperty
                w.Write(0);
                w.Write(4);  // size
                w.Write(0);  // array index
                w.Write(values[export]);
                w.Write(0L); // None
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static ReadFile Read(byte[] bytes) {
            return new ReadFile(bytes, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".uasset"));
        }

        private static int Value(ReadFile asset, int export) {
            return ((SaveObject)asset.ContentArray[export].TheSubs[0].TheStats[0]).GetValue<int>(0);
        }

        [Fact]
        public void OldLayoutReadsNamesAndMarkedExports() {
            ReadFile.Version = 412;
            var asset = Read(OldAsset(new[] { 7, -9 }, new[] { (0, 1), (1, 1) }));

            Assert.Equal(Names, asset.HeadArray.Select(x => x.Word));
            Assert.Equal(2, asset.ContentArray.Count);
            Assert.Equal(7, Value(asset, 0));
            Assert.Equal(-9, Value(asset, 1));
        }

        [Fact]
        public void OldLayoutSkipsUnmarkedExport() {
            ReadFile.Version = 412;
            // Export 0 is marked 0, so it gets no sub; the first data bytes belong to export 1.
            var asset = Read(OldAsset(new[] { 7, 11 }, new[] { (0, 0), (1, 1) }));

            Assert.Empty(asset.ContentArray[0].TheSubs);
            Assert.Equal(11, Value(asset, 1));
        }

        [Fact]
        public void OldLayoutSetSavesItsElements() {
            ReadFile.Version = 414;
            // An empty asset holding only the names the bytes use: None 0, MySet 1, SetProperty 2.
            var asset = new ReadFile();
            foreach (string name in new[] { "None", "MySet", "SetProperty" })
                asset.HeadArray.Add(new StringBinding(name));
            var w = new BinaryWriter(new MemoryStream());
            foreach (int value in new[] { 1, 0, 2, 0, 20, 0 }) // MySet, SetProperty, size, flag
                w.Write(value);
            w.Write(new byte[5]);
            foreach (int value in new[] { 3, 11, 22, 33 })
                w.Write(value);
            w.Write(0L); // None
            byte[] bytes = ((MemoryStream)w.BaseStream).ToArray();

            // Parsed as a root struct and rebuilt by Construct, the set must give back every input
            // byte, its elements included.
            var root = new StructProperty(0, new BinaryReader(new MemoryStream(bytes)), asset, bytes.Length, 0, 0);
            var builder = new System.Collections.Generic.List<byte>();
            StructProperty.Construct(root, asset, builder);

            Assert.Equal(bytes, builder.ToArray());
        }

        [Fact]
        public void UtocGlobalWritesCsvOfEntries() {
            // UtocGlobal writes tex.csv into the current directory, so the test moves into its own
            // folder and returns in finally.
            string before = Directory.GetCurrentDirectory();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var w = new BinaryWriter(new MemoryStream());
            // Entry count, then per entry a short name id, six zero bytes and three ulongs.
            w.Write(2);
            foreach (var (nameId, a, b, c) in new[] { ((short)1, 0x0AUL, 0xFF00UL, 3UL), ((short)0, 1UL, 2UL, 0x0102030405060708UL) }) {
                w.Write(nameId);
                w.Write(new byte[6]);
                w.Write(a);
                w.Write(b);
                w.Write(c);
            }
            w.Write(new byte[] { 9, 9, 9, 9, 9, 9, 9, 9, 0, 0, 0 });
            // After eleven bytes come the names, each a length byte and ASCII, so id 0 is Alpha
            // and 1 is Beta.
            w.Write((byte)5); w.Write(Encoding.ASCII.GetBytes("Alpha"));
            w.Write((byte)4); w.Write(Encoding.ASCII.GetBytes("Beta"));
            w.BaseStream.Position = 0;
            try {
                Directory.SetCurrentDirectory(dir);
                new UtocGlobal(new BinaryReader(w.BaseStream));
                string csv = Directory.GetFiles(dir).Single();
                Assert.Equal("tex.csv", Path.GetFileName(csv));
                // Each line gives the entry's name, its ulongs as little-endian hex bytes, then in
                // decimal: 0xFF00 is 00 FF 00 ... and 65280.
                Assert.Equal(new[] {
                    "Beta, 0A 00 00 00 00 00 00 00, 00 FF 00 00 00 00 00 00, 03 00 00 00 00 00 00 00, 10, 65280, 3",
                    "Alpha, 01 00 00 00 00 00 00 00, 02 00 00 00 00 00 00 00, 08 07 06 05 04 03 02 01, 1, 2, 72623859790382856",
                }, File.ReadAllLines(csv));
            } finally {
                Directory.SetCurrentDirectory(before);
                Directory.Delete(dir, true);
            }
        }
    }
}
