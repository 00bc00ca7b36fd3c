/*
 * Exercises ReadFile on assets built with AssetWriter. The tests cover reading the name and import
 * tables, every property type, data tables and user-defined enums, and check that SaveFile writes
 * unchanged or edited assets back as expected. Before each test the constructor sets
 * ReadFile.Version, a static value shared by all ReadFile instances. A typical test builds
 * exports, saves them to a path and reads that path with new ReadFile. It then inspects the
 * ContentArray tree of TheSubs and TheStats, and may save again to compare bytes. Values, Int and
 * Join come from AssetWriter.
 */
using AssetParser;
using System;
using System.IO;
using System.Linq;
using Xunit;
using static AssetParser.Tests.AssetWriter;

namespace AssetParser.Tests
{
    public class ReadFileTests
    {
        public ReadFileTests()
        {
            // The field is static, so the value stays set for the whole process; setting it per
            // test keeps every asset read with 418.
            ReadFile.Version = 418;
        }


        // One export holding a property of each plain type, a Str, a Name, an Object, a Text, a Vector, a PerPlatformFloat, an int array, an int set and an int after it
        private static AssetWriter EveryType(bool uexp)
        {
            // Uexp decides whether a separate .uexp is read beside the .uasset. The round-trip
            // test runs both forms.
            var w = new AssetWriter { Uexp = uexp };
            int actorClass = w.Import("/Script/Engine", "Class", 0, "Actor");
            int mesh = w.Import("/Script/Engine", "StaticMesh", 0, "Rock");
            // Three floats, 1.5, -2 and 0.25, that read back as the single row of the Where
            // struct.
            var vector = Join(BitConverter.GetBytes(1.5f), BitConverter.GetBytes(-2f), BitConverter.GetBytes(0.25f));
            // After comes last, so its value 9 is read correctly only if the reader consumed
            // exactly the bytes of the array and the set before it. The Text value is an int 0,
            // one byte, then the namespace, key and text strings, and it reads back as "Big
            // Rock,ns,key".
            var data = w.Properties(
                w.Prop("Count", "IntProperty", new byte[0], Int(42)),
                w.Prop("Small", "Int16Property", new byte[0], BitConverter.GetBytes((short)-7)),
                w.Prop("Big", "Int64Property", new byte[0], BitConverter.GetBytes(1L << 40)),
                w.Prop("Speed", "FloatProperty", new byte[0], BitConverter.GetBytes(2.5f)),
                w.Prop("Visible", "BoolProperty", new byte[] { 1 }, new byte[0], 0),
                w.Prop("Level", "ByteProperty", Join(Int(w.Name("None")), Int(0)), new byte[] { 3 }),
                w.Prop("Mode", "ByteProperty", Join(Int(w.Name("EMode")), Int(0)), Join(Int(w.Name("EMode::Fast")), Int(0))),
                w.Prop("Colour", "EnumProperty", Join(Int(w.Name("EColour")), Int(0)), Join(Int(w.Name("EColour::Red")), Int(0))),
                w.Prop("Asset", "AssetObjectProperty", new byte[0], Tools.StringToByte("/Game/Rock.Rock")),
                w.Prop("Label", "StrProperty", new byte[0], Tools.StringToByte("hello")),
                w.Prop("Tag", "NameProperty", new byte[0], Join(Int(w.Name("Tagged")), Int(0))),
                w.Prop("Mesh", "ObjectProperty", new byte[0], Int(mesh)),
                w.Prop("Title", "TextProperty", new byte[0], Join(Int(0), new byte[1], Tools.StringToByte("ns"), Tools.StringToByte("key"), Tools.StringToByte("Big Rock"))),
                w.Prop("Where", "StructProperty", Join(Int(w.Name("Vector")), new byte[20]), vector),
                w.Prop("Scale", "StructProperty", Join(Int(w.Name("PerPlatformFloat")), new byte[20]), Join(Int(1), BitConverter.GetBytes(0.5f))),
                w.Prop("List", "ArrayProperty", Join(Int(w.Name("IntProperty")), Int(0)), Join(Int(2), Int(5), Int(6))),
                w.Prop("MySet", "SetProperty", Join(Int(w.Name("IntProperty")), Int(0)), Join(Int(0), Int(3), Int(11), Int(22), Int(33))),
                w.Prop("After", "IntProperty", new byte[0], Int(9)));
            // Preloads are given only with a .uexp, and the read test expects them in
            // ReferenceArray as -1 and -2.
            w.Exports.Add(new Export { Class = actorClass, Name = "Rock_1", Data = data, Preloads = uexp ? new[] { -1, -2 } : new int[0] });
            return w;
        }

        [Fact]
        public void ReadsNamesImportsAndEveryPropertyType()
        {
            var asset = new ReadFile(EveryType(true).Save());

            Assert.Equal("/Script/Engine", asset.HeadArray[0].Word);
            // Negative numbers select imports: -1 gives the Actor class and -2 the Rock mesh.
            Assert.Equal("Actor", asset.GetLinkedHeaderString(-1));
            Assert.Equal("Rock", asset.GetLinkedHeaderString(-2));
            Assert.Equal(new[] { -1, -2 }, asset.ReferenceArray.Select(x => x[1]));
            Assert.Equal("Rock_1", asset.ContentArray[0].ToString());

            var root = asset.ContentArray[0].TheSubs.Single();
            // Rows are keyed by property name, so each name must occur once; Values gives a row's
            // cells as one string, as in "None,3".
            var rows = root.TheStats.Cast<SaveObject>().ToDictionary(x => x.PropertyName, Values);
            Assert.Equal("42", rows["Count"]);
            Assert.Equal("-7", rows["Small"]);
            Assert.Equal((1L << 40).ToString(), rows["Big"]);
            Assert.Equal("2.5", rows["Speed"]);
            Assert.Equal("1", rows["Visible"]);
            // A byte with enum None shows the enum name and the raw byte. An enum-valued byte and
            // an EnumProperty both show the enum name, the value name and its number.
            Assert.Equal("None,3", rows["Level"]);
            Assert.Equal("EMode,EMode::Fast,0", rows["Mode"]);
            Assert.Equal("EColour,EColour::Red,0", rows["Colour"]);
            Assert.Equal("/Game/Rock.Rock", rows["Asset"]);
            Assert.Equal("hello", rows["Label"]);
            Assert.Equal("Tagged,0", rows["Tag"]);
            // The object value is an import index, and it reads back as that import's name.
            Assert.Equal("Rock", rows["Mesh"]);
            Assert.Equal("Big Rock,ns,key", rows["Title"]);
            // Struct, array and set rows show only their type name; their contents sit in TheSubs
            // and are checked below.
            Assert.Equal("Vector", rows["Where"]);
            Assert.Equal("IntProperty", rows["List"]);
            Assert.Equal("9", rows["After"]);

            var vector = (SaveObject)root.TheSubs.Single(x => x.NameString == "Where").TheStats.Single();
            Assert.Equal("1.5,-2,0.25", Values(vector));
            var list = root.TheSubs.Single(x => x.NameString == "List");
            Assert.Equal(new[] { "5", "6" }, list.TheStats.Cast<SaveObject>().Select(Values));
            var set = root.TheSubs.Single(x => x.NameString == "MySet");
            // Each set element is its own sub with a single row, and the leading zero int ahead of
            // the count does not become an element.
            Assert.Equal(new[] { "11", "22", "33" }, set.TheSubs.Select(x => Values((SaveObject)x.TheStats.Single())));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SavesAnUnchangedAssetToTheSameBytes(bool uexp)
        {
            // Writes once with AssetWriter, then reads and saves over the same path; both files
            // must come back unchanged.
            var path = EveryType(uexp).Save();
            var before = File.ReadAllBytes(path);
            var uexpPath = Path.ChangeExtension(path, ".uexp");
            var beforeUexp = uexp ? File.ReadAllBytes(uexpPath) : null;

            (uexp ? new ReadFile(path) : new ReadFile(File.OpenRead(path))).SaveFile(path);

            // Without a .uexp the asset is read from an opened stream rather than from the path;
            // either way SaveFile must reproduce the bytes.
            Assert.Equal(before, File.ReadAllBytes(path));
            if (uexp)
                Assert.Equal(beforeUexp, File.ReadAllBytes(uexpPath));
        }

        [Fact]
        public void KeepsAnEditedNumberAndANewName()
        {
            var path = EveryType(true).Save();
            var asset = new ReadFile(path);
            var rows = asset.ContentArray[0].TheSubs[0].TheStats.Cast<SaveObject>().ToList();
            // BrandNew is a name the asset did not contain, so the reread showing "BrandNew,0"
            // proves SaveFile stored it along with the edited 1000.
            rows.Single(x => x.PropertyName == "Count").ValueArray[0].StringValue = "1000";
            rows.Single(x => x.PropertyName == "Tag").ValueArray[0].StringValue = "BrandNew";
            asset.SaveFile(path);

            var reread = new ReadFile(path).ContentArray[0].TheSubs[0].TheStats.Cast<SaveObject>().ToList();
            Assert.Equal("1000", Values(reread.Single(x => x.PropertyName == "Count")));
            Assert.Equal("BrandNew,0", Values(reread.Single(x => x.PropertyName == "Tag")));

            // A constant's cell given back its own text keeps its value
            var constant = new ConstDataObject(asset, 1);
            constant.StringValue = constant.StringValue;
            Assert.Equal("Rock_1", constant.StringValue);
        }

        [Fact]
        public void ReadsAndSavesADataTableAndAUserDefinedEnum()
        {
            var w = new AssetWriter { Uexp = true };
            int table = w.Import("/Script/Engine", "Class", 0, "DataTable");
            int userEnum = w.Import("/Script/Engine", "Class", 0, "UserDefinedEnum");
            var row = w.Properties(w.Prop("Cost", "IntProperty", new byte[0], Int(9)));
            // Cuts the last four bytes Properties writes, and each row is then placed straight
            // after its row name in the table data.
            row = row.Take(row.Length - 4).ToArray();
            // Table data is the None name, a zero int and a row count of 2, then for each row its
            // name, a zero number and the row's properties.
            w.Exports.Add(new Export
            {
                Class = table,
                Name = "Prices",
                Data = Join(w.None(), Int(0), Int(2), Int(w.Name("RowA")), Int(0), row, Int(w.Name("RowB")), Int(0), row)
            });
            // Enum data is the None name, eight zero bytes and a count of 2, then for each entry
            // its name, a zero number and one value byte, ending with a final byte 1.
            w.Exports.Add(new Export
            {
                Class = userEnum,
                Name = "EFruit",
                Data = Join(w.None(), new byte[8], Int(2), Int(w.Name("Apple")), Int(0), new byte[] { 0 }, Int(w.Name("Pear")), Int(0), new byte[] { 1 }, new byte[] { 1 })
            });
            var path = w.Save();
            var before = File.ReadAllBytes(Path.ChangeExtension(path, ".uexp"));

            var asset = new ReadFile(path);
            // The table and the enum each appear as the second sub of their export, with one row
            // in TheStats per row name or entry name.
            var rows = (DataTable)asset.ContentArray[0].TheSubs[1];
            Assert.Equal(new[] { "RowA", "RowB" }, rows.TheStats.Cast<SaveObject>().Select(x => x.PropertyName));
            // RowB's own properties are in its sub, where Cost reads back as 9.
            Assert.Equal("9", Values((SaveObject)rows.TheSubs[1].TheStats[0]));
            var entries = (UserDefinedEnum)asset.ContentArray[1].TheSubs[1];
            Assert.Equal(new[] { "Apple,0", "Pear,1" }, entries.TheStats.Cast<SaveObject>().Select(Values));

            asset.SaveFile(path);
            // Saving rows and entries without edits must reproduce the .uexp byte for byte.
            Assert.Equal(before, File.ReadAllBytes(Path.ChangeExtension(path, ".uexp")));
        }

        [Fact]
        public void PropertiesThatCannotBeReadKeepTheirBytes()
        {
            var w = new AssetWriter { Uexp = true };
            // OddProperty is a type with no reading case. Its bytes must survive both in an
            // export's property list, followed by After, and as a data table row.
            var odd = w.Prop("Odd", "OddProperty", new byte[0], Int(5));
            w.Exports.Add(new Export { Class = w.Import("/Script/Engine", "Class", 0, "Actor"), Name = "Rock_1", Data = w.Properties(odd, w.Prop("After", "IntProperty", new byte[0], Int(9))) });
            var row = Join(w.Prop("Cost", "IntProperty", new byte[0], Int(9)), w.None());
            var oddRow = Join(odd, w.None());
            w.Exports.Add(new Export
            {
                Class = w.Import("/Script/Engine", "Class", 0, "DataTable"),
                Name = "Prices",
                Data = Join(w.None(), Int(0), Int(2), Int(w.Name("RowA")), Int(0), row, Int(w.Name("RowB")), Int(0), oddRow)
            });
            var path = w.Save();
            var before = File.ReadAllBytes(Path.ChangeExtension(path, ".uexp"));

            // Reads and saves with no edits; the .uexp must match the bytes AssetWriter produced.
            new ReadFile(path).SaveFile(path);

            Assert.Equal(before, File.ReadAllBytes(Path.ChangeExtension(path, ".uexp")));
        }

        [Fact]
        public void ExportKindFollowsItsClass()
        {
            var w = new AssetWriter { Uexp = true };
            // Four imported classes, one export each with an empty property list. The asserted
            // order maps Function, IntProperty, BlueprintGeneratedClass and Actor to FunctionItem,
            // MemberProperty, ClassProperty and StructProperty.
            foreach (var cls in new[] { "Function", "IntProperty", "BlueprintGeneratedClass", "Actor" })
                w.Exports.Add(new Export { Class = w.Import("/Script/CoreUObject", "Class", 0, cls), Name = cls + "_0", Data = w.Properties() });
            // Broken's data is a lone int rather than a property list. It ends up with no subs,
            // and Construct returns its four bytes unchanged.
            w.Exports.Add(new Export { Class = -1, Name = "Broken", Data = Int(12345) });

            var asset = new ReadFile(w.Save());

            var kinds = asset.ContentArray.Take(4).Select(x => x.TheSubs.Single().GetType());
            Assert.Equal(new[] { typeof(FunctionItem), typeof(MemberProperty), typeof(ClassProperty), typeof(StructProperty) }, kinds);
            Assert.Empty(asset.ContentArray[4].TheSubs);
            Assert.Equal(Int(12345), asset.ContentArray[4].Construct(asset));
        }

        [Fact]
        public void TruncatedAssetFails()
        {
            // Build()[0] is the .uasset alone, since this asset is built without a .uexp.
            var bytes = EveryType(false).Build()[0];
            // contentEnd is the int held at byte 73 of that .uasset.
            int contentEnd = BitConverter.ToInt32(bytes, 73);
            // Keeping only two bytes past contentEnd leaves the asset short, so the constructor
            // that takes bytes and a file name must throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new ReadFile(bytes.Take(contentEnd + 2).ToArray(), "Cut.uasset"));
        }
    }
}
