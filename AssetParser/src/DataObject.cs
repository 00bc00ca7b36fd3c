/*
 * Base for parsed values that hold an integer Value and the ReadFile they belong to, with
 * StringValue passing text through ToString and ImportString; XmlIgnore keeps these members out of
 * XML serialization.
 */
using System.Xml.Serialization;

namespace AssetParser {
    public abstract class DataObject : UpdateClass {
        [XmlIgnore]
        protected ReadFile Asset;

        [XmlIgnore]
        public int Value { get; set; }
        [XmlIgnore]
        public string StringValue {
            get => ToString();
            set {
                ImportString(value);
                // The change is announced under the name Value, not StringValue.
                OnPropertyChanged("Value");
            }
        }

        #region constructors
        public DataObject() {
        }

        public DataObject(ReadFile fileReader) {
            Asset = fileReader;
        }

        public DataObject(ReadFile fileReader, int data) {
            Value = data;
            Asset = fileReader;
        }
        #endregion

        #region function overrides
        public virtual void ImportString(string newValue) {
            // Text that fails to parse, such as "abc", leaves Value unchanged; "42" sets it to 42.
            if (int.TryParse(newValue, out int temp))
                Value = temp;
        }

        public virtual void UpdateRef(ReadFile fileReader) {
            Asset = fileReader;
        }
        #endregion
    }
}
