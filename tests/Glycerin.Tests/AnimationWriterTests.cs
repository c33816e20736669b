/*
 * Writes small one-colour or noise bitmaps through APngWriter and AGifWriter into memory streams.
 * The output is then checked either by counting ASCII chunk names in the raw bytes or by decoding
 * it with ImageSharp and reading frames, delays and pixels back.
 */
using System.Drawing;
using System.IO;
using System.Text;
using Glycerin.IO.Graphics2D;
using static SixLabors.ImageSharp.MetadataExtensions;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Glycerin.Tests
{
    public class AnimationWriterTests
    {
        static Bitmap Frame(Color color)
        {
            Bitmap bmp = new Bitmap(4, 4);
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    bmp.SetPixel(x, y, color);
            return bmp;
        }

        /// <summary>
        /// Counts every place, overlaps included, where the chunk name occurs in the bytes read as
        /// ASCII; bytes above 127 become '?', so four-letter names still match.
        /// </summary>
        static int Count(byte[] data, string chunk)
        {
            int count = 0;
            string text = Encoding.ASCII.GetString(data);
            for (int i = text.IndexOf(chunk); i >= 0; i = text.IndexOf(chunk, i + 1)) count++;
            return count;
        }

        [Fact]
        public void APngWriterWritesOneFrameControlAFrame()
        {
            MemoryStream output = new MemoryStream();
            APngWriter writer = new APngWriter(output, 3, 0);
            writer.WriteFrame(Frame(Color.Red), 48);
            writer.WriteFrame(Frame(Color.Blue), 16);
            writer.WriteFrame(Frame(Color.Red), 32);
            writer.Close();
            byte[] png = output.ToArray();

            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);
            Assert.Equal(1, Count(png, "acTL"));
            // The acTL type is followed by a 4-byte big-endian frame count, so the byte 7 past the
            // type's start is the count's low byte.
            Assert.Equal(3, png[Encoding.ASCII.GetString(png).IndexOf("acTL") + 7]);
            Assert.Equal(3, Count(png, "fcTL"));
            // The first frame's data goes in IDAT and each later frame's in fdAT, here one chunk
            // each.
            Assert.Equal(1, Count(png, "IDAT"));
            Assert.Equal(2, Count(png, "fdAT"));
            // IEND has no data, so its type sits 8 bytes from the end, just before its 4-byte CRC.
            Assert.Equal("IEND", Encoding.ASCII.GetString(png, png.Length - 8, 4));
        }

        [Fact]
        public void APngWriterKeepsEveryDataChunkOfALargeFrame()
        {
            Bitmap Noise(int seed)
            {
                System.Random random = new System.Random(seed);
                Bitmap bmp = new Bitmap(64, 64);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(255, random.Next(256), random.Next(256), random.Next(256)));
                return bmp;
            }
            using Bitmap first = Noise(1), second = Noise(2);
            MemoryStream own = new MemoryStream();
            second.Save(own, System.Drawing.Imaging.ImageFormat.Png);
            // Random pixels barely compress, so System.Drawing's own PNG of the second frame
            // spreads its data over more than one IDAT; the writer must give that frame as many
            // fdAT chunks.
            int chunks = Count(own.ToArray(), "IDAT");
            Assert.True(chunks > 1);

            MemoryStream output = new MemoryStream();
            APngWriter writer = new APngWriter(output, 2, 0);
            writer.WriteFrame(first, 16);
            writer.WriteFrame(second, 16);
            writer.Close();
            Assert.Equal(chunks, Count(output.ToArray(), "fdAT"));
            using var png = SixLabors.ImageSharp.Image.Load<Rgba32>(output.ToArray());
            Color last = first.GetPixel(63, 63);
            // The decoded image is compared with the first frame; its last pixel checks that none
            // of that frame's data chunks was lost.
            Assert.Equal(new Rgba32(last.R, last.G, last.B, 255), png[63, 63]);
        }

        [Fact]
        public void APngWriterHoldsToItsFrameCount()
        {
            APngWriter writer = new APngWriter(new MemoryStream(), 1, 0);
            writer.WriteFrame(Frame(Color.Red), 16);
            // A frame past the count given to the constructor throws, and so does closing before
            // the count is reached.
            Assert.Throws<IOException>(() => writer.WriteFrame(Frame(Color.Red), 16));
            Assert.Throws<IOException>(() => new APngWriter(new MemoryStream(), 2, 0).Close());
        }

        [Fact]
        public void AGifWriterWritesAGifThatReadsBackWithItsFramesAndDelays()
        {
            Bitmap first = Frame(Color.Red);
            // The three-argument FromArgb gives opaque green, yet both this pixel and the fully
            // transparent one below are expected to read back with alpha 0.
            first.SetPixel(1, 1, Color.FromArgb(0, 0xFF, 0));
            first.SetPixel(2, 2, Color.FromArgb(0, 0, 0, 0));
            MemoryStream output = new MemoryStream();
            AGifWriter writer = new AGifWriter(output);
            writer.WriteFrame(first, 48);
            writer.WriteFrame(Frame(Color.Blue), 320);
            writer.Close();

            using var gif = SixLabors.ImageSharp.Image.Load<Rgba32>(output.ToArray());
            Assert.Equal(2, gif.Frames.Count);
            // A repeat count of 0 loops for ever. GIF delays are in hundredths of a second, so 48
            // ms reads back as 4 and 320 ms as 32.
            Assert.Equal(0, gif.Metadata.GetGifMetadata().RepeatCount);
            Assert.Equal(4, gif.Frames[0].Metadata.GetGifMetadata().FrameDelay);
            Assert.Equal(32, gif.Frames[1].Metadata.GetGifMetadata().FrameDelay);
            Assert.Equal(new Rgba32(255, 0, 0, 255), gif.Frames[0][0, 0]);
            Assert.Equal(0, gif.Frames[0][1, 1].A);
            Assert.Equal(0, gif.Frames[0][2, 2].A);
            Assert.Equal(new Rgba32(0, 0, 255, 255), gif.Frames[1][3, 3]);
        }
    }
}
