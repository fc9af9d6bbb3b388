using System;
using System.IO;

/// <summary>
/// An Intel HEX image. Data records (00) go to their address, end of file (01) ends the read,
/// and extended segment (02) and extended linear (04) address records move the base.
/// </summary>
public class HexFile : IFilePaser
{
	public void read(string file, byte[] buf, ref uint startaddr, ref uint endaddr)
	{
		uint baseaddr = 0;
		startaddr = uint.MaxValue;
		endaddr = 0;
		try
		{
			foreach (string text in File.ReadAllLines(file))
			{
				string line = text.Trim();
				if (line.Length == 0)
				{
					continue;
				}
				if (line[0] != ':' || line.Length % 2 == 0)
				{
					throw new FormatException();
				}
				// ":" then count, address high, address low, type, data, checksum; all the bytes
				// add up to 0.
				byte[] rec = new byte[line.Length / 2];
				byte sum = 0;
				for (int i = 0; i < rec.Length; i++)
				{
					rec[i] = Convert.ToByte(line.Substring(1 + i * 2, 2), 16);
					sum += rec[i];
				}
				if (sum != 0 || rec.Length != rec[0] + 5)
				{
					throw new FormatException();
				}
				uint addr = (uint)((rec[1] << 8) | rec[2]);
				switch (rec[3])
				{
					case 0x00:
						for (int i = 0; i < rec[0]; i++)
						{
							uint a = baseaddr + addr + (uint)i;
							buf[a] = rec[4 + i];
							startaddr = Math.Min(startaddr, a);
							endaddr = Math.Max(endaddr, a);
						}
						break;
					case 0x01:
						return;
					case 0x02:
						baseaddr = (uint)((rec[4] << 8) | rec[5]) << 4;
						break;
					case 0x04:
						baseaddr = (uint)((rec[4] << 8) | rec[5]) << 16;
						break;
				}
			}
		}
		catch (Exception)
		{
			throw new Exception(Msg.GetStr(MsgId.ERR_FILE_READ));
		}
	}
}
