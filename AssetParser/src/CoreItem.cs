/*
 * Models one node in a tree of parsed asset items, with child nodes in TheSubs and stat entries in
 * TheStats. The name and subtype are kept as header indices in the owning ReadFile and are exposed
 * as strings through that reader. When no reader is attached, as after XML deserialization, the
 * strings are held in ImportName and ImportType instead. UpdateRefs then attaches the reader and
 * resolves them into indices for the whole subtree.
 */
namespace AssetParser
{
    using System.Collections.ObjectModel;
    using System.Xml.Serialization;

    public abstract class CoreItem : UpdateClass
    {
        [XmlIgnore]
        public ReadFile Asset;
        [XmlIgnore]
        protected string ImportName;
        [XmlIgnore]
        protected string ImportType;

        [XmlIgnore]
        public bool IsSelected { get; set; }
        [XmlIgnore]
        public bool IsExpanded { get; set; }
        [XmlIgnore]
        public byte[] Storage = new byte[20];

        public ObservableCollection<UpdateClass> TheStats { get; set; } = new ObservableCollection<UpdateClass>();

        public ObservableCollection<CoreItem> TheSubs { get; set; } = new ObservableCollection<CoreItem>();

        public int Index { get; set; }
        [XmlIgnore]
        public int PropertyName { get; set; }

        public string NameString
        {
            get
            {
                // Looks up the header string stored at the PropertyName index.
                return Asset.GetHeaderRef(PropertyName);
            }
            set
            {
                // With no reader, the index cannot be looked up yet, so the text waits in
                // ImportName until UpdateRefs runs.
                if (Asset == null) ImportName = value; else PropertyName = Asset.GetHeaderIndex(value, false);
            }
        }

        [XmlIgnore]
        public string Override { get; set; }

        [XmlIgnore]
        public int SubType { get; set; }

        public string SubTypeString
        {
            get
            {
                return Asset.GetHeaderRef(SubType);
            }
            set
            {
                if (Asset == null) ImportType = value; else SubType = Asset.GetHeaderIndex(value, false);
            }
        }

        public bool isTerminated { get; set; }
        public bool Trail { get; set; }

        public virtual void UpdateRefs(ReadFile fileReader)
        {
            // Asset has to be set first so that the two setters below resolve the strings into
            // indices instead of storing them again.
            Asset = fileReader;
            NameString = ImportName;
            SubTypeString = ImportType;
            // Each stat entry is cast to SaveObject, so an entry of any other UpdateClass type
            // throws InvalidCastException here.
            foreach (var i in TheStats)
                ((SaveObject)i).UpdateRef(fileReader);
            foreach (var i in TheSubs)
                i.UpdateRefs(fileReader);
        }

        public CoreItem()
        {
        }

        public CoreItem(ReadFile fileReader, int i, int arrayname, int subType)
        {
            Asset = fileReader;
            Index = i;
            PropertyName = arrayname;
            SubType = subType;
        }

        public CoreItem GetSub(int index)
        {
            return TheSubs[index];
        }

        public CoreItem AddSub(ReadFile fileReader, string name, string type, string subType, bool isTerminated)
        {
            var propName = fileReader.GetHeaderIndex(name, true);
            var typ = fileReader.GetHeaderIndex(type, true);
            var subTyp = fileReader.GetHeaderIndex(subType, true);
            // The type string picks the class to create. The new sub's Index is the current stat
            // count, which is the same index given to the SaveObject below.
            var c = (CoreItem)Tools.ClassCreate(type, new object[] { fileReader, TheStats.Count, propName, subTyp });
            c.isTerminated = isTerminated;
            TheSubs.Add(c);
            // Adds a matching stat entry for the sub, whose value holds the subtype index.
            new SaveObject(this, fileReader, TheStats.Count, propName, 0, typ, 0, 0L, -1)
                .ValueArray.Add(new HeaderDataObject(fileReader, subTyp));
            return c;
        }
    }
}
