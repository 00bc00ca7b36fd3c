/*
 * Parses and rebuilds a struct property. A struct may start with an inline header (struct type, 20
 * stored bytes and an extra byte). Its body is either one fixed-layout block, handled by the class
 * named after the struct type plus "Struct", or a run of tagged members ended by the name "None".
 * Each tagged member is sent by its type name to Tools.ClassCreate when reading and to
 * Tools.ClassInvoke when writing, so nested properties recurse back into this class. Construct
 * writes a body and Rebuild puts the header in front, mirroring what the enclosing parser reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetParser
{
    public class StructProperty : CoreItem
    {
        public StructProperty() { }

        public StructProperty(ReadFile fileReader, int index, int name, int subType) : base(fileReader, index, name, subType) { }

        /// <summary>
        /// Uses no base arguments. Name and type go into the SaveObject it creates, and the parsed
        /// body goes into a new child StructProperty.
        /// </summary>
        public StructProperty(CoreItem theObj, BinaryReader reader, ReadFile fileReader, int index, int name, int nIndex, int type, int length, int flag, long offset, bool fromStruct)
        {
            if (fromStruct) // Only for inline structures
            {
                // Inside a struct or an array, the header carries its own struct type and 20
                // bytes. These are kept in Storage so that Rebuild can write them back.
                int structureType = reader.ReadInt32();
                Storage = reader.ReadBytes(20);
                fileReader.ExtraByte(reader, true);
                var theObj1 = new SaveObject(theObj, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
                theObj1.ValueArray.Add(new HeaderDataObject(fileReader, structureType));
                theObj.TheSubs.Add(new StructProperty(index, reader, fileReader, length, name, structureType) { Storage = Storage });
                
                return;

            }
            // Outside a struct, the caller's type already names the struct, and no header is read
            // here.
            var theObj2 = new SaveObject(theObj, fileReader, index, name, nIndex, type, flag, reader.BaseStream.Position);
            theObj2.ValueArray.Add(new HeaderDataObject(fileReader, type));
            theObj.TheSubs.Add(new StructProperty(index, reader, fileReader, length, name, type) { Storage = Storage });
        }

        public StructProperty(int index, BinaryReader reader, ReadFile fileReader, int length, int name, int substruct) : base(fileReader, index, name, substruct)
        {
            // The body ends length bytes past the current position. The loop checks against this
            // end only between members.
            int finalPosition = (int)reader.BaseStream.Position + length;
            bool canStop = false;
            index = 0;
            string subTypeObject = fileReader.GetHeaderRef(substruct);
            while (reader.BaseStream.Position < finalPosition && !canStop)
            {
                canStop = true;
                // A matching class means a fixed-layout struct. It reads the whole body at once,
                // and canStop ends the loop after one pass.
                if (!string.IsNullOrWhiteSpace(subTypeObject) && System.Type.GetType("AssetParser." + subTypeObject + "Struct") != null)
                {
                    Tools.ClassCreate(subTypeObject + "Struct", this, fileReader, reader, index, substruct);
                }
                else
                {
                    canStop = false;
                    int mem_nameInt = reader.ReadInt32();
                    string mem_nameObj = fileReader.GetHeaderRef(mem_nameInt);

                    int nameIndex = reader.ReadInt32(); // Not sure what this data is


                    
                    // The terminator is only a name and the index already read, with no type, so
                    // the loop leaves before reading further.
                    if (mem_nameObj == "None") // Reached the end of the struct
                    {
                        isTerminated = true;
                        canStop = true;
                        break;
                    }
                    int mem_typeInt = reader.ReadInt32();
                    string mem_typeObj = fileReader.GetHeaderRef(mem_typeInt);

                    // The type int is followed by a 32-bit zero. Construct restores it by writing
                    // the type as 64 bits.
                    reader.Expect(0);

                    int mem_length = reader.ReadInt32();
                    int mem_flag = reader.ReadInt32();
                    // Above version 412 the member has one more byte after the flag, so its data
                    // offset is one byte further on.
                    long pos = reader.BaseStream.Position + ((ReadFile.Version > 412) ? 1 : 0);
                    Tools.ClassCreate(mem_typeObj, this, reader, fileReader, index, mem_nameInt, nameIndex, mem_typeInt, mem_length, mem_flag, pos, true);
                }

                // index counts members from 0 and is passed to each member that gets created.
                index++;
            }

            // Exactly four leftover bytes mark a trailer. For example, with length 40 and a body
            // that ends after 36 bytes, Trail is set and Construct writes four zeros back.
            if (finalPosition - reader.BaseStream.Position == 4)
            {
                Trail = true;
                reader.Blank(4);
            }

        }

        // Rebuilding

        public static void Construct(CoreItem theObj, ReadFile fileReader, List<byte> builder)
        {
            if (theObj == null)
                return;
            for(int x = 0; x < theObj.TheStats.Count; x++)
            {
                var theStat = (SaveObject)theObj.TheStats[x];
                // Stats and subs are paired by Index. theSub is null when no sub has the same
                // Index.
                var theSub = theObj.TheSubs.FirstOrDefault(y => y.Index == theStat.Index);
                // A fixed-layout struct type sends every stat to that class's Rebuild instead of
                // writing tagged headers.
                if(theObj.SubType != 0 && System.Type.GetType("AssetParser." + fileReader.GetHeaderRef(theObj.SubType) + "Struct") != null)
                {
                    Tools.ClassInvoke(fileReader.GetHeaderRef(theObj.SubType) + "Struct", "Rebuild", builder, theStat, theSub);
                    continue;
                }
                // Name, name index and type mirror the parser's three reads. The type is written
                // as 64 bits to cover the zero word that follows it.
                builder.AddBits(theStat.NameInt); // Object Headers
                builder.AddBits(theStat.NameIndex);
                builder.AddBits((long)theStat.TypeInt);
                Tools.ClassInvoke(fileReader.GetHeaderRef(theStat.TypeInt), "Rebuild", builder, fileReader, theStat, theSub, true);
            }

            if(theObj.isTerminated)
            {
                // Written as 64 bits, the None index also fills the name-index slot that the
                // parser reads before its check.
                builder.AddBits((long)fileReader.GetHeaderIndex("None"));
            }

            if(theObj.Trail)
            {
                builder.AddRange(new byte[4]);
            }
        }

        public static void Rebuild(List<byte> builder, ReadFile fileReader, SaveObject theData, CoreItem theObj, bool fromStruct)
        {
            List<byte> subBuilder = new List<byte>();
            bool isSubless = false;

            // Inline structs rebuild their own body. Maps rebuild only the sub whose Index matches
            // theData. Any other owner appends the sub of each stat in turn.
            if (fromStruct)
            {
                Construct(theObj, fileReader, subBuilder);
            }
            else if(theObj.GetType() == typeof(MapProperty))
            {
                Construct(theObj.TheSubs.FirstOrDefault(y => y.Index == theData.Index), fileReader, subBuilder);
            }
            else
            {
                for (int x = 0; x < theObj.TheStats.Count; x++)
                {
                    var theSub = theObj.TheSubs.FirstOrDefault(y => y.Index == ((SaveObject)theObj.TheStats[x]).Index);
                    if (theSub == null) // Subless
                    {
                        // A single stat with no sub marks the whole struct as subless, which drops
                        // the header below. The other stats are still written.
                        isSubless = true;
                        continue;
                    }
                    Construct(theSub, fileReader, subBuilder);
                }
            }
            

            // 4.25, this is the game version where the extra flag bit was added. 
            // But for array structs we still do this when 4.25
            // Also for subless structs these aren't present either.
            if ((ReadFile.Version > 412 | fromStruct) & !isSubless & theObj.GetType() != typeof(MapProperty)) // Not 4.25
            {
                // The header is the body length, the flag, the struct type, the 20 Storage bytes
                // and the extra byte. Together these answer the parser's mem_length and mem_flag
                // reads and the inline header that the constructor reads.
                builder.AddBits(subBuilder.Count); // Length of data after ThePropertyName and flags
                builder.AddBits(theData.Flag); // Times this object is called
                builder.AddBits(fromStruct ? ((HeaderDataObject)theData.ValueArray[0]).Value : theObj.SubType);
                builder.AddRange(theObj.Storage);
                builder.ExtraByte(true);
            }

            builder.AddRange(subBuilder);
        }
    }

}
