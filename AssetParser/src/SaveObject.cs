/*
 * Stores a property's values and its name and type, where the name and type are indices into the
 * owning asset's header table. DataContainer keeps an ordered ValueArray of typed DataObjects plus
 * the asset reference they resolve against. SaveObject constructors insert the new object into a
 * CoreItem's TheStats list. An object loaded from XML carries its name and type as strings until
 * UpdateRef binds it to an asset and converts them to header indices.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Media;

namespace AssetParser {
    #region Data containers
    /// <summary>
    /// A value container labelled by a plain description instead of a header-indexed property name.
    /// </summary>
    public class UnnamedData : DataContainer {
        public string Description { get; set; }

        public UnnamedData(ReadFile fileReader, string name, long valueOffset = 0) {
            ValueOffset = (int)valueOffset;
            Asset = fileReader;
            Description = name;
        }
    }

    public class SaveObject : DataContainer {
        protected string ImportName;
        protected string ImportType;

        public int Index { get; set; }
        [XmlIgnore]
        public int NameInt { get; set; }
        /// <summary>
        /// When no asset is bound, as during XML load, the name string is kept in ImportName;
        /// otherwise it is turned into a header index. NameInt is XmlIgnore, so XML carries only
        /// this string.
        /// </summary>
        public string PropertyName {
            get { return Asset.GetHeaderRef(NameInt); }
            set {
                if (Asset == null) ImportName = value;
                else NameInt = Asset.GetHeaderIndex(value);
            }
        }
        public int NameIndex { get; set; }
        [XmlIgnore]
        public int TypeInt { get; set; }
        public string PropertyType {
            get {
                // A type index of 0 or below has no header entry and reads as an empty string.
                if (TypeInt <= 0) return string.Empty; return Asset.GetHeaderRef(TypeInt);
            }
            set {
                if (Asset == null) ImportType = value;
                else TypeInt = Asset.GetHeaderIndex(value);
            }
        }
        public int Flag { get; set; }
        [XmlIgnore]
        public virtual int Tag { get; set; }

        #region Constructors
        public SaveObject() { // used for ItemModel
        }

        public SaveObject(ReadFile fileReader) {
            Asset = fileReader;
        }

        public SaveObject(CoreItem theObj, ReadFile fileReader, int insert = -1) {
            Asset = fileReader;
            // -1 means append: with 5 stats already present, this object goes in at index 5.
            if (insert == -1) insert = theObj.TheStats.Count;
            theObj.TheStats.Insert(insert, this);
        }

        public SaveObject(CoreItem theObj, ReadFile fileReader, int index, int name, int insert = -1) : this(theObj, fileReader, insert) {
            Index = index;
            NameInt = name;
        }

        public SaveObject(CoreItem theObj, ReadFile fileReader, int index, int name, int nIndex, int type, int flag, long offset, int insert = -1) : this(theObj, fileReader, index, name, insert) {
            ValueOffset = offset;
            NameIndex = nIndex;
            TypeInt = type;
            Flag = flag;
        }
        #endregion

        #region function overrides
        public virtual void UpdateRef(ReadFile fileReader) {
            Asset = fileReader;
            // Only the indices still at 0 are resolved from the imported strings, after Asset is
            // set so GetHeaderIndex has a table. Every value is then rebound to the same asset.
            if (NameInt == 0) // if true then it was imported from xml
                PropertyName = ImportName;
            if (TypeInt == 0) // if true then it was imported from xml
                PropertyType = ImportType;

            foreach (var value in ValueArray) {
                value.UpdateRef(fileReader);
            }
        }
        #endregion
    }
    #endregion

    public abstract class DataContainer : UpdateClass {
        [XmlIgnore]
        protected ReadFile Asset;
        public long ValueOffset { get; set; }

        public int GetValue(int index) {
            // An index past the end or an empty slot yields 0 instead of throwing.
            if (index >= ValueArray.Count || ValueArray[index] == null)
                return 0;
            return ValueArray[index].Value;
        }

        public T GetValue<T>(int index) {
            // The stored type must match T exactly; a DataObject<short> asked for as int returns
            // 0.
            if (index >= ValueArray.Count || !(ValueArray[index] is DataObject<T>))
                return default(T);
            return (ValueArray[index] as DataObject<T>).Value;
        }

        public void AddStat<T>(T Data, Brush colour = null) {
            DataObject<T> temp = new DataObject<T>(Asset, Data);
            if (colour != null) {
                temp.bgCol = colour;
            }

            // The order of AddStat calls fixes the indices that GetValue and Rebuild later read.
            ValueArray.Add(temp);
        }

        public void AddHStat(int Data) {
            ValueArray.Add(new HeaderDataObject(Asset, Data));
        }

        public void AddLStat(int Data) {
            ValueArray.Add(new LinkDataObject(Asset, Data));
        }

        public void AddCStat(int Data) {
            ValueArray.Add(new ConstDataObject(Asset, Data));
        }

        /// <summary>
        /// Starts empty, so values can be added without setup, and is replaced wholesale by the
        /// placeholder constructors.
        /// </summary>
        public List<DataObject> ValueArray { get; set; } = new List<DataObject>();
    }
}
