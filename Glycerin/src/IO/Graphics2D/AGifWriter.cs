using NGif;

using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Glycerin.IO.Graphics2D
{
	/// <summary>
	/// An animation saving class using the Gif encoder from NGif.
	/// </summary>
	public class AGifWriter : IAnimationWriter
	{
		AnimatedGifEncoder encoder;
		
		/// <summary>
		/// Creates an animation writer.
		/// </summary>
		/// <param name="outstream">The output stream the result will be written to later.</param>
		public AGifWriter(Stream outstream)
		{
			encoder = new AnimatedGifEncoder();
			// The output stream is bound before any settings, and frames are written to it as they
			// are added.
			encoder.Start(outstream);
			encoder.SetQuality(1);
			// Every pure green pixel becomes transparent, so frames must use 0x00FF00 for empty
			// areas.
			encoder.SetTransparent(Color.FromArgb(0x00, 0xFF, 0x00));
			// A repeat count of 0 makes the animation loop forever.
			encoder.SetRepeat(0);
		}

		/// <summary>
		/// Adds a frame to this Animation.
		/// </summary>
		/// <param name="frame">The frame image to add.</param>
		/// <param name="delayMs">The delay to wait between this and the following frame in ms.</param>
		public void WriteFrame(Bitmap frame, int delayMs)
		{
			// The delay applies to the frame added next, so it must be set before AddFrame.
			encoder.SetDelay(delayMs);
			encoder.AddFrame(frame);
		}
		
		/// <summary>
		/// Finishes writing this animation.
		/// </summary>
		public void Close()
		{
			// This writes the GIF trailer, and without it the output is incomplete.
			encoder.Finish();
		}
	}
}
