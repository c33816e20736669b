using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;

// Paints a screen from its palette, tiles and screen files and saves it as PNG:
// RenderScreen palette.nclr tiles.ncgr screen.nscr out.png
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: RenderScreen palette.nclr tiles.ncgr screen.nscr out.png");
    return 1;
}
NCLR nclr;
NCGR ncgr;
NSCR nscr;
using (BinaryReader reader = new BinaryReader(File.OpenRead(args[0])))
    nclr = new NCLR(reader);
using (BinaryReader reader = new BinaryReader(File.OpenRead(args[1])))
    ncgr = new NCGR(reader);
using (BinaryReader reader = new BinaryReader(File.OpenRead(args[2])))
    nscr = new NSCR(reader);
using (Bitmap bitmap = NSCRPainter.NSCR2BMP(nscr, ncgr, nclr))
    bitmap.Save(args[3], ImageFormat.Png);
Console.WriteLine("Wrote " + args[3]);
return 0;
