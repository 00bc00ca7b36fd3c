using System.IO;

namespace AssetParser
{
    /// <summary>
    /// The tagged properties of an export whose class is a property type, so that the editor picks its grid.
    /// </summary>
    public class MemberProperty : StructProperty
    {
        public MemberProperty() { }

        public MemberProperty(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int substruct) : base(index, reader, fileReader, length, name, substruct) { }
    }
}
