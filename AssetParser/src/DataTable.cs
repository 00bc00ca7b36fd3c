/*
 * Holds a DataTable export's rows, each read as a name index, an int tag and the row's struct
 * properties. The reading constructor and Construct share one layout: a zero, the row count, then
 * the rows in order.
 */
using System.Collections.Generic;
using System.IO;

namespace AssetParser
{
    public class StructRow
    {
        public string type;
        public string name;

        public StructRow(string aType, string aName)
        {
            type = aType;
            name = aName;
        }
    }

    public class TableStruct : CoreItem
    {
        public TableStruct() { }
        public TableStruct(ReadFile fileReader, int index, int name, int subType) : base(fileReader, index, name, subType) { }
    }

    public class DataTable : CoreItem
    {
        public DataTable() { }
        public DataTable (ReadFile fileReader, int index, int name, int subType) : base(fileReader, index, name, subType) { }

        /// <summary>
        /// The header's "DataTable" name index and the given "None" index become this node's name
        /// and sub type.
        /// </summary>
        public DataTable(BinaryReader reader, ReadFile fileReader, int length, int none) : base(fileReader, 1, fileReader.GetHeaderIndex("DataTable"), none)
        {
            reader.Expect(0);
            int total = reader.ReadInt32();
            for(int x = 0; x < total; x++)
            {
                int type = reader.ReadInt32();

                // Construct later reads TheStats[x] as a SaveObject and TheSubs[x] at the same x,
                // so the two lists are expected to line up row for row.
                var theObj = new SaveObject(this, fileReader, x, type);
                theObj.Tag = reader.ReadInt32();

                // The row's type index is used both as the property name and as its sub type. The
                // length passed is the whole span handed to the table, not a per-row size.
                TheSubs.Add(new StructProperty(x, reader, fileReader, length, type, type));
            }
        }

       

        public static void Construct(CoreItem theObj, ReadFile fileReader, List<byte> builder)
        {
            // Writes the layout the reader expects, taking the row count from TheStats rather than
            // TheSubs.
            builder.AddBits(0);
            builder.AddBits(theObj.TheStats.Count);
            for(int x = 0; x < theObj.TheStats.Count; x++)
            {
                builder.AddBits(((SaveObject)theObj.TheStats[x]).NameInt);
                builder.AddBits(((SaveObject)theObj.TheStats[x]).Tag);

                StructProperty.Construct(theObj.TheSubs[x], fileReader, builder);
            }
        }
    }
}
