using AssetParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AssetParser.Tests
{
    /// <summary>
    /// Builds a 4.18 asset laid out as ReadFile reads it: summary, names with their hashes,
    /// imports, exports, the gap and detail list, preload references, then the export data (in the
    /// .uasset, or in a .uexp when Uexp is set).
    /// </summary>
    internal class AssetWriter
    {
        public class Export
        {
            public int Class;
            public string Name;
            public byte[] Data;
            public int[] Preloads = new int[0];
        }

        public List<string> Names = new List<string>();
        public List<int[]> Imports = new List<int[]>();
        public List<Export> Exports = new List<Export>();
        public bool Uexp;

        public int Name(string word)
        {
            if (!Names.Contains(word))
                Names.Add(word);
            return Names.IndexOf(word);
        }

        // An import (package, class, outer, object); its link is -(number of imports)
        public int Import(string package, string className, int outer, string objectName)
        {
            Imports.Add(new[] { Name(package), 0, Name(className), 0, outer, Name(objectName), 0 });
            return -Imports.Count;
        }

        // A row's values as their text
        public static string Values(SaveObject row)
        {
            return string.Join(",", row.ValueArray.Select(x => x.ToString()));
        }

        public static byte[] Int(int value) { return BitConverter.GetBytes(value); }

        public static byte[] Join(params byte[][] parts) { return parts.SelectMany(x => x).ToArray(); }

        // A tagged property: name, type, size, array index, the type's tag data, the has-guid byte, the value
        public byte[] Prop(string name, string type, byte[] tag, byte[] value, int size = -1)
        {
            return Join(Int(Name(name)), Int(0), Int(Name(type)), Int(0), Int(size < 0 ? value.Length : size), Int(0), tag, new byte[1], value);
        }

        public byte[] None() { return Join(Int(Name("None")), Int(0)); }

        // Properties ended by None and the four bytes after them
        public byte[] Properties(params byte[][] props) { return Join(Join(props), None(), new byte[4]); }

        public byte[][] Build()
        {
            const int headerStart = 193, gapSize = 4, detailSize = 4;
            Exports.ForEach(e => Name(e.Name));
            var names = Names.SelectMany(w => Join(Tools.StringToByte(w), Int(CRCGenerator.GenerateHash(w, Tools.ContainsUnicodeCharacter(w) ? Encoding.Unicode : Encoding.ASCII)))).ToArray();
            var imports = Imports.SelectMany(i => i.SelectMany(Int)).ToArray();
            int linkStart = headerStart + names.Length;
            int contentStart = linkStart + imports.Length;
            int contentEnd = contentStart + Exports.Count * 104;
            int detailStart = contentEnd + gapSize;
            int thumbStart = detailStart + detailSize;
            int fileEnd = thumbStart + Exports.Sum(e => e.Preloads.Length) * 4;
            int contentSize = Exports.Sum(e => e.Data.Length);

            var header = new byte[headerStart];
            void Put(int at, int value) { Int(value).CopyTo(header, at); }
            Put(0, unchecked((int)0x9E2A83C1));
            Put(4, -7);
            Put(12, 516);
            Put(24, fileEnd);
            Tools.StringToByte("None").CopyTo(header, 28);
            Put(41, Names.Count);
            Put(45, headerStart);
            Put(57, Exports.Count);
            Put(61, contentStart);
            Put(65, Imports.Count);
            Put(69, linkStart);
            Put(73, contentEnd);
            Put(109, 1);
            Put(113, Exports.Count);
            Put(117, Names.Count);
            Put(165, detailStart);
            Put(169, fileEnd + contentSize);
            Put(189, thumbStart);

            var exports = new List<byte>();
            int start = fileEnd;
            foreach (var e in Exports)
            {
                // class, super, template, outer, name, number, flags, size, start, the rest, the preload counts
                exports.AddRange(Join(Int(e.Class), Int(0), Int(0), Int(0), Int(Name(e.Name)), Int(0), Int(0), Int(e.Data.Length), Int(0), Int(start)));
                exports.AddRange(new byte[48]);
                exports.AddRange(Join(Int(e.Preloads.Length), Int(0), Int(0), Int(0)));
                start += e.Data.Length;
            }

            var asset = Join(header, names, imports, exports.ToArray(), new byte[gapSize + detailSize], Exports.SelectMany(e => e.Preloads.SelectMany(Int)).ToArray());
            var data = Join(Join(Exports.Select(e => e.Data).ToArray()), Int(unchecked((int)0x9E2A83C1)));
            return Uexp ? new[] { asset, data } : new[] { Join(asset, data), null };
        }

        // Writes the asset (and its .uexp) into a new temporary folder and gives the .uasset's path
        public string Save()
        {
            var files = Build();
            var folder = Path.Combine(Path.GetTempPath(), "assetparser-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "Test.uasset");
            File.WriteAllBytes(path, files[0]);
            if (files[1] != null)
                File.WriteAllBytes(Path.ChangeExtension(path, ".uexp"), files[1]);
            return path;
        }
    }
}
