using System.IO;

namespace AssetParser
{
    /// <summary>
    /// One entry of the import map: class package, class name, outer index and object name, each
    /// name as its name map index and number.
    /// </summary>
    public class LinkedClass : UpdateClass
    {
        private readonly ReadFile Asset;

        public int _base { get; set; }
        public int B { get; set; }
        public int _class { get; set; }
        public int D { get; set; }
        public int Link { get; set; }
        public int connection { get; set; }
        public int Numeric { get; set; }

        // The three names as words, read and written through the asset's name map
        public string ClassPackage
        {
            get { return Asset.GetHeaderRef(_base); }
            set { _base = Asset.GetHeaderIndex(value); }
        }
        public string ClassName
        {
            get { return Asset.GetHeaderRef(_class); }
            set { _class = Asset.GetHeaderIndex(value); }
        }
        public string ObjectName
        {
            get { return Asset.GetHeaderRef(connection); }
            set { connection = Asset.GetHeaderIndex(value); }
        }

        public LinkedClass(ReadFile fileReader, BinaryReader reader)
        {
            Asset = fileReader;
            _base = reader.ReadInt32();
            B = reader.ReadInt32();
            _class = reader.ReadInt32();
            D = reader.ReadInt32();
            Link = reader.ReadInt32();
            connection = reader.ReadInt32();
            Numeric = reader.ReadInt32();
        }

        public LinkedClass(ReadFile fileReader, string aBase, string aClass, int aLink, string aConnection, int numeric)
        {
            Asset = fileReader;
            _base = fileReader.GetHeaderIndex(aBase, true);
            _class = fileReader.GetHeaderIndex(aClass, true);
            Link = aLink;
            connection = fileReader.GetHeaderIndex(aConnection, true);
            Numeric = numeric;
        }
    }
}
