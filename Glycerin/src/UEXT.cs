/*
 * Reads one 32-bit value, then seeks to the section's end, measured from eight bytes before the
 * position just after its header.
 */
using System.IO;

namespace Glycerin
{
    public class UEXT : NitroSection
    {
        private uint value;

        public uint Value
        {
            get { return value; }
        }

        public UEXT(BinaryReader reader) : base(reader, "TXEU")
        {
            long sectionStart = reader.BaseStream.Position - 8;
            value = reader.ReadUInt32();
            reader.BaseStream.Position = sectionStart + SectionSize;
        }
    }
}
