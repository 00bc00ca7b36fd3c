/*
 * Describes one pak entry and extracts it. An entry comes either from an index record read by
 * ReadRecord, or from values given by a version 10+ index. ExtractTo seeks to the entry's offset
 * and reads the record copy stored there, which leaves the stream at the data and refreshes the
 * block list. It then writes the raw bytes, or the inflated blocks, under the output folder along
 * the mount point and file name.
 */
using Ionic.Zlib;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetParser
{
    /// <summary>
    /// One entry of a pak: its name, where its record and data stand, and whether it is picked for
    /// extraction.
    /// </summary>
    public class UAsset : UpdateClass
    {
        /// <summary>
        /// Supplies Version and MountPoint, which change the record layout and the output path.
        /// </summary>
        private readonly PakParent Parent;
        private bool ischecked;

        public string FileName { get; set; }
        public bool isChecked
        {
            get { return ischecked; }
            set { ischecked = value; OnPropertyChanged("isChecked"); }
        }
        public long Offset { get; set; }
        public long Size { get; set; }
        public long UncompressedSize { get; set; }
        public int CompressionMethod { get; set; }
        public bool IsCompressed { get; set; }
        public bool Encrypted { get; set; }
        /// <summary>
        /// Each element holds a block's start and end offset, so end minus start is the block's
        /// compressed length.
        /// </summary>
        public List<long[]> ChunkOffsets { get; set; } = new List<long[]>();

        // An entry of an index before version 10: its name, then its record
        public UAsset(BinaryReader reader, PakParent parent)
        {
            Parent = parent;
            FileName = reader.ReadLengthPrefixedString();
            ReadRecord(reader);
        }

        // An entry of a version 10+ index, whose name the pak sets afterwards
        public UAsset(PakParent parent, long offset, int size, int compressionMethodIndex, bool isCompressed, List<long[]> chunkOffsets)
        {
            Parent = parent;
            Offset = offset;
            Size = size;
            CompressionMethod = compressionMethodIndex;
            IsCompressed = isCompressed;
            ChunkOffsets = chunkOffsets;
        }

        private void ReadRecord(BinaryReader reader)
        {
            Offset = reader.ReadInt64();
            Size = reader.ReadInt64();
            UncompressedSize = reader.ReadInt64();
            CompressionMethod = reader.ReadInt32();
            IsCompressed = CompressionMethod != 0;
            // Version 1 records carry one more 64-bit value, which is skipped.
            if (Parent.Version == 1)
                reader.ReadInt64();
            // 20 bytes are skipped unread.
            reader.ReadBytes(20);
            if (Parent.Version >= 3)
            {
                // A new list, so a second read (as in ExtractTo) replaces the blocks instead of
                // appending to them.
                ChunkOffsets = new List<long[]>();
                if (IsCompressed)
                {
                    int blocks = reader.ReadInt32();
                    for (int i = 0; i < blocks; i++)
                        ChunkOffsets.Add(new long[] { reader.ReadInt64(), reader.ReadInt64() });
                }
                Encrypted = reader.ReadByte() != 0;
                // A 32-bit value after the encryption flag is skipped.
                reader.ReadInt32();
            }
        }

        public void ExtractTo(BinaryReader pak, string folderName)
        {
            // For example, folder "out", mount "/Game/" and name "Maps\A.umap" give "out", "Game",
            // "Maps", "A.umap", because empty segments between separators are dropped.
            var path = new[] { folderName }.Concat((Parent.MountPoint + "\\" + FileName).Split('\\', '/').Where(x => x.Length > 0)).ToArray();
            // Creates every folder except the last segment, which is the file name.
            Directory.CreateDirectory(Path.Combine(path.Take(path.Length - 1).ToArray()));

            long offset = Offset;
            pak.BaseStream.Position = offset;
            // ReadRecord overwrites every field from the inline copy and leaves the stream at the
            // first data byte. Offset is then restored, because ReadRecord replaced it with the
            // inline value.
            ReadRecord(pak);
            Offset = offset;
            byte[] data;
            if (!IsCompressed)
            {
                // Size now comes from the inline record that was just read.
                data = pak.ReadBytes((int)Size);
            }
            else
            {
                // Blocks are zlib streams; their offsets are relative to the entry from version 5 on
                var output = new List<byte>();
                foreach (var block in ChunkOffsets)
                {
                    // For example, an entry at 1000 with block [73, 200) reads 127 bytes starting
                    // at 1073 from version 5 on, and at 73 before that.
                    long start = Parent.Version >= 5 ? offset + block[0] : block[0];
                    pak.BaseStream.Position = start;
                    output.AddRange(ZlibStream.UncompressBuffer(pak.ReadBytes((int)(block[1] - block[0]))));
                }
                data = output.ToArray();
            }
            File.WriteAllBytes(Path.Combine(path), data);
        }
    }
}
