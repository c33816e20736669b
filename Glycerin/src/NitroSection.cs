using System.IO;
 
namespace Glycerin {
    /// <summary>
    /// Base class for Nitro Sections, formated [name][length][data]
    /// In every Nitro file sits a sequence of sections.
    /// </summary>
    public abstract class NitroSection {
        private string magicHeader;
        public string MagicHeader {
            get { return magicHeader; }
        }
        private uint sectionSize;
        public uint SectionSize {
            get { return sectionSize; }
        }
 
        /// <summary>
        /// A wrong magic here throws AssertionFailedException, not InvalidDataException, which is
        /// what lets callers catch it and try another section type.
        /// </summary>
        protected NitroSection(BinaryReader reader, string requiredMagic) : this(reader) {
            Utils.Assert(magicHeader==requiredMagic, "Required Magic Header '{0:s}' not found. ('{1:s}')",
                requiredMagic, magicHeader);
        }
 
        /// <summary>
        /// Sections are [4-char magic][uint32 size]; the size counts these 8 header bytes, which is
        /// why parsers subtract 8 to find the section start.
        /// </summary>
        protected NitroSection(BinaryReader reader) {
            magicHeader = (new string(reader.ReadChars(4)));
            sectionSize = reader.ReadUInt32();
        }
    }
}
