/*
 * Builds the bytes of small Nitro files in memory: a 16-byte header, then sections, each built by
 * a BinaryWriter action. It also wraps those bytes in Glycerin's NCLR, NCGR, NCER, NANR and NMCR
 * readers for the tests. The fixed numbers written are byte counts derived from the layouts below.
 * The assembly attribute turns off parallel test runs, since one test swaps Console.Out and
 * Logger.printConsole, which are static state. Index and Row turn painted pixels back into
 * comparable values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Glycerin.Graphics2D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Glycerin.Tests
{
    /// <summary>
    /// Writes small Nitro files in memory, as the DS stores them.
    /// </summary>
    static class Files
    {
        /// <summary>
        /// Runs the write action on a BinaryWriter over a fresh MemoryStream; the Flush before
        /// ToArray ensures buffered bytes reach the array. BinaryWriter writes little-endian, which
        /// the helpers below rely on.
        /// </summary>
        public static byte[] Bytes(Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            write(w);
            w.Flush();
            return ms.ToArray();
        }

        public static BinaryReader Reader(byte[] data)
        {
            return new BinaryReader(new MemoryStream(data));
        }

        /// <summary>
        /// Wraps sections in the 16-byte Nitro header: the four magic characters, one uint whose
        /// little-endian bytes are FF FE 00 01, the total size, the header size 16 and the section
        /// count. Two sections of 24 and 40 bytes give a size of 80. The chars go through
        /// BinaryWriter's UTF-8 encoding, so ASCII magic takes one byte a character.
        /// </summary>
        public static byte[] Nitro(string magic, params byte[][] sections)
        {
            return Bytes(w =>
            {
                w.Write(magic.ToCharArray());
                w.Write(0x0100FEFFu);
                w.Write((uint)(16 + sections.Sum(s => s.Length)));
                w.Write((ushort)16);
                w.Write((ushort)sections.Length);
                foreach (byte[] s in sections) w.Write(s);
            });
        }

        /// <summary>
        /// The section size counts its own 8 header bytes, so a 12-byte body gives 20.
        /// </summary>
        public static byte[] Section(string magic, Action<BinaryWriter> body)
        {
            byte[] content = Bytes(body);
            return Bytes(w =>
            {
                w.Write(magic.ToCharArray());
                w.Write((uint)(8 + content.Length));
                w.Write(content);
            });
        }

        /// <summary>Colour i of the test palettes: a distinct BGR555 value.</summary>
        public static ushort Bgr(int i)
        {
            // 37 is odd and so shares no factor with 0x8000, so i = 0..32767 give 32768 different
            // values: 0 gives 5, 1 gives 42, 2 gives 79.
            return (ushort)((i * 37 + 5) & 0x7FFF);
        }

        public static byte[] NclrBytes(int colorCount, ushort colorDepth = 3, bool pcmp = false)
        {
            byte[] pltt = Section("TTLP", w =>
            {
                w.Write(colorDepth);
                w.Write((ushort)0);
                w.Write(0u);
                // The data size is in bytes, two per BGR555 colour.
                w.Write((uint)(colorCount * 2));
                // 16 is the number of body bytes before the colours: 2 + 2 + 4 + 4 + 4.
                w.Write(16u);
                for (int i = 0; i < colorCount; i++) w.Write(Bgr(i));
            });
            // The PMCP section is added only on request, as a second section after TTLP.
            if (!pcmp) return Nitro("RLCN", pltt);
            byte[] pcmpSection = Section("PMCP", w =>
            {
                w.Write((ushort)2);
                w.Write((ushort)0xBEEF);
                w.Write(8u);
                w.Write((ushort)0);
                w.Write((ushort)1);
            });
            return Nitro("RLCN", pltt, pcmpSection);
        }

        public static NCLR Nclr(int colorCount = 32, ushort colorDepth = 3)
        {
            return new NCLR(Reader(NclrBytes(colorCount, colorDepth)));
        }

        /// <summary>
        /// A CHAR of widthTiles x heightTiles from one palette index a pixel, in stored order;
        /// 4bpp (depth 3) packs two pixels a byte, low nibble first.
        /// </summary>
        public static byte[] NcgrBytes(byte[] pixels, int widthTiles, int heightTiles, int depth = 3, uint unknown3 = 0)
        {
            // At depth 4 each pixel keeps its own byte; otherwise pairs are packed low nibble
            // first, so pixels 1 and 2 become 0x21. Only indices below 16 fit, and an odd trailing
            // pixel is dropped by the integer halving.
            byte[] data = depth == 4 ? pixels
                : Enumerable.Range(0, pixels.Length / 2).Select(i => (byte)(pixels[2 * i] | pixels[2 * i + 1] << 4)).ToArray();
            return Nitro("RGCN", Section("RAHC", w =>
            {
                // Height comes before width, both in tiles.
                w.Write((short)heightTiles);
                w.Write((short)widthTiles);
                w.Write(depth);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write(unknown3);
                w.Write(data.Length);
                // 0x18 = 24 is the number of body bytes before the pixel data: 2 + 2 + 4 + 2 + 2 +
                // 4 + 4 + 4.
                w.Write(0x18u);
                w.Write(data);
            }));
        }

        public static NCGR Ncgr(byte[] pixels, int widthTiles, int heightTiles, int depth = 3, uint unknown3 = 0)
        {
            return new NCGR(Reader(NcgrBytes(pixels, widthTiles, heightTiles, depth, unknown3)));
        }

        /// <summary>Tiles of 8x8 pixels, tile t filled with the index fill(t, x, y).</summary>
        public static byte[] Tiles(int count, Func<int, int, int, int> fill)
        {
            // Tiles follow one another, each in rows of 8, so pixel (x, y) of tile t is at t * 64
            // + y * 8 + x; pixel (2,3) of tile 1 is at 90.
            byte[] pixels = new byte[count * 64];
            for (int t = 0; t < count; t++)
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        pixels[t * 64 + y * 8 + x] = (byte)fill(t, x, y);
            return pixels;
        }

        public static byte[] NscrBytes(int width, int height, ushort screenSize, params ushort[] entries)
        {
            return Nitro("RCSN", Section("NRCS", w =>
            {
                w.Write((ushort)width);
                w.Write((ushort)height);
                w.Write(screenSize);
                w.Write((ushort)0);
                // The entry count is written as a byte length, two bytes per ushort entry.
                w.Write((uint)(entries.Length * 2));
                foreach (ushort e in entries) w.Write(e);
            }));
        }

        /// <summary>The three attributes of an OAM. shape 0 square, 1 wide, 2 tall.</summary>
        public static ushort[] Oam(int x, int y, int shape, int size, int tile, int palette = 0,
            bool flipH = false, bool flipV = false, bool doubleSize = false, bool colors256 = false)
        {
            // Negative positions keep their low bits as two's complement: y = -8 is 0xF8 in 8 bits
            // and x = -4 is 0x1FC in 9 bits. Double size sets bits 8 and 9 of the first attribute,
            // the flips set bits 12 and 13 of the second, and shape and size take the top two
            // bits. The tile is not masked, so values from 4096 up would reach the palette bits.
            int a0 = (y & 0xFF) | (doubleSize ? 0x300 : 0) | (colors256 ? 0x2000 : 0) | shape << 14;
            int a1 = (x & 0x1FF) | (flipH ? 0x1000 : 0) | (flipV ? 0x2000 : 0) | size << 14;
            int a2 = tile | palette << 12;
            return new[] { (ushort)a0, (ushort)a1, (ushort)a2 };
        }

        public static byte[] Labl(params string[] names)
        {
            return Section("LBAL", w =>
            {
                // Each name gets a uint offset into the name block that follows, counting its
                // terminating zero: "cell0" and "cell1" give 0 and 6.
                int offset = 0;
                foreach (string n in names)
                {
                    w.Write((uint)offset);
                    offset += n.Length + 1;
                }
                foreach (string n in names)
                {
                    w.Write(n.ToCharArray());
                    w.Write((byte)0);
                }
            });
        }

        /// <summary>
        /// A CEBK of the given cells, each a list of OAMs; partitions as (start, length) pairs,
        /// or none.
        /// </summary>
        public static byte[] Cebk(ushort[][][] cells, int flags = 0, int[][] partitions = null, uint ucat = 0)
        {
            return Section("KBEC", w =>
            {
                w.Write((short)cells.Length);
                w.Write((short)0);
                // 24 is the number of body bytes before the cell table: 2 + 2 + 4 + 4 + 4 + 4 + 4.
                w.Write(24u);
                w.Write(flags);
                int oamBytes = cells.Sum(c => c.Length) * 6;
                // The partition block, when present, follows the 8-byte cell entries and the
                // 6-byte OAMs; 0 marks none. Cells of 4 OAMs and 1 OAM put it at 24 + 16 + 30 =
                // 70.
                w.Write(partitions == null ? 0u : (uint)(24 + cells.Length * 8 + oamBytes));
                w.Write(0u);
                w.Write(ucat);
                int offset = 0;
                foreach (ushort[][] cell in cells)
                {
                    w.Write((ushort)cell.Length);
                    w.Write((ushort)0);
                    // Each cell's offset points into the OAM block, at 6 bytes an OAM.
                    w.Write((uint)offset);
                    offset += cell.Length * 6;
                }
                foreach (ushort[][] cell in cells)
                    foreach (ushort[] oam in cell)
                        foreach (ushort a in oam) w.Write(a);
                if (partitions == null) return;
                w.Write(0u);
                // The (start, length) pairs begin right after these two words, 8 bytes into the
                // block.
                w.Write(8u);
                foreach (int[] p in partitions)
                {
                    w.Write(p[0]);
                    w.Write(p[1]);
                }
            });
        }

        public static NCER Ncer(params ushort[][][] cells)
        {
            return new NCER(Reader(Nitro("RECN", Cebk(cells))));
        }

        /// <summary>
        /// An ABNK; each animation is a list of frames (cell or mapping index, delay, x, y),
        /// written as frame data of the given type (0 ignores x and y).
        /// </summary>
        public static byte[] Abnk(int dataType, params int[][][] animations)
        {
            return Section("KNBA", w =>
            {
                int frameCount = animations.Sum(a => a.Length);
                // Frame data take 4 bytes at type 0 (index and a zero), 16 at type 1 and 8 at type
                // 2, matching what is written below.
                int frameSize = dataType == 0 ? 4 : dataType == 1 ? 16 : 8;
                w.Write((ushort)animations.Length);
                w.Write((ushort)frameCount);
                w.Write(16u);
                // Offsets from the body start: the animation table at 16, the 8-byte frame records
                // after 16 bytes an animation, and the frame data after the records.
                w.Write((uint)(16 + animations.Length * 16));
                w.Write((uint)(16 + animations.Length * 16 + frameCount * 8));
                int first = 0;
                foreach (int[][] anim in animations)
                {
                    w.Write(anim.Length);
                    w.Write((ushort)dataType);
                    w.Write((ushort)1);
                    w.Write(1u);
                    // An animation points at its first frame record by byte offset, 8 bytes a
                    // record; each frame record points into the data by its index times frameSize.
                    w.Write((uint)(first * 8));
                    first += anim.Length;
                }
                int index = 0;
                foreach (int[][] anim in animations)
                    foreach (int[] frame in anim)
                    {
                        w.Write((uint)(index++ * frameSize));
                        w.Write((ushort)frame[1]);
                        w.Write((ushort)0xBEEF);
                    }
                foreach (int[][] anim in animations)
                    foreach (int[] frame in anim)
                    {
                        w.Write((ushort)frame[0]);
                        if (dataType == 0)
                            w.Write((ushort)0);
                        else if (dataType == 1)
                        {
                            w.Write((ushort)0);
                            // A 0x1000 word is 1.0 in the Q4.12 form the MultiplyV16 test uses.
                            w.Write(0x1000u);
                            w.Write(0x1000u);
                        }
                        else
                            w.Write((ushort)0xBEEF);
                        // Frames need x and y (items 2 and 3) only for types other than 0, so type
                        // 0 frames can be bare pairs of index and delay.
                        if (dataType != 0)
                        {
                            w.Write((short)frame[2]);
                            w.Write((short)frame[3]);
                        }
                    }
            });
        }

        public static NANR Nanr(int dataType, params int[][][] animations)
        {
            return new NANR(Reader(Nitro("RNAN", Abnk(dataType, animations))));
        }

        /// <summary>An NMCR; each mapping is a list of parts (animation index, x, y).</summary>
        public static NMCR Nmcr(params int[][][] mappings)
        {
            return new NMCR(Reader(Nitro("RCMN", Section("KBCM", w =>
            {
                w.Write((ushort)mappings.Length);
                w.Write((ushort)0xBEEF);
                // 20 is the number of body bytes before the mapping table: 2 + 2 + 4 + 4 + 4 + 4;
                // parts start after 8 bytes of table a mapping.
                w.Write(20u);
                w.Write((uint)(20 + mappings.Length * 8));
                w.Write(0u);
                w.Write(0u);
                int offset = 0;
                foreach (int[][] map in mappings)
                {
                    w.Write((ushort)map.Length);
                    w.Write((ushort)map.Length);
                    w.Write((uint)offset);
                    // Parts are 8 bytes each: animation index, signed x and y, and two single
                    // bytes.
                    offset += map.Length * 8;
                }
                foreach (int[][] map in mappings)
                    foreach (int[] part in map)
                    {
                        w.Write((ushort)part[0]);
                        w.Write((short)part[1]);
                        w.Write((short)part[2]);
                        w.Write((byte)0x20);
                        w.Write((byte)0);
                    }
            }))));
        }

        /// <summary>ARGB of each pixel of a row, for comparing with palette colours.</summary>
        public static int[] Row(Bitmap bitmap, int y)
        {
            return Enumerable.Range(0, bitmap.Width).Select(x => bitmap.GetPixel(x, y).ToArgb()).ToArray();
        }

        /// <summary>The palette index whose colour a pixel has, -1 if none, 0 if transparent.</summary>
        public static int Index(Bitmap bitmap, int x, int y, NCLR nclr)
        {
            int argb = bitmap.GetPixel(x, y).ToArgb();
            // Transparent pixels read ARGB 0, so they return 0 just as colour 0 does; callers who
            // must tell them apart compare ARGB themselves. -1 means no palette colour matched.
            if (argb == 0) return 0;
            for (int i = 0; i < nclr.Pltt.ColorCount; i++)
                if (nclr.Pltt[i] == argb) return i;
            return -1;
        }
    }
}
