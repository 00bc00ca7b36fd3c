/*
 * Wraps a parsed value of type T so it can be shown and edited as text: text assigned to
 * StringValue is converted into Value and announced as a change to Value, while reading
 * StringValue formats Value through ToString.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Xml.Serialization;

namespace AssetParser;

public abstract class UpdateClass : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(string propertyName) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public class DataObject<T> : DataObject
{
    public new T Value { get; set; }
    
    /// <summary>
    /// Left out of XML serialization because its text is derived from Value.
    /// </summary>
    [XmlIgnore]
    public new string StringValue {
        get {
            return ToString();
        }

        // The change is raised for Value, not for StringValue, after the conversion has replaced
        // it.
        set {
            ImportString(value);
            OnPropertyChanged(nameof(Value));
        }
    }

    /// <summary>
    /// The display colour is also kept out of XML serialization.
    /// </summary>
    [XmlIgnore]
    public Brush bgCol { get; set; } = Brushes.Transparent;

    /// <summary>
    /// XmlSerializer needs this parameterless constructor to rebuild objects.
    /// </summary>
    public DataObject() {

    }

    public DataObject(ReadFile fileReader, T data) {
        Value = data;
        Asset = fileReader;
    }

    public override void ImportString(String newValue) {
        Value = newValue.Convert<T>();
    }

    public override String ToString() {
        return Value.ToString();
    }
}
