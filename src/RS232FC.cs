/*
 * Runs a command and response boot-block protocol with a device over a serial port at 57600 baud.
 * Each single-byte command, with its arguments, must come back echoed, and block transfers end
 * with a done status byte. Callers open the port, call enterbb, then setbank, setaddress,
 * readblock or writeblock, then exitbb and Close. Every exchange goes through transact. Any
 * mismatch throws an Exception whose text comes from Msg.
 */
using System;
using System.IO.Ports;
using System.Threading;

internal class RS232FC
{
	public const UInt16 UART_BB_BLOCK_SIZE	=	512;			/* EP-UART manufacturer command block size is 512 bytes*/ 
	public const UInt32 BANK_SIZE		    =	0x10000;	/* bank size is 64K bytes */

	public static string[] EnumPort()
	{
		return SerialPort.GetPortNames();
	}

	private SerialPort SP;
	public RS232FC()
	{
		SP = new SerialPort();

	}
	int BAUDRATE = 57600;
	string portname = "";
	/// <summary>
	/// If the port is already open, nothing changes, even when a different port name is passed.
	/// </summary>
	public void Open(string port)
	{
		if (!SP.IsOpen)
		{
			portname = port;
			SP.BaudRate = BAUDRATE;
			SP.PortName = port;
			SP.Open();
			SP.DiscardInBuffer();
			SP.DiscardOutBuffer();
		}
	}
	public void Close()
	{
		if (SP.IsOpen)
		{
			SP.Close();
			Thread.Sleep(100);
		}
		portname = "";
	}

	const byte UART_BB_ENTER            =	0x81;			/* EP-UART manufacturer command: enter boot block mode */
	const byte UART_BB_EXIT			    =	0x82;			/* EP-UART manufacturer command: exit boot block mode */
	const byte UART_BB_BANK             =	0x83;			/* EP-UART manufacturer command: set bank */
	const byte UART_BB_ADDRESS		    =	0x84;			/* EP-UART manufacturer command: set address pointer */
	const byte UART_BB_READBLOCK		=	0x85;			/* EP-UART manufacturer command: read 512-byte block */
	const byte UART_BB_WRITEBLOCK		=	0x86;			/* EP-UART manufacturer command: write 512-byte block */

	const byte UART_BB_DONE             =   0x5A;		    /* EP-UART manufacturer command execution status: execution done */
	const byte UART_BB_ALIVE            =   0x3C;			/* EP-UART manufacturer command execution status: execution not complete */

	const int CMD_TIMEOUT = 3000;
	const int BLOCK_TIMEOUT = 5000;

	public void enterbb()
	{
		byte[] towrite = { UART_BB_ENTER };
		byte[] toread = new byte[1];
		// While the device answers 0x3C, meaning it is still busy, the command is sent again, for
		// at most 4096 rounds. Any other byte ends the loop, and only an echoed 0x81 counts as
		// success.
		for (int i = 0; i < 4096; i++)
		{
			transact(towrite, toread, CMD_TIMEOUT, true);
			if (UART_BB_ALIVE != toread[0])
			{
				break;
			}
			transact(towrite, toread, CMD_TIMEOUT, true);
		}
		if (UART_BB_ENTER != toread[0])
			throw new Exception(Msg.GetStr(MsgId.ERR_CMD_ENTER));
	}

	public void setaddress(UInt16 addr)
	{
		byte addrh, addrl;
		// The address goes out high byte first, so 0x1234 is sent as 0x84, 0x12, 0x34, and all
		// three bytes must be echoed.
		addrh = (byte)((addr & 0xff00) >> 8); addrl = (byte)(addr & 0x00ff);
		byte[] towrite = { UART_BB_ADDRESS, addrh, addrl };
		byte[] toread = new byte[3];
		transact(towrite, toread, CMD_TIMEOUT, true);
		for (var i = 0; i < towrite.Length; i++)
		{
			if (towrite[i] != toread[i])
			{
				throw new Exception(Msg.GetStr(MsgId.ERR_CMD_SETADDR));
			}
		}
	}

	public void setbank(Byte bank)
	{
		byte[] towrite = { UART_BB_BANK, bank };
		byte[] toread = new byte[2];
		transact(towrite, toread, CMD_TIMEOUT, true);
		for (var i = 0; i < towrite.Length; i++)
		{
			if (towrite[i] != toread[i])
			{
				throw new Exception(Msg.GetStr(MsgId.ERR_CMD_SETBANK));
			}
		}
	}

	public void readblock(byte[] buf)
	{
		byte[] towrite = { UART_BB_READBLOCK };
		byte[] toread = new byte[1];

		transact(towrite, toread, CMD_TIMEOUT, true);
		if (UART_BB_READBLOCK != toread[0])
		{
			throw new Exception(Msg.GetStr(MsgId.ERR_CMD_READ));
		}

		// The data and the status byte are read without clearing the buffers, because clearing
		// would throw away bytes that arrived just after the command echo. The read fills exactly
		// buf.Length bytes, and 512 is not enforced here.
		transact(null, buf, BLOCK_TIMEOUT, false);

		transact(null, toread, CMD_TIMEOUT, false);

		if (UART_BB_DONE != toread[0])
		{
			throw new Exception(Msg.GetStr(MsgId.ERR_Block_READ));
		}
	}
	public void writeblock(byte[] buf)
	{
		byte[] towrite = { UART_BB_WRITEBLOCK };
		byte[] toread = new byte[1];
		transact(towrite, toread, CMD_TIMEOUT, true);
		if (UART_BB_WRITEBLOCK != toread[0])
		{
			throw new Exception(Msg.GetStr(MsgId.ERR_CMD_WRITE));
		}

		// After the echo, the block is sent under the longer block timeout, then one status byte
		// is read, which must be 0x5A.
		transact(buf, null, BLOCK_TIMEOUT, true);

		transact(null, toread, CMD_TIMEOUT, false);

		if (UART_BB_DONE != toread[0])
		{
			throw new Exception(Msg.GetStr(MsgId.ERR_Block_WRITE));
		}
	}
	public void exitbb()
	{
		byte[] towrite = { UART_BB_EXIT };
		byte[] toread = new byte[1];
		transact(towrite, toread, CMD_TIMEOUT, true);
		if (UART_BB_EXIT != toread[0])
		{
			throw new Exception(Msg.GetStr(MsgId.ERR_CMD_EXIT));
		}
	}

	void transact(byte[] towrite, byte[] toread, int timeout, bool clrbuf)
	{
		SP.WriteTimeout = timeout;
		SP.ReadTimeout = timeout;
		if (clrbuf)
		{
			SP.DiscardInBuffer();
			SP.DiscardOutBuffer();
		}
		if (null != towrite && towrite.Length > 0)
			SP.Write(towrite, 0, towrite.Length);
		if (null != toread && toread.Length > 0)
		{
			int r = 0, off = 0, len = toread.Length;
			// Read may return fewer bytes than asked for, so the loop keeps going until the buffer
			// is full, and a timed-out read throws.
			while (len > 0)
			{
				r = SP.Read(toread, off, len);
				off += r; len -= r;
			}
		}
	}

}
