using System;
using System.Collections;

/// <summary>
/// A flash controller that programs the chip block by block over a port.
/// </summary>
internal abstract class FCBase
{
	public const UInt16 BLOCKSIZE = RS232FC.UART_BB_BLOCK_SIZE;

	/// <summary>
	/// One string[1,2] { name, port } for each serial port.
	/// </summary>
	public static ArrayList EnumPort()
	{
		ArrayList list = new ArrayList();
		foreach (string port in RS232FC.EnumPort())
		{
			list.Add(new string[1, 2] { { port, port } });
		}
		return list;
	}

	public abstract void Open(string port, int baudrate);
	public abstract void Close();
	public abstract void EnterICP();
	public abstract string GetMCUID();
	public abstract void SetBank(byte bank);
	public abstract void SetAddress(ushort addr);
	public abstract void WriteBlock(byte[] buf);
	public abstract void ReadBlock(byte[] buf);
}
