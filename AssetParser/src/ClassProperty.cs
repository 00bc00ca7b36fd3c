using System.IO;

namespace AssetParser
{
    /// <summary>
    /// The tagged properties of an export whose class is a class, so that the editor picks its grid.
    /// </summary>
    public class ClassProperty : StructProperty
    {
        public ClassProperty() { }

        public ClassProperty(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int substruct) : base(index, reader, fileReader, length, name, substruct) { }
    }
}
