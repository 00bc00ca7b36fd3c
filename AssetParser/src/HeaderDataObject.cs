/*
 * Wraps an integer header index so it reads as the entry's reference text. A name written through
 * ExportString is kept so that UpdateRef can find it again in a newly loaded file.
 */
using System.Windows.Media;

namespace AssetParser
{
	public class HeaderDataObject : DataObject
	{
		[System.Xml.Serialization.XmlIgnore]
		public Brush bgCol
		{
			get
			{
				// Zero and negative indexes get no highlight, and any positive index is tinted
				// light cyan.
				if (Value <= 0)
					return Brushes.Transparent;
				return Brushes.LightCyan;
			}
		}
		private string exportstring;

		public HeaderDataObject(ReadFile fileReader, int data) : base(fileReader, data)
		{

		}

		public HeaderDataObject()
		{
		}

		public string ExportString
		{
			get { return Asset.GetHeaderRef(Value); }
			set { exportstring = value; }
		}
		public override void UpdateRef(ReadFile fileReader)
		{
			Asset = fileReader;
			// Asset is replaced before the lookup so the stored name resolves against the new
			// file.
			Value = Asset.GetHeaderIndex(exportstring, true);
		}

		public override void ImportString(string newValue)
		{
			// Text that parses as an integer is stored unchanged, and anything else is looked up
			// as a header name; the text is kept for UpdateRef.
			exportstring = newValue;
			if (int.TryParse(newValue, out int result))
			{
				Value = result;
				return;
			}
			Value = Asset.GetHeaderIndex(newValue, true);
		}

		public override string ToString()
		{
			return Asset.GetHeaderRef(Value);
		}
	}
}
