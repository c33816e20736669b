using System.IO;
 
namespace Glycerin {
    /// <summary>
    /// Base for files that start with a 16-byte header: 4-char magic, version stamp, file size,
    /// header size and section count, read in that order.
    /// </summary>
    public abstract class NitroFile {
        //all nitro formats have a header with those values at that position.
        //so this is a nice start to parse those.
 
        private string magicHeader;
        public string MagicHeader {
            get { return magicHeader; }
        }
        private uint versionStamp;
        public uint VersionStamp {
            get { return versionStamp; }
        }
        private uint fileSize;
        public uint FileSize {
            get { return fileSize; }
        }
        private ushort headerSize;
        public uint HeaderSize {
            get { return headerSize; }
        }
        private ushort numSections;
        public uint SectionCount {
            get { return numSections; }
        }
 
        /// <summary>
        /// Reads the header first, then fails with InvalidDataException when the magic differs from
        /// requiredMagic.
        /// </summary>
        protected NitroFile(BinaryReader reader, string requiredMagic) : this(reader) {
            Utils.AssertIDE(magicHeader==requiredMagic, "Required Magic Header '{0:s}' not found. ('{1:s}')",
                requiredMagic, magicHeader);
        }
 
        protected NitroFile(BinaryReader reader) {
            magicHeader= (new string(reader.ReadChars(4)));
            versionStamp = reader.ReadUInt32();
            fileSize = reader.ReadUInt32();
            headerSize = reader.ReadUInt16();
            numSections = reader.ReadUInt16();
 
            // Every header must declare size 0x10; any other value throws, so the reader is always
            // left just past the header.
            Utils.AssertIDE(HeaderSize ==0x10, "Nitro file header size should be 0x10, but is 0x{0:x}", HeaderSize);
            //looks funny but is just a handful of checks on the validity the header...
        }
    }
}
