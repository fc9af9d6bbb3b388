using System;
using System.IO;

/// <summary>
/// A binary image: the file's bytes from offset 0.
/// </summary>
public class BinFile : IFilePaser
{
	public void read(string file, byte[] buf, ref uint startaddr, ref uint endaddr)
	{
		byte[] data = File.ReadAllBytes(file);
		Array.Copy(data, buf, data.Length);
		startaddr = 0;
		endaddr = (uint)(data.Length - 1);
	}
}
