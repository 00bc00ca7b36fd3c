/*
 * Wraps a link value and shows it through GetLinkedHeaderString. When UpdateRef receives a new
 * file, the name stored through ExportString becomes a header index there, and that index is then
 * converted to a link value.
 */
using System.Windows.Media;

namespace AssetParser
{
	public class LinkDataObject : DataObject
	{
		public LinkDataObject()
		{
		}

		[System.Xml.Serialization.XmlIgnore]
		public Brush bgCol
		{
			get
			{
				// Only negative values are tinted light green, while zero and positive values stay
				// transparent.
				if (Value < 0)
					return Brushes.LightGreen;
				return Brushes.Transparent;
			}
		}

		public LinkDataObject(ReadFile fileReader, int data) : base(fileReader, data)
		{

		}

		private string exportstring;

		public string ExportString
		{
			get { return Asset.GetLinkedHeaderString(Value); }
			set { exportstring = value; }
		}

		public override void UpdateRef(ReadFile fileReader)
		{
			Asset = fileReader;
			// The name is resolved in two steps: first to a header index, then to a link value.
			Value = Asset.GetLinkFromHeaderIndex(Asset.GetHeaderIndex(exportstring, true));
		}

		public override void ImportString(string newValue)
		{
			// A numeric string is taken as the value directly, and anything else is a name, kept
			// for UpdateRef and resolved as UpdateRef does.
			if (int.TryParse(newValue, out int result))
			{
				Value = result;
				return;
			}
			exportstring = newValue;
			Value = Asset.GetLinkFromHeaderIndex(Asset.GetHeaderIndex(newValue, true));
		}

		public override string ToString()
		{
			return Asset.GetLinkedHeaderString(Value);
		}
	}
}
