/*
 * Checks that edits to a 4.18 asset survive a save. Each test builds the asset with Source, opens
 * it with ReadFile and changes rows, names or subs through the editor's own library calls.
 * SaveAndReread then writes over the same path and opens a fresh ReadFile, so the assertions see
 * only what was written. Root, Row and Dump reach into the single export's root sub, and RowAdd
 * repeats the row-creation steps that two tests share.
 */
using AssetParser;
using System;
using System.IO;
using System.Linq;
using Xunit;
using static AssetParser.Tests.AssetWriter;

namespace AssetParser.Tests
{
    // The editor's row jobs (CoreClass: RowAdd, CopyPaste, SubExport/SubImport, MoveRowUp/Down),
    // made through the library calls CoreClass makes, in its order
    public class EditingTests
    {
        public EditingTests()
        {
            // ReadFile.Version is static, and OldLayoutTests sets it to 412 or 414, so xUnit runs
            // this before every test here to put back 418, the layout AssetWriter writes.
            ReadFile.Version = 418;
        }

        // One export with an int, a Vector struct, an int array, an array of MyRow structs, an int set, an int and (withMap) an int to string map
        private static string Source(bool withMap = true)
        {
            var w = new AssetWriter { Uexp = true };
            // Import returns minus the import count, so the Actor class is link -1 and the Rock
            // import below is -2, the value a pasted ObjectProperty cell reading Rock is expected
            // to hold.
            int actorClass = w.Import("/Script/Engine", "Class", 0, "Actor");
            w.Import("/Script/Engine", "StaticMesh", 0, "Rock");
            // Three little-endian floats that read back as 1.5,-2,0.25 from the Where sub.
            var vector = Join(BitConverter.GetBytes(1.5f), BitConverter.GetBytes(-2f), BitConverter.GetBytes(0.25f));
            var mapTypes = Join(Int(w.Name("IntProperty")), Int(0), Int(w.Name("StrProperty")), Int(0));
            var rows = Join(w.Prop("Value", "IntProperty", new byte[0], Int(8)), w.None(), w.Prop("Value", "IntProperty", new byte[0], Int(9)), w.None());
            // An array of structs: element count 2, then one inner StructProperty tag naming
            // MyRow, followed by both elements, each a Value int ended by None.
            var structs = Join(Int(2), w.Prop("MyRows", "StructProperty", Join(Int(w.Name("MyRow")), new byte[20]), rows));
            // Prop takes each tag's size from its value's length. The set's value is a zero, a
            // count of 3 and 11, 22, 33; the map's is a zero, a count of 1, the key 7 and the
            // string seven.
            var props = new[] {
                w.Prop("Count", "IntProperty", new byte[0], Int(42)),
                w.Prop("Where", "StructProperty", Join(Int(w.Name("Vector")), new byte[20]), vector),
                w.Prop("List", "ArrayProperty", Join(Int(w.Name("IntProperty")), Int(0)), Join(Int(2), Int(5), Int(6))),
                w.Prop("MyRows", "ArrayProperty", Join(Int(w.Name("StructProperty")), Int(0)), structs),
                w.Prop("MySet", "SetProperty", Join(Int(w.Name("IntProperty")), Int(0)), Join(Int(0), Int(3), Int(11), Int(22), Int(33))),
                w.Prop("After", "IntProperty", new byte[0], Int(9)),
                w.Prop("Prices", "MapProperty", mapTypes, Join(Int(0), Int(1), Int(7), Tools.StringToByte("seven"))) };
            // Without the map only the first six properties go in, ending with After; the root-sub
            // import case builds its source this way.
            var data = w.Properties(props.Take(withMap ? 7 : 6).ToArray());
            w.Exports.Add(new Export { Class = actorClass, Name = "Rock_1", Data = data });
            return w.Save();
        }

        private static CoreItem Root(ReadFile asset)
        {
            // The first export's first sub holds the export's rows in TheStats and their nested
            // subs, such as Where's struct, in TheSubs.
            return asset.ContentArray[0].TheSubs[0];
        }

        private static SaveObject Row(CoreItem item, string name)
        {
            return item.TheStats.Cast<SaveObject>().Single(x => x.PropertyName == name);
        }


        // A sub's rows (name=values) and, in brackets, its subs
        private static string Dump(CoreItem item)
        {
            // Rows are joined by semicolons, and subs by bars inside brackets, recursively, so two
            // dumps match only if every name and value in the whole tree does.
            return string.Join(";", item.TheStats.Cast<SaveObject>().Select(x => x.PropertyName + "=" + Values(x)))
                + "[" + string.Join("|", item.TheSubs.Select(Dump)) + "]";
        }

        private static ReadFile SaveAndReread(ReadFile asset, string path)
        {
            // A new ReadFile is opened after saving, so state kept in the edited objects can't
            // make an assertion pass.
            asset.SaveFile(path);
            return new ReadFile(path);
        }

        // CoreClass.RowAdd for a CoreItem section
        private static SaveObject RowAdd(ReadFile asset, CoreItem item, string name, string type, int addIndex)
        {
            var save = (SaveObject)Tools.ClassCreate(type, new object[] { asset, true });
            save.Index = item.TheStats.Count;
            // Name and type are looked up with the flag true; Lives is not among Source's names,
            // yet it reads back after the save.
            save.NameInt = asset.GetHeaderIndex(name, true);
            save.TypeInt = asset.GetHeaderIndex(type, true);
            save.UpdateRef(asset);
            // A negative or past-the-end place appends: with seven rows, 1 inserts after Count,
            // while -1 or 7 adds at the end.
            if (addIndex < 0 || addIndex >= item.TheStats.Count)
                addIndex = item.TheStats.Count;
            item.TheStats.Insert(addIndex, save);
            return save;
        }

        [Fact]
        public void AddedRowSavesAndReadsBack()
        {
            var path = Source();
            var asset = new ReadFile(path);

            // Inserted at place 1, the row lands between Count and Where, and its one cell takes
            // the text 3.
            RowAdd(asset, Root(asset), "Lives", "IntProperty", 1).ValueArray[0].ImportString("3");

            var root = Root(SaveAndReread(asset, path));
            Assert.Equal(new[] { "Count", "Lives", "Where", "List", "MyRows", "MySet", "After", "Prices" }, root.TheStats.Cast<SaveObject>().Select(x => x.PropertyName));
            Assert.Equal("3", Values(Row(root, "Lives")));
            Assert.False(Type.GetType("AssetParser.ArrayProperty,AssetParser").IsSubclassOf(typeof(SaveObject)));
        }

        [Fact]
        public void PastedRowsKeepTheirCells()
        {
            var path = Source();
            var asset = new ReadFile(path);
            // Each line is a blank field, name, type, the cells, then NameIndex, Flag and Tag.
            // Label has eight fields, so the loop reads cells 3 and 4 (BrandNew, 4); Mesh has
            // seven, so only Rock.
            var lines = new[] { "\tLabel\tNameProperty\tBrandNew\t4\t2\t0\t0", "\tMesh\tObjectProperty\tRock\t0\t0\t0" };

            // CoreClass.CopyPaste below the first row
            for (int ind = 0; ind < lines.Length; ind++)
            {
                var line = lines[ind].Split('\t');
                // Place 1 + ind keeps the pasted order below the first row: Label at 1, Mesh at 2.
                var full = RowAdd(asset, Root(asset), line[1], line[2], 1 + ind);
                for (int i = 3; i < line.Length - 3; i++)
                    full.ValueArray[i - 3].ImportString(line[i]);
                full.NameIndex = int.Parse(line[line.Length - 3]);
                full.Flag = int.Parse(line[line.Length - 2]);
                full.Tag = int.Parse(line[line.Length - 1]);
                full.UpdateRef(asset);
            }

            var root = Root(SaveAndReread(asset, path));
            Assert.Equal("BrandNew,4", Values(Row(root, "Label")));
            Assert.Equal(2, Row(root, "Label").NameIndex);
            // The Rock cell is kept as the import link -2, not as text.
            Assert.Equal(-2, Row(root, "Mesh").ValueArray[0].Value);
        }

        [Fact]
        public void PastedHeaderListOverwritesThenAppends()
        {
            var path = Source();
            var asset = new ReadFile(path);
            // Build adds export names after every property name, so Rock_1 is the last name:
            // Rock_2 overwrites it and Spare is appended.
            int start = asset.GetHeaderIndex("Rock_1");
            var pasted = new[] { "Rock_2", "Spare" };

            // CoreClass.CopyPaste on the Header List
            for (int ind = 0; ind < pasted.Length; ind++)
            {
                if (start + ind >= asset.HeadArray.Count)
                    asset.HeadArray.Add(new StringBinding(pasted[ind]));
                else
                    asset.HeadArray[start + ind] = new StringBinding(pasted[ind]);
            }

            var reread = SaveAndReread(asset, path);
            // The export's name refers to the overwritten slot, so it now reads Rock_2.
            Assert.Equal("Rock_2", reread.ContentArray[0].ToString());
            Assert.Equal("Spare", reread.HeadArray.Last().Word);
            Assert.Equal(asset.HeadArray.Count, reread.HeadArray.Count);
        }

        /// <summary>
        /// Each case serialises one of the root's subs, or with null the root itself, and imports
        /// it into a second asset.
        /// </summary>
        [Theory]
        [InlineData("Where")]
        [InlineData("List")]
        [InlineData("MyRows")]
        [InlineData("MySet")]
        [InlineData("Prices")]
        [InlineData(null)] // the export's root sub
        public void ExportedSubImportsIntoAnotherAsset(string name)
        {
            var sourcePath = Source(name != null);
            var source = new ReadFile(sourcePath);
            var sub = name == null ? Root(source) : Root(source).TheSubs.Single(x => x.NameString == name);
            var file = Path.Combine(Path.GetDirectoryName(sourcePath), "SubExport.txt");
            Tools.SerialiseObject(sub, file);

            // Another asset, whose names lie elsewhere
            var w = new AssetWriter { Uexp = true };
            w.Name("Padding");
            int cls = w.Import("/Script/CoreUObject", "Class", 0, "Object");
            w.Exports.Add(new Export { Class = cls, Name = "Other_0", Data = w.Properties(w.Prop("Speed", "FloatProperty", new byte[0], BitConverter.GetBytes(2.5f))) });
            var path = w.Save();
            var asset = new ReadFile(path);
            var array = Root(asset);

            // CoreClass.SubImport
            var anItem = Tools.DeserialiseObject(file);
            anItem.Index = array.TheStats.Count;
            // isImporting stays set from UpdateRefs through the row's creation and is cleared only
            // after.
            asset.isImporting = true;
            anItem.UpdateRefs(asset);
            array.TheSubs.Add(anItem);
            var saveObject = new SaveObject(array, asset, anItem.Index, asset.GetHeaderIndex(anItem.NameString, false), 0,
                asset.GetHeaderIndex(anItem.GetType().Name, false), 0, 0L, array.TheStats.Count);
            // Only a sub whose name differs from its sub type gets a value naming its inner type;
            // an ArrayProperty whose sub type names no AssetParser class gets StructProperty
            // there, other subs their own SubType.
            if (anItem.NameString != anItem.SubTypeString)
                saveObject.ValueArray.Add(new HeaderDataObject(asset, anItem is ArrayProperty && typeof(CoreItem).Assembly.GetType("AssetParser." + anItem.SubTypeString) == null
                    ? asset.GetHeaderIndex("StructProperty") : anItem.SubType));
            asset.isImporting = false;

            // After the reread, the imported sub is found by name and must match the original in
            // class and in its whole dump.
            var imported = Root(SaveAndReread(asset, path)).TheSubs.Single(x => x.NameString == sub.NameString);
            Assert.Equal(sub.GetType(), imported.GetType());
            Assert.Equal(Dump(sub), Dump(imported));

            File.WriteAllText(file, "not a sub");
            Assert.Null(Tools.DeserialiseObject(file));
        }

        [Fact]
        public void MovedRowIsWrittenInItsNewPlace()
        {
            var path = Source();
            var asset = new ReadFile(path);

            // CoreClass.DecreaseIndex on the second row
            Root(asset).TheStats.Move(1, 0);

            // After the second row moved to the front, Where must be written before Count and the
            // rest keep their order.
            var root = Root(SaveAndReread(asset, path));
            Assert.Equal(new[] { "Where", "Count", "List", "MyRows", "MySet", "After", "Prices" }, root.TheStats.Cast<SaveObject>().Select(x => x.PropertyName));
            // The Where row holds the struct name Vector, while its floats stay in its sub.
            Assert.Equal("Vector", Values(Row(root, "Where")));
            Assert.Equal("1.5,-2,0.25", Values((SaveObject)root.TheSubs.Single(x => x.NameString == "Where").TheStats[0]));
        }
    }
}
