using System;
using System.IO;
using Glycerin.Graphics2D;
 
namespace Glycerin.IO.Graphics2D {
    /// <summary>
    /// This writes NCGR files. It doesn't check dimensions or anything for integrity, however,
    /// as the data you pass in due to constructing an NCGR may be unholy.
    /// But Stream.Write's mechanism will throw exceptions, if anyone cares.
    /// </summary>
    public static class NCGRWriter {
        public static void WriteNCGR(Stream output, NCGR ncgr) {
            if (output == null)
                throw new ArgumentNullException("output", "The stream to write to must exist.");
            if (ncgr == null)
                throw new ArgumentNullException("ncgr", "The NCGR to write must exist.");
            if (!output.CanWrite)
                throw new ArgumentException("The stream to write to must be available for writing.", "output");

            BinaryWriter bw = new BinaryWriter(output);
            // Positions are measured from here so the writer works at any stream offset.
            long headerStart = output.Position;
            //general section
            string magic = ncgr.MagicHeader;
            for (int i = 0; i < 4; i++)
                bw.Write((byte)magic[i]);
            bw.Write(ncgr.VersionStamp);
            // File size is the 16-byte header plus both section sizes, taken as stored rather than
            // recomputed from the data.
            uint nitroSize = 16 + ncgr.Char.SectionSize;
            if (ncgr.Cpos != null)
                nitroSize += ncgr.Cpos.SectionSize;
            bw.Write(nitroSize);
            bw.Write((ushort)16);
            if (ncgr.Cpos == null)
                bw.Write((ushort)1);
            else bw.Write((ushort)2);

            //char section
            long charStart = output.Position;
            string charMagic = ncgr.Char.MagicHeader;
            for (int i = 0; i < 4; i++)
                bw.Write((byte)charMagic[i]);

            bw.Write(ncgr.Char.SectionSize);
            bw.Write((short)ncgr.Char.Height);
            bw.Write((short)ncgr.Char.Width);
            bw.Write(ncgr.Char.ColorDepth);
            bw.Write(ncgr.Char.Unknown1);//uint
            bw.Write(ncgr.Char.Unknown2);//uint
            bw.Write(ncgr.Char.Unknown3);//uint
            //-----Attention-----
            byte[] data = (byte[])ncgr.Char.Data.Clone();
            int dataSize = data.Length;
            // If 4bits per pixel, data will be half as long in the NCGR file unless color != i/16
            if (ncgr.Char.ColorDepth == 3) {
                dataSize /= 2;
                for (int i = 0; i < dataSize; i++) {
                    data[i] = (byte)((data[2*i] & 15) | (data[2*i+1] & 15) << 4);
                }
            }
            bw.Write(dataSize);
            bw.Write((uint)24); //header size
            bw.Write(data,0,dataSize);
            // Pads with zeros up to the declared section size; if more was written than declared,
            // the count is negative and nothing is added.
            long toWrite = ncgr.Char.SectionSize - (output.Position - charStart);
            for (int i = 0; i < toWrite; i++) bw.Write((byte)0);

            //CPOS?
            if (ncgr.Cpos != null) {
                long cposStart = output.Position;
                string cposMagic = ncgr.Cpos.MagicHeader;
                for (int i = 0; i < 4; i++)
                    bw.Write((byte)cposMagic[i]);
                bw.Write(ncgr.Cpos.SectionSize);
                bw.Write(ncgr.Cpos.Value1);
                bw.Write(ncgr.Cpos.Value2);
                bw.Write(ncgr.Cpos.Value3);
                bw.Write(ncgr.Cpos.Value4);
                long toWritec = ncgr.Cpos.SectionSize - (output.Position - cposStart);
                for (int i = 0; i < toWritec; i++) bw.Write((byte)0);
            }


            //just fill it in
            long size = ncgr.FileSize - (output.Position - headerStart);
            for (int i = 0; i < size; i++)
                bw.Write((byte)0);
            bw.Flush();
        }
    }
}
