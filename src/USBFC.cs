using System.Text;

/// <summary>
/// The flash controller on a USB serial port, in RS232FC's boot block mode.
/// </summary>
internal class USBFC : FCBase
{
	private RS232FC _rs = new RS232FC();
	private string _port;

	public USBFC(string port)
	{
		_port = port;
	}

	/// <summary>
	/// Opens the port this controller was made for; RS232FC keeps its own baud rate.
	/// </summary>
	public override void Open(string port, int baudrate)
	{
		_rs.Open(_port);
	}

	public override void Close()
	{
		_rs.exitbb();
		_rs.Close();
	}

	public override void EnterICP()
	{
		_rs.enterbb();
	}

	/// <summary>
	/// An image names its chip in text at 0x10 of bank 0.
	/// </summary>
	public override string GetMCUID()
	{
		byte[] buf = new byte[BLOCKSIZE];
		_rs.setbank(0);
		_rs.setaddress(0);
		_rs.readblock(buf);
		return Encoding.ASCII.GetString(buf, 0x10, BLOCKSIZE - 0x10).Split('\0')[0];
	}

	public override void SetBank(byte bank)
	{
		_rs.setbank(bank);
	}

	public override void SetAddress(ushort addr)
	{
		_rs.setaddress(addr);
	}

	public override void WriteBlock(byte[] buf)
	{
		_rs.writeblock(buf);
	}

	public override void ReadBlock(byte[] buf)
	{
		_rs.readblock(buf);
	}
}
