using System.IO;

namespace AssetParser
{
    /// <summary>
    /// The tagged properties of an export whose class is Function, so that the editor picks its grid.
    /// </summary>
    public class FunctionItem : StructProperty
    {
        public FunctionItem() { }

        public FunctionItem(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int substruct) : base(index, reader, fileReader, length, name, substruct) { }
    }
}
