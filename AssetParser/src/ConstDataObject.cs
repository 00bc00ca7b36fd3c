/*
 * Shows an integer constant index as the text GetConst returns from the owning file.
 */
namespace AssetParser
{
	public class ConstDataObject : DataObject
	{
		public ConstDataObject()
		{
		}

		public ConstDataObject(ReadFile fileReader, int data) : base(fileReader, data)
		{

		}

		public override string ToString()
		{
			return Asset.GetConst(Value);
		}
	}
}
