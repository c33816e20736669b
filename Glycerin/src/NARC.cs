/*
 * Reads a NARC archive and can write its files to disk. The NARC constructor reads three sections
 * in stream order. BTAF yields start and end offsets per file, and BTNF rebuilds the directory
 * tree plus a flat list of named files and hands the root out. GMIF then copies each file's bytes
 * into the tree, walking it when names exist or naming files by FAT index when they don't. NFile
 * and NDirectory form the tree, each node's path is derived from its parents, and Dump writes the
 * files under a root folder after checking that every path stays inside it.
 */
using System;
using System.IO;
using System.Collections.Generic;


namespace Glycerin.Archives
{
    /// <summary>
    /// Starts at index -1. Current gives default(T) whenever the position lies outside the array,
    /// both before the first MoveNext and after the last element.
    /// </summary>
    public class ArrayEnumerator<T> : IEnumerator<T>
    {
        private T[] values;
        private int currentIndex;

        public ArrayEnumerator(ref T[] values)
        {
            if (values == null) { throw new NullReferenceException(); }
            this.values = values;
            currentIndex = -1;
        }

        public T Current
        {
            get { return (currentIndex >= 0 && currentIndex < values.Length) ? values[currentIndex] : default(T); }
        }

        public void Dispose()
        {
            values = null;
            currentIndex = -1;
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            // Stops advancing at values.Length, so calls after the end keep returning false.
            if (currentIndex < values.Length)
                currentIndex++;
            return currentIndex < values.Length;
        }

        public void Reset()
        {
            currentIndex = -1;
        }
    }

    /// <summary>
    /// A NARC is a class that fits all the properties of a .narc file, as used
    /// in NDS games.
    /// 
    /// It is composed of the following chunks:
    /// 1. Header: Always fixed. Basically just containing this is a narc.
    /// 2. BTAF: The FAT. Contains pointers to all the files;
    ///    All file sizes are known. Indicies to all files are known.
    ///    Unfortunately, there are no names here.
    /// 3. BTNF: Optional. The FNT (kind of). Contains a directory structure and file names;
    ///    Sizes of directories are known. Indicies to all files are known. Indicies to file
    ///    names are known.
    /// 4. GMIF: The raw data. Can sometimes be deciphered by evaluating the BTAF.
    /// </summary>
    class NARC : NitroFile
    {
        private BTAF btaf;
        private BTNF btnf;
        private GMIF gmif;
        private NDirectory dirStructure;

        public BTAF BTAF { get { return btaf; } }
        public BTNF BTNF { get { return btnf; } }
        public GMIF GMIF { get { return gmif; } }

        public NDirectory DirStructure { get { return dirStructure; } }

        public NARC(BinaryReader reader) :
            base(reader)
        {
            // The order is required, because GMIF needs both the tree built by BTNF and the FAT
            // from BTAF.
            btaf = new BTAF(reader);
            btnf = new BTNF(reader, out dirStructure);
            //dirStructure is filled up, so it'll be ok here
            gmif = new GMIF(reader, dirStructure, btaf.FAT);

            // Leaves the reader at the GMIF end computed from its header, wherever the last file
            // read stopped.
            reader.BaseStream.Position = gmif.GMIFEnd;
        }



        public void Dump(string rootDir)
        {
            // Named archives dump the flat file list from BTNF. Otherwise the files that GMIF
            // created by FAT index sit directly in the root.
            if( BTNF.Files.Count > 0)
            {
                foreach (NFile file in BTNF.Files)
                {
                    file.Dump(rootDir);
                }
            }
            else
            {
                Console.WriteLine("Archive without filenames.");
                foreach (NFile file in dirStructure.Contents)
                {
                    file.Dump(rootDir);
                }
            }
        }
    }

    /// <summary>
    /// A simple structure that stores file pointers to the files in the NARC
    /// </summary>
    struct BTAF
    {
        private string magicHeader;
        private uint sectionSize;

        private uint numFiles;
        private FATEntry[] fat;

        public string MagicHeader { get { return magicHeader; } }
        public uint SectionSize { get { return sectionSize; } }
        public uint NumFiles { get { return numFiles; } }

        public FATEntry[] FAT { get { return fat; } }


        public BTAF(BinaryReader stream)
        {
            magicHeader = new String(stream.ReadChars(4));
            if (magicHeader != "BTAF")
            {
                // The reported offset is that of the four magic characters just read.
                throw new Exception
                    (
                        String.Format
                            (
                                "Unexpected magic header '{0:s}' at 0x{1:x}. Expected 'BTAF'",
                                magicHeader, stream.BaseStream.Position-4
                            )
                    );
            }
            sectionSize = stream.ReadUInt32();
            numFiles = stream.ReadUInt32();

            // Each entry is two 32-bit values, and numFiles entries follow the count directly.
            fat = new FATEntry[numFiles];
            for (uint i = 0; i < numFiles; i++)
            {
                fat[i] = new FATEntry(stream);
            }
        }
    }

    /// <summary>
    /// A simple wrapper that stores the indices to the beginning
    /// and to the end of an file in the GMIF-section
    /// </summary>
    struct FATEntry
    {
        /// <summary>
        /// Offsets are relative to the start of GMIF's data, which FillFile and FillDirWithFAT add
        /// on.
        /// </summary>
        private long fileStart;
        private long fileEnd;

        public long FileStart { get { return fileStart; } }
        public long FileEnd { get { return fileEnd; } }
        /// <summary>
        /// For example, start 0x20 and end 0x64 give 0x44 bytes.
        /// </summary>
        public long Length { get { return FileEnd - FileStart; } }

        public FATEntry(BinaryReader stream)
        {
            fileStart = stream.ReadUInt32();
            fileEnd = stream.ReadUInt32();
        }
    }

    /// <summary>
    /// This wrapper contains two lists of nodes (dirs & files). Together they form
    /// the file_structure of the NARC.
    /// 
    /// BTNF btnf = ...
    /// NFile byIndex = btnf.Files[4];
    /// 
    /// </summary>
    struct BTNF
    {
        private string magicHeader;
        private uint sectionSize;

        private List<NDirectory> dirs;
        private List<NFile> files;

        public string MagicHeader { get { return magicHeader; } }
        public uint SectionSize { get { return sectionSize; } }

        public List<NDirectory> Dirs { get { return dirs; } }
        public List<NFile> Files { get { return files; } }

        public BTNF(BinaryReader stream, out NDirectory rootDir)
        {
            long startBTNF = stream.BaseStream.Position;

            magicHeader = new String(stream.ReadChars(4));
            if (magicHeader != "BTNF")
            {
                throw new Exception(
                            String.Format
                                (
                                    "Unexpected magic header '{0:s}' at 0x{1:x}. Expected 'BTNF'",
                                    magicHeader, stream.BaseStream.Position-4
                                 )
                           );
            }
            sectionSize = stream.ReadUInt32();
            dirs = new List<NDirectory>();
            files = new List<NFile>();
            
            // Directory content offsets are measured from here, just past the magic and the size.
            long startFileRef = stream.BaseStream.Position;
            dirs.Add(rootDir = new NDirectory(stream, 0));
            // In the root entry, the parent field holds the total number of directories instead of
            // a parent.
            int numDirs = rootDir.ParentNum;
            
            NDirectory nextDir;
            for (int i = 1; i < numDirs; i++)
            {
                // Each entry's parent is looked up in the tree built so far, so parents must be
                // listed before their children. A parent that is not found makes getDirectory
                // return null.
                dirs.Add(nextDir = new NDirectory(stream, i));
                rootDir.getDirectory(nextDir.ParentNum).Add( nextDir );
            }

            for (int i = 0; i < numDirs; i++)
            {
                nextDir = dirs[i];
                stream.BaseStream.Position = startFileRef + nextDir.DirContentsOffset;
                // Each directory listing is a run of entries ended by a zero byte. The top bit of
                // the first byte marks a subdirectory and its low 7 bits give the name length, so
                // 0x85 is a subdirectory with a 5-character name.
                while (true)
                {
                    byte cValue = stream.ReadByte();
                    if (cValue == 0)
                        break;

                    bool isDir = ((cValue & 0x80) > 0);
                    string fileName = new String(stream.ReadChars(cValue & 0x7f));
                    
                    if (isDir)
                    {
                        ushort index = stream.ReadUInt16();
                        // A subdirectory entry carries its directory number in the low 12 bits,
                        // with 0xF in the top nibble.
                        if ((index & 0xf000) != 0xf000)
                        {
                            throw new Exception("Something went wrong. I think...");
                        }

                        NDirectory dirEntry = rootDir.getDirectory(index & 0x0fff);
                        dirEntry.Name = fileName;
                        
                        // Subdirectories were already attached from the main table, so here they
                        // only receive names and must already sit in this directory.
                        if (!nextDir.Contents.Contains(dirEntry))
                        {
                            throw new Exception("I might not get the format then...");
                        }
                        else if(dirEntry.DirNum == 0)
                        {
                            throw new Exception("Apperently the root directory can also have a name...");
                        }
                    }
                    else
                    {
                        // Files are appended in listing order, both to their directory and to the
                        // flat list that Dump uses.
                        NFile file = new NFile(fileName);
                        nextDir.Add( file );
                        files.Add(file);
                    }
                }
            }
            
            // Pads to a 4-byte boundary. The result must land exactly on the section end, except
            // when no files were named, in which case the position simply jumps there.
            while (stream.BaseStream.Position % 4 != 0)
                stream.BaseStream.Position += 1;

            if (files.Count == 0)
            {
                stream.BaseStream.Position = startBTNF + SectionSize;
            }
            if (stream.BaseStream.Position != startBTNF + sectionSize)
            {
                throw new Exception("We forgot something...");
            }

        }
    }

    /// <summary>
    /// This struct is a wrapper for the GMIF section.
    /// If you have built the BTNF-structure, filling up this section
    /// is quite easy, that work is done in the constructor.
    /// </summary>
    struct GMIF
    {
        private long gmifStart;
        private string magicHeader;
        private uint sectionSize;

        /// <summary>
        /// gmifStart lies 8 bytes into the section, after the magic and the size. For example,
        /// gmifStart 0x100 with size 0x408 gives an end of 0x500.
        /// </summary>
        public long GMIFEnd { get { return gmifStart - 8 + sectionSize; } }
        public string MagicHeader { get { return magicHeader; } }
        public uint SectionSize { get { return sectionSize; } }

        public GMIF(BinaryReader stream, NDirectory rootDir, FATEntry[] fat)
        {
            magicHeader = new String(stream.ReadChars(4));
            if (magicHeader != "GMIF")
            {
                throw new Exception(
                            String.Format
                                (
                                    "Unexpected magic header '{0:s}' at 0x{1:x}. Expected 'GMIF'",
                                    magicHeader, stream.BaseStream.Position - 4
                                )
                            );
            }
            sectionSize = stream.ReadUInt32();
            gmifStart = stream.BaseStream.Position;

            // A root with contents means BTNF supplied names. Otherwise files are created from the
            // FAT alone.
            if(rootDir.Contents.Count > 0)
                FillDir(rootDir, fat, stream);
            else
            {
                FillDirWithFAT(rootDir, fat, stream);
            }
        }

        private void FillDirWithFAT(NDirectory dir, FATEntry[] fat, BinaryReader stream)
        {
            for(int i = 0; i < fat.Length; i++)
            {
                stream.BaseStream.Position = gmifStart + fat[i].FileStart;
                string filename = new string(stream.ReadChars(4));
                // Steps back so the data read below begins at the file start.
                stream.BaseStream.Position -= 4;

                string extension = "";
                for(int j = 0; j < 4; j++)
                {
                    if(!isValidExtChar(filename[j]))
                        break;
                    extension += filename[j];
                }
                if(extension.Length == 0)
                    extension = "dat";

                // A name is the FAT index padded to the digit count of the file total, plus up to
                // four leading letters or digits of the data. With 12 files, index 3 starting with
                // NCLR becomes 03.NCLR, and one starting with other bytes becomes 03.dat.
                string name = string.Format("{0:d" + ("" + fat.Length).Length + "}.{1}", i, extension);

                NFile file = new NFile(name);
                dir.Add(file);
                file.Data = stream.ReadBytes((int)fat[i].Length);
            }
        }

        private bool isValidExtChar(char c)
        {
            // Accepts ASCII letters and the digits 0 to 9.
            return ( c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '1' && c <= '9' || c == '0' );
        }

        private void FillDir(NDirectory dir, FATEntry[] fat, BinaryReader stream)
        {
            // Files of one directory occupy consecutive FAT slots starting at the directory's own
            // first index. Each subdirectory counts from its own index when recursed into.
            int i = dir.IdxFirstFilePosInFAT;
            foreach (NFile file in dir.Contents)
            {
                if (file is NDirectory)
                {
                    FillDir(file as NDirectory, fat, stream);
                }
                else
                {
                    FillFile(file, fat[i++], stream);
                }
            }
        }
        private void FillFile(NFile file, FATEntry fatentry, BinaryReader stream)
        {
            stream.BaseStream.Position = fatentry.FileStart + gmifStart;
            file.Data = stream.ReadBytes((int)fatentry.Length);
        }
    }


    /// <summary>
    /// Named just "NFile" not to confuse it with the file classes.
    /// A nitro file of the BTNF section of the NARC. Its parent is always a node, and when
    /// it is also a subdir, the its children are the files in that directory.
    /// </summary>
    class NFile
    {
        private string name = "";
        private NDirectory parent;
        private byte[] data;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public NFile()
        { }

        public NFile(string name)
        {
            this.name = name;
        }

        public NDirectory Parent
        {
            get { return parent; }
            set
            {
                // Parent can be set once. Setting it again to the same directory is allowed, and
                // any other directory throws.
                if(parent == null)
                    parent = value;
                else 
                {
                    if(parent != value)
                    {
                        throw new Exception("A File cannot have two parent directories");
                    }
                }
            }
        }

        public void Dump(string rootDir)
        {
            if (this is NDirectory)
            {
                throw new Exception("Will not dump directories. dump the files instead");
            }
            
            // Both the directory path and the file path are checked before anything is created.
            EnsureWithinRoot(rootDir, Parent.Path);
            EnsureWithinRoot(rootDir, Path);

            Parent.Create(rootDir);
            
            // Path starts with a slash and is appended directly, so a file a.bin in sub is written
            // to rootDir + /sub/a.bin.
            BinaryWriter output = new BinaryWriter(File.Create(rootDir + Path));
            output.Write(data);
            output.Flush();
            output.Close();
        }

        private static void EnsureWithinRoot(string rootDir, string relativePath)
        {
            // Both paths are resolved in full and given a trailing separator, so the target must
            // start with the root folder itself. The root's own empty path passes, while /../x
            // resolves outside and throws. Case is ignored in the comparison.
            string separator = System.IO.Path.DirectorySeparatorChar.ToString();
            string basePath = System.IO.Path.GetFullPath(rootDir + "/");
            if (!basePath.EndsWith(separator))
                basePath += separator;
            string target = System.IO.Path.GetFullPath(rootDir + relativePath + "/");
            if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("File path '" + relativePath + "' points outside of the output directory");
            }
        }

        public string Path
        {
            get
            {
                // The root has no parent and an empty name, so its path is empty and every child's
                // path starts with a slash.
                return (Parent != null) ? (Parent.Path +"/"+ Name) : Name;
            }
        }
    }

    class NDirectory : NFile
    {
        private int dirNum;
        private uint dirContentsOffset; //pointer into the file refs

        private int idxFirstFilePosInFAT;

        private int parentNum;

        private List<NFile> contents;

        public int DirNum
        {
            get
            {
                return dirNum;
            }
        }

        public uint DirContentsOffset
        {
            get
            {
                return dirContentsOffset;
            }
        }

        public int IdxFirstFilePosInFAT
        {
            get
            {
                return idxFirstFilePosInFAT;
            }
        }

        public int ParentNum
        {
            get
            {
                return parentNum;
            }
        }

        public List<NFile> Contents
        {
            get
            {
                return contents;
            }
        }


        public void Add(NFile file)
        {
            contents.Add(file);
            file.Parent = this;
        }

        /// <summary>
        /// Reads one 8-byte main-table entry: the content offset, the first FAT index and the
        /// parent number. The high nibble of the parent number is stripped, so 0xF003 becomes 3,
        /// while values below 0x1000 stay unchanged.
        /// </summary>
        public NDirectory(BinaryReader stream, int num)
        {
            dirContentsOffset = stream.ReadUInt32();
            idxFirstFilePosInFAT = stream.ReadUInt16();
            parentNum = stream.ReadUInt16();
            if ((parentNum & 0xf000) > 0)
                parentNum &= 0x0fff;

            contents = new List<NFile>();
            dirNum = num;
        }

        /// <summary>
        /// Searches depth-first from this node by directory number and returns null when no match
        /// is found.
        /// </summary>
        public NDirectory getDirectory(int num)
        {
            if (dirNum == num)
                return this;

            NDirectory ret = null;
            for (int i = 0; i < contents.Count && ret == null;i++ )
            {
                if (contents[i] is NDirectory)
                {
                    ret = (contents[i] as NDirectory).getDirectory(num);
                }
            }
            return ret;
        }

        public void Create(string rootDir)
        {
            // CreateDirectory also makes any missing parent directories.
            if(!Directory.Exists(rootDir + Path))
                Directory.CreateDirectory(rootDir + Path);
        }
    }
}
