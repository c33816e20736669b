using System.Drawing;
using System.IO;

namespace Glycerin.IO.Graphics2D;

/// <summary>
/// Writes a multi-frame GIF by splicing blocks from GDI+ single-frame GIF output. It depends on
/// that output having a fixed layout: a 256-entry palette at byte 13 and a control extension at
/// byte 781.
/// </summary>
internal class AGifWriterOld {
	private BinaryWriter subWriter;
	private bool writtenFirstImage;
	private byte lastByte;

	public AGifWriterOld(string file) {
		subWriter = new(File.Create(file));
		writtenFirstImage = false;
	}

	/// <param name="delay">Delay in milliseconds</param>
	public void WriteImage(Bitmap image, ushort delay) {
		if (writtenFirstImage) {
			WriteNonFirstImage(image, delay);
			return;
		}

		WriteFirstImage(image, delay);
		writtenFirstImage = true;
	}

	private void WriteFirstImage(Bitmap image, ushort delay) {
		MemoryStream ms = new();
		image.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
		byte[] outputData = ms.ToArray();

		// By default, this saves a gif that ignores a localized palette and has a transparency
		// value for alpha 0. We want more control over this.

		// Packed field is byte 10
		// By default, the code is aB cd eF gh. Clear eFgh (alpha flag and value).
		outputData[10] = (byte)(outputData[10] & 0b0111_1000);

		// write everything up to byte 12
		subWriter.Write(outputData, 0, 13);

		// Normally, Java and .NET don't save the application extension. Write Java's.
		subWriter.Write(new byte[] {0x21, 0xFF, 0x0B, 0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50,
			0x45, 0x32, 0x2E, 0x30, 0x03, 0x01, 0x00, 0x00, 0x00});

		// Set delayX1/100 from the delay in milliseconds
		outputData[785] = unchecked((byte)(delay / 10 & 0xFF));
		outputData[786] = unchecked((byte)(delay / 10 >> 8));

		// The image descriptor's packed field: a local colour table of 256 entries, the palette
		// written after the descriptor below.
		outputData[798] = 0b1000_0111;

		// Write the graphical control extension and the image descriptor
		subWriter.Write(outputData, 781, 18);

		// Write the global palette
		subWriter.Write(outputData, 13, 3 * 256);

		// Write the rest
		subWriter.Write(outputData, 799, outputData.Length - 800);
		// The trailer is dropped from each frame and written once in Close. Calling Close before
		// any frame writes a single zero byte.
		lastByte = outputData[outputData.Length - 1];

		ms.Close();
		ms.Dispose();
	}

	private void WriteNonFirstImage(Bitmap image, ushort delay) {
		MemoryStream ms = new();
		image.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
		byte[] outputData = ms.ToArray();

		// Set delayX1/100 from the delay in milliseconds
		outputData[785] = unchecked((byte)(delay / 10 & 0xFF));
		outputData[786] = unchecked((byte)(delay / 10 >> 8));

		// The image descriptor's packed field: a local colour table of 256 entries, the palette
		// written after the descriptor below.
		outputData[798] = 0b1000_0111;

		// Write the graphical control extension and the image descriptor
		subWriter.Write(outputData, 781, 18);

		// Write the global palette
		subWriter.Write(outputData, 13, 3 * 256);

		// Write the rest
		subWriter.Write(outputData, 799, outputData.Length - 800);
		lastByte = outputData[outputData.Length - 1];

		ms.Close();
		ms.Dispose();
	}

	public void Flush() {
		subWriter.Flush();
	}

	public void Close() {
		// Write the extra byte
		subWriter.Write(lastByte);

		subWriter.Flush();
		subWriter.Close();
	}
}
