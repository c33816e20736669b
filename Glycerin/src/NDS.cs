/*
 * Reads the fixed 512-byte cartridge header in one pass and holds every value in private fields.
 * Fields are read strictly in sequence, so each one's header offset is set by the sizes of those
 * before it. The constructor checks that the reserved bytes after the device capacity are zero and
 * echoes the FNT and FAT values. PrintHeader later dumps the fields, labelled with their offsets.
 */
using System;
using System.IO;

#nullable enable

namespace Glycerin;

public class NDS {
	/// <summary>
	/// Text fields are read with lengths 12, 4 and 2, covering 0x00 to 0x11.
	/// </summary>
	private string gameTitle, gameCode, makerCode;
	private byte unitCode, deviceType, deviceCapacity;
	/// <summary>
	/// Nine bytes, 0x15 through 0x1D, expected to be all zero.
	/// </summary>
	private byte[] reserved1;
	private byte romVersion, reserved2;
	private uint arm9Offset, arm9EntryAddress, arm9RAMAddress, arm9CodeSize;
	private uint arm7Offset, arm7EntryAddress, arm7RAMAddress, arm7CodeSize;
	private uint FNTOffset, FNTSize, FATOffset, FATSize;
	private uint arm9OverlayOffset, arm9OverlaySize;
	private uint arm7OverlayOffset, arm7OverlaySize;
	private byte[] romCtrlInfo1;
	private uint icon_titleOffset;
	private ushort secureCRC, romCtrlInfo2;
	/// <summary>
	/// The words at 0x70–0x7C and 0x88–0xBC keep only their header offset as a name and are printed
	/// raw as eight hex digits.
	/// </summary>
	private uint offset_0x70, offset_0x74, offset_0x78, offset_0x7C;
	private uint applicationEndOffset, romHeaderSize;
	private uint offset_0x88, offset_0x8C, offset_0x90, offset_0x94, offset_0x98, offset_0x9C,
	             offset_0xA0, offset_0xA4, offset_0xA8, offset_0xAC, offset_0xB0, offset_0xB4,
	             offset_0xB8, offset_0xBC;
	/// <summary>
	/// Covers 156 bytes from 0xC0 to 0x15B; the two 16-bit checksums follow at 0x15C and 0x15E.
	/// </summary>
	private byte[] nintendoLogo;
	private ushort nintendoLogoCRC, headerCRC;
	/// <summary>
	/// The last 160 bytes, 0x160 to 0x1FF, bring the header to 512; they are neither checked nor
	/// printed.
	/// </summary>
	private byte[] padding4;

	public NDS(BinaryReader reader) {
		// Every field is read relative to wherever the caller left the stream.
		gameTitle = Utils.ReadString(reader, 12);
		gameCode = new(reader.ReadChars(4));
		makerCode = Utils.ReadString(reader, 2);
		// Single bytes at 0x12, 0x13 and 0x14.
		unitCode = reader.ReadByte();
		deviceType = reader.ReadByte();
		deviceCapacity = reader.ReadByte();
		reserved1 = reader.ReadBytes(9);
		Utils.AssertPadding(reserved1, "Padding:0x8 at 0x15 is not 0");

		romVersion = reader.ReadByte();
		reserved2 = reader.ReadByte();
		// Sixteen 32-bit words fill 0x20 to 0x5F, in this order: ARM9 load values, ARM7 load
		// values, the FNT and FAT, then both overlay tables.
		arm9Offset = reader.ReadUInt32();
		arm9EntryAddress = reader.ReadUInt32();
		arm9RAMAddress = reader.ReadUInt32();
		arm9CodeSize = reader.ReadUInt32();
		arm7Offset = reader.ReadUInt32();
		arm7EntryAddress = reader.ReadUInt32();
		arm7RAMAddress = reader.ReadUInt32();
		arm7CodeSize = reader.ReadUInt32();
		FNTOffset = reader.ReadUInt32();
		FNTSize = reader.ReadUInt32();
		FATOffset = reader.ReadUInt32();
		FATSize = reader.ReadUInt32();
		arm9OverlayOffset = reader.ReadUInt32();
		arm9OverlaySize = reader.ReadUInt32();
		arm7OverlayOffset = reader.ReadUInt32();
		arm7OverlaySize = reader.ReadUInt32();
		// Eight raw bytes at 0x60, kept as an array and printed byte by byte.
		romCtrlInfo1 = reader.ReadBytes(8);
		icon_titleOffset = reader.ReadUInt32();
		secureCRC = reader.ReadUInt16();
		romCtrlInfo2 = reader.ReadUInt16();
		offset_0x70 = reader.ReadUInt32();
		offset_0x74 = reader.ReadUInt32();
		offset_0x78 = reader.ReadUInt32();
		offset_0x7C = reader.ReadUInt32();
		applicationEndOffset = reader.ReadUInt32();
		romHeaderSize = reader.ReadUInt32();
		offset_0x88 = reader.ReadUInt32();
		offset_0x8C = reader.ReadUInt32();
		offset_0x90 = reader.ReadUInt32();
		offset_0x94 = reader.ReadUInt32();
		offset_0x98 = reader.ReadUInt32();
		offset_0x9C = reader.ReadUInt32();
		offset_0xA0 = reader.ReadUInt32();
		offset_0xA4 = reader.ReadUInt32();
		offset_0xA8 = reader.ReadUInt32();
		offset_0xAC = reader.ReadUInt32();
		offset_0xB0 = reader.ReadUInt32();
		offset_0xB4 = reader.ReadUInt32();
		offset_0xB8 = reader.ReadUInt32();
		offset_0xBC = reader.ReadUInt32();
		// After the fourteen words ending at 0xBF, the stream is at 0xC0.
		nintendoLogo = reader.ReadBytes(156);
		nintendoLogoCRC = reader.ReadUInt16();
		headerCRC = reader.ReadUInt16();
		padding4 = reader.ReadBytes(160);
		// Only these four values are shown during parsing; PrintHeader gives the full dump.
		Console.WriteLine("FNT Offset: 0x{0:x}\nFNT Size: 0x{1:x}\nFAT Offset: 0x{2:x}\nFAT Size: 0x{3:x}",
	                  FNTOffset, FNTSize, FATOffset, FATSize);
	}

	/// <summary>
	/// Each label's offset mirrors the constructor's read order, so moving a field there means
	/// updating its label here. The logo, both checksums after it and the trailing padding are not
	/// printed.
	/// </summary>
	public void PrintHeader() {
		Console.WriteLine("0x00 Game Title             {0:s}", gameTitle);
		Console.WriteLine("0x0C Game Code              {0:s}", gameCode);
		Console.WriteLine("0x10 Maker Code             {0:s}", makerCode);
		Console.WriteLine("0x12 Unit Code              0x{0:X2}", unitCode);
		Console.WriteLine("0x13 Device Type            0x{0:X2}", deviceType);
		// Capacity is an exponent: a value of 7 prints 1<<7 = 128 Mbit.
		Console.WriteLine("0x14 Device Capacity        0x{0:X2} = {1:d} Mbit", deviceCapacity,
		                  1 << deviceCapacity);
		// Reserved bytes print as space-separated hex pairs, followed by a newline.
		Console.Write("0x15 Reserved 1             ");
		foreach (byte b in reserved1)
			Console.Write("{0:X2} ", b);
		Console.WriteLine();
		Console.WriteLine("0x1E ROM version            0x{0:X2}", romVersion);
		Console.WriteLine("0x1F Reserved 2             0x{0:X2}", reserved2);
		Console.WriteLine();
		Console.WriteLine("0x20 ARM9 Offset            0x{0:X}", arm9Offset);
		Console.WriteLine("0x24 ARM9 Entry Address     0x{0:X}", arm9EntryAddress);
		Console.WriteLine("0x28 ARM9 RAM Address       0x{0:X}", arm9RAMAddress);
		Console.WriteLine("0x2C ARM9 Code Size         0x{0:X}", arm9CodeSize);
		Console.WriteLine();
		Console.WriteLine("0x30 ARM7 Offset            0x{0:X}", arm7Offset);
		Console.WriteLine("0x34 ARM7 Entry Address     0x{0:X}", arm7EntryAddress);
		Console.WriteLine("0x38 ARM7 RAM Address       0x{0:X}", arm7RAMAddress);
		Console.WriteLine("0x3C ARM7 Code Size         0x{0:X}", arm7CodeSize);
		Console.WriteLine();
		Console.WriteLine("0x40 FNT Offset             0x{0:X}", FNTOffset);
		Console.WriteLine("0x44 FNT Size               0x{0:X}", FNTSize);
		Console.WriteLine("0x48 FAT Offset             0x{0:X}", FATOffset);
		Console.WriteLine("0x4C FAT Size               0x{0:X}", FATSize);
		Console.WriteLine();
		Console.WriteLine("0x50 ARM9 Overlay Offset    0x{0:X}", arm9OverlayOffset);
		Console.WriteLine("0x54 ARM9 Overlay Size      0x{0:X}", arm9OverlaySize);
		Console.WriteLine();
		Console.WriteLine("0x58 ARM7 Overlay Offset    0x{0:X}", arm7OverlayOffset);
		Console.WriteLine("0x5C ARM7 Overlay Size      0x{0:X}", arm7OverlaySize);
		Console.WriteLine();
		Console.Write("0x60 ROM control info 1     ");
		foreach (byte b in romCtrlInfo1)
			Console.Write("{0:X2} ", b);
		Console.WriteLine();
		Console.WriteLine();
		Console.WriteLine("0x68 Icon/Title offset      0x{0:X}", icon_titleOffset);
		Console.WriteLine("0x6C Secure Area CRC        0x{0:X4}", secureCRC);
		Console.WriteLine("0x6E ROM Control info 2     0x{0:X4}", romCtrlInfo2);
		Console.WriteLine();
		Console.WriteLine("0x70 ???                    0x{0:X8}", offset_0x70);
		Console.WriteLine("0x74 ???                    0x{0:X8}", offset_0x74);
		Console.WriteLine("0x78 ???                    0x{0:X8}", offset_0x78);
		Console.WriteLine("0x7C ???                    0x{0:X8}", offset_0x7C);
		Console.WriteLine();
		Console.WriteLine("0x80 Unpadded ROM Size      0x{0:X}", applicationEndOffset);
		Console.WriteLine("0x84 ROM Header Size        0x{0:X}", romHeaderSize);
		Console.WriteLine();
		Console.WriteLine("0x88 ???                    0x{0:X8}", offset_0x88);
		Console.WriteLine("0x8C ???                    0x{0:X8}", offset_0x8C);
		Console.WriteLine("0x90 ???                    0x{0:X8}", offset_0x90);
		Console.WriteLine("0x94 ???                    0x{0:X8}", offset_0x94);
		Console.WriteLine("0x98 ???                    0x{0:X8}", offset_0x98);
		Console.WriteLine("0x9C ???                    0x{0:X8}", offset_0x9C);
		Console.WriteLine("0xA0 ???                    0x{0:X8}", offset_0xA0);
		Console.WriteLine("0xA4 ???                    0x{0:X8}", offset_0xA4);
		Console.WriteLine("0xA8 ???                    0x{0:X8}", offset_0xA8);
		Console.WriteLine("0xAC ???                    0x{0:X8}", offset_0xAC);
		Console.WriteLine("0xB0 ???                    0x{0:X8}", offset_0xB0);
		Console.WriteLine("0xB4 ???                    0x{0:X8}", offset_0xB4);
		Console.WriteLine("0xB8 ???                    0x{0:X8}", offset_0xB8);
		Console.WriteLine("0xBC ???                    0x{0:X8}", offset_0xBC);
	}
}
