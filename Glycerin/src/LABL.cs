/*
 * Reads a label section as a table of 32-bit string offsets followed by zero-terminated strings,
 * then seeks to the section's end.
 */
using System.IO;

namespace Glycerin
{
    using System.Collections.Generic;

    public class LABL : NitroSection
    {
        private string[] names;

        public string this[int index]
        {
            get { return names[index]; }
        }

        public int Count
        {
            get { return names.Length; }
        }

        public LABL(BinaryReader reader) : base(reader, "LBAL")
        {
            long sectionStart = reader.BaseStream.Position - 8;

            List<uint> stringOffsets = new List<uint>();
            // The table has no count. Reading stops at the first word that is not below
            // SectionSize, and that word is taken as the start of the string data. Stepping back
            // four bytes makes that position the base for every offset.
            for (uint first = reader.ReadUInt32(); first < this.SectionSize; first = reader.ReadUInt32())
                stringOffsets.Add(first);
            reader.BaseStream.Position -= 4;

            names = new string[stringOffsets.Count];
            long offsetBase = reader.BaseStream.Position;
            for (int i = 0; i < this.names.Length; ++i)
            {
                reader.BaseStream.Position = offsetBase + stringOffsets[i];
                this.names[i] = Utils.Read0TerminatedString(reader);
            }

            reader.BaseStream.Position = sectionStart + SectionSize;
        }

        public override string ToString()
        {
            string result = "LABL: " + names.Length + " labels;\n";
            foreach (string n in names)
                result += n + ", ";
            return result;
        }
    }
}
