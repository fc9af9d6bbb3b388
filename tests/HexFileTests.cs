using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public static class Hex
{
	/// <summary>
	/// One Intel HEX record with its checksum.
	/// </summary>
	public static string Record(int type, int addr, params byte[] data)
	{
		var rec = new List<byte> { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type };
		rec.AddRange(data);
		rec.Add((byte)(0x100 - rec.Sum(b => b) % 0x100));
		return ":" + string.Concat(rec.Select(b => b.ToString("X2")));
	}

	/// <summary>
	/// data from addr in 16-byte data records, then the end of file record.
	/// </summary>
	public static string Image(int addr, byte[] data)
	{
		var lines = new List<string>();
		for (int i = 0; i < data.Length; i += 16)
		{
			lines.Add(Record(0, addr + i, data.Skip(i).Take(16).ToArray()));
		}
		lines.Add(Record(1, 0));
		return string.Join("\r\n", lines) + "\r\n";
	}
}

public class HexFileTests : IDisposable
{
	readonly string file = Path.GetTempFileName();

	public void Dispose()
	{
		File.Delete(file);
	}

	byte[] Read(ref uint startaddr, ref uint endaddr, params string[] lines)
	{
		File.WriteAllLines(file, lines);
		byte[] buf = Enumerable.Repeat((byte)0xFF, 0x20000).ToArray();
		new HexFile().read(file, buf, ref startaddr, ref endaddr);
		return buf;
	}

	[Fact]
	public void DataRecordsGoToTheirAddressesAndTheRangeIsTheLowestAndHighestWritten()
	{
		uint start = 0, end = 0;
		byte[] buf = Read(ref start, ref end,
			Hex.Record(0, 0x0100, 1, 2, 3),
			Hex.Record(0, 0x0010, 4, 5),
			Hex.Record(1, 0),
			Hex.Record(0, 0x0200, 6));
		Assert.Equal(0x10u, start);
		Assert.Equal(0x102u, end);
		Assert.Equal(new byte[] { 4, 5 }, buf.Skip(0x10).Take(2));
		Assert.Equal(new byte[] { 1, 2, 3 }, buf.Skip(0x100).Take(3));
		// Past the end of file record nothing is read, and the rest keeps its 0xFF.
		Assert.Equal(0xFF, buf[0x200]);
		Assert.Equal(buf.Length - 5, buf.Count(b => b == 0xFF));
	}

	[Fact]
	public void ExtendedAddressRecordsMoveTheBase()
	{
		uint start = 0, end = 0;
		byte[] buf = Read(ref start, ref end,
			Hex.Record(2, 0, 0x08, 0x00),
			Hex.Record(0, 0x0004, 7),
			Hex.Record(4, 0, 0x00, 0x01),
			Hex.Record(0, 0x0002, 8, 9),
			Hex.Record(1, 0));
		Assert.Equal(7, buf[0x8004]);
		Assert.Equal(new byte[] { 8, 9 }, buf.Skip(0x10002).Take(2));
		Assert.Equal(0x8004u, start);
		Assert.Equal(0x10003u, end);
	}

	[Fact]
	public void ABadChecksumOrALineThatIsNoRecordIsAReadError()
	{
		uint start = 0, end = 0;
		string good = Hex.Record(0, 0, 1, 2);
		string badsum = good.Substring(0, good.Length - 2) + "00";
		foreach (string line in new[] { badsum, "0200000001020B", ":02000000" })
		{
			var e = Assert.Throws<Exception>(() => Read(ref start, ref end, line));
			Assert.Equal("Read File Error or File Format Error", e.Message);
		}
	}
}
