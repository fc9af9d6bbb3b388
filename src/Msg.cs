/*
 * Turns message ids into display text by using each MsgId value as an index into a fixed table of
 * strings. RS232FC uses it to build its exception messages, and any id past the end of the table
 * yields an empty string.
 */
using System;

public class Msg
{
	/// <summary>
	/// Each entry's position is its MsgId value, so inserting or removing an entry shifts the text
	/// of every later id, and entries with no named id can only be reached by casting an integer.
	/// </summary>
	static string[] str =
	{
		"OK", /*OK*/
		"Open Port",
		"Open File",
		"File is Not Specified",
		"File Not Exist",
		"Read File Error or File Format Error",
		"Write Block", /*LID_MSG_WRITE_BLOCK*/
		"Write Block Error",
		"Set Bank", /*LID_MSG_SET_BANK*/
		"Set Bank Error",
		"Read Block",
		"Read Block Error",
		"Verify Block",
		"Verify Block Error",
		"Illegal Block Nunbmer",
		"Buffer Size Error",
		"Can't Find EP MCU",
		"Set Block Address Error",
		"Port is unavailable",
		"MCU Type Error",
		"Can not Find Any HID Interface",
		"Can not Find Specified HID Device",
		"A port was removed",
		"A new port was added",
		"Enter Boot Block Error",
		"Exit Boot Block Error",
		"Set Bank Error",
		"Send Read Command Error",
		"Read Block Error",
		"Send Write Command Error",
		"Wirte Block Error",
		"Set Address Error",
		"Erash Bank ",
		"Entering ICP...",
		"Enter ICP Error",
		"Exit  ICP Error",
		"Please Select a Bank",
		"Operation is Canceled",
		"Exit Console Mode",
		"Read MCU ID"
	};
	public static string GetStr(MsgId id)
	{
		// With 40 entries, READ_MCUID (39) returns "Read MCU ID", while a cast value of 40 or more
		// returns "".
		if ((int)id < str.Length)
		{
			return str[(int)id];
		}
		else
		{
			return "";
		}
	}
}

/// <summary>
/// Each value is the index of its text in Msg's table.
/// </summary>
public enum MsgId
{
	OK = 0,
	PORT_OPEN = 1,
	FILE_OPEN = 2,
	ERR_FILE_NOT_SPECIFIED = 3,
	ERR_FILE_NOT_EXIST = 4,
	ERR_FILE_READ = 5,
	WRITE_BLOCK = 6,
	SET_BANK = 8,
	VERIFY_BLOCK = 12,
	ERR_NO_PORT = 18,
	ERR_CMD_ENTER = 24,
	ERR_CMD_EXIT = 25,
	ERR_CMD_SETBANK = 26,
	ERR_CMD_READ = 27,
	ERR_Block_READ = 28,
	ERR_CMD_WRITE = 29,
	ERR_Block_WRITE = 30,
	ERR_CMD_SETADDR = 31,
	ENTER_ICP = 33,
	ERR_ENTER_ICP = 34,
	READ_MCUID = 39
}
