// Stands in for the NGif library: the members of its AnimatedGifEncoder that Glycerin's
// AGifWriter calls. The GIF itself is encoded by SixLabors.ImageSharp.
using System.Drawing.Imaging;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;

namespace NGif
{
    public class AnimatedGifEncoder
    {
        private Stream output;
        private Image<Rgba32> animation;
        private System.Drawing.Color? transparent;
        private int delay; // milliseconds
        private int repeat = -1;
        private int quality = 10; // ImageSharp's GIF encoder has no quality setting

        public void Start(Stream os)
        {
            output = os;
        }

        public void SetQuality(int quality)
        {
            this.quality = quality;
        }

        public void SetTransparent(System.Drawing.Color color)
        {
            transparent = color;
        }

        /// <summary>
        /// 0 loops for ever; a negative count writes no loop count.
        /// </summary>
        public void SetRepeat(int iterations)
        {
            repeat = iterations;
        }

        /// <summary>
        /// Delay in milliseconds for the frames added after this call.
        /// </summary>
        public void SetDelay(int ms)
        {
            delay = ms;
        }

        public void AddFrame(System.Drawing.Image image)
        {
            Image<Rgba32> frame;
            using (MemoryStream png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                png.Position = 0;
                frame = Image.Load<Rgba32>(png);
            }
            if (transparent.HasValue)
            {
                System.Drawing.Color t = transparent.Value;
                for (int y = 0; y < frame.Height; y++)
                    for (int x = 0; x < frame.Width; x++)
                    {
                        Rgba32 p = frame[x, y];
                        if (p.R == t.R && p.G == t.G && p.B == t.B)
                            frame[x, y] = new Rgba32(0, 0, 0, 0);
                    }
            }
            GifFrameMetadata meta = frame.Frames.RootFrame.Metadata.GetGifMetadata();
            meta.FrameDelay = delay / 10;
            meta.DisposalMethod = GifDisposalMethod.RestoreToBackground;
            if (animation == null)
            {
                animation = frame;
                return;
            }
            animation.Frames.AddFrame(frame.Frames.RootFrame);
            frame.Dispose();
        }

        public void Finish()
        {
            if (animation == null)
                return;
            if (repeat >= 0)
                animation.Metadata.GetGifMetadata().RepeatCount = (ushort)repeat;
            animation.SaveAsGif(output);
            output.Flush();
            animation.Dispose();
            animation = null;
        }
    }
}
