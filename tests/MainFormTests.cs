using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenveTra;

// Two forms built at once on two threads corrupt Mono's WinForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs of the window, run as a user runs them, against the programmer of stubs/.
/// </summary>
public class MainFormTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	readonly string mcuFile, spiFile, logFile;
	MainForm form;

	public MainFormTests()
	{
		Directory.CreateDirectory(dir);
		mcuFile = Path.Combine(dir, "mcu-image.bin");
		spiFile = Path.Combine(dir, "spi-banks.bin");
		logFile = Path.Combine(dir, "programmer.log");
		Environment.SetEnvironmentVariable("HIDSTUB_NONE", null);
		Environment.SetEnvironmentVariable("HIDSTUB_STATE", null);
		Environment.SetEnvironmentVariable("HIDSTUB_MCU", mcuFile);
		Environment.SetEnvironmentVariable("HIDSTUB_SPI", spiFile);
		Environment.SetEnvironmentVariable("HIDSTUB_LOG", logFile);
	}

	public void Dispose()
	{
		if (form != null)
		{
			form.Dispose();
		}
		Directory.Delete(dir, true);
	}

	MainForm Open()
	{
		if (form != null)
		{
			form.Dispose();
		}
		form = new MainForm();
		form.Show();
		return form;
	}

	string Write(string name, byte[] data)
	{
		string path = Path.Combine(dir, name);
		File.WriteAllBytes(path, data);
		return path;
	}

	static byte[] Data(int length, int seed)
	{
		byte[] data = new byte[length];
		new Random(seed).NextBytes(data);
		return data;
	}

	/// <summary>
	/// A main-chip image: version at 0, "EP963" at 0x10.
	/// </summary>
	static byte[] ChipImage(int length, byte version)
	{
		byte[] data = Data(length, version);
		data[0] = version;
		"EP963".Select(c => (byte)c).ToArray().CopyTo(data, 0x10);
		return data;
	}

	/// <summary>
	/// data padded with 0xFF to whole 512-byte blocks, as the update sends it.
	/// </summary>
	static byte[] Blocks(byte[] data)
	{
		return data.Concat(Enumerable.Repeat((byte)0xFF, (512 - data.Length % 512) % 512)).ToArray();
	}

	static string Sums(byte[] sent, string format)
	{
		ushort cs = 0;
		byte xor = 0;
		foreach (byte b in sent)
		{
			cs += b;
			xor ^= b;
		}
		return string.Format(format, cs.ToString("X4"), xor.ToString("X2"));
	}

	Control Find(string name)
	{
		return form.Controls[name];
	}

	void Click(string text)
	{
		((ToolStrip)Find("ToolBarStrip")).Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
	}

	string Console
	{
		get { return Find("CharRichTextBox").Text; }
	}

	string Status
	{
		get { return ((StatusStrip)Find("statusStrip1")).Items["MessageStatusBar"].Text; }
	}

	static void Pump(Func<bool> done, string what)
	{
		DateTime end = DateTime.Now.AddSeconds(60);
		while (!done())
		{
			Assert.True(DateTime.Now < end, "timed out waiting for " + what);
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	/// <summary>
	/// Types path into the next file dialog and presses its Open or Save button.
	/// </summary>
	static void AnswerFileDialog(string path)
	{
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (s, e) =>
		{
			Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.AcceptButton != null);
			if (dialog != null)
			{
				timer.Stop();
				dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
				((Button)dialog.AcceptButton).PerformClick();
			}
		};
		timer.Start();
	}

	/// <summary>
	/// Answers Yes to the update's confirm box, which the worker thread shows.
	/// </summary>
	static void ConfirmUpdate()
	{
		Form box = null;
		Pump(() => (box = Application.OpenForms.Cast<Form>().ToArray()
			.FirstOrDefault(f => f.Text == "Update Main Chip Procedure")) != null, "the confirm box");
		box.BeginInvoke((MethodInvoker)(() => box.DialogResult = DialogResult.Yes));
	}

	/// <summary>
	/// The WM_DEVICECHANGE that Windows sends when a device interface arrives or leaves.
	/// </summary>
	void DeviceChange()
	{
		IntPtr header = Marshal.AllocHGlobal(1024);
		Marshal.Copy(new byte[1024], 0, header, 1024);
		Marshal.WriteInt32(header, 0, 1024);
		Marshal.WriteInt32(header, 4, DM.DBT_DEVTYP_DEVICEINTERFACE);
		object[] args = { Message.Create(form.Handle, DM.WM_DEVICECHANGE, (IntPtr)0x8000, header) };
		typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		Marshal.FreeHGlobal(header);
	}

	void AssertLabel(int message, System.Drawing.Color color)
	{
		Assert.Equal(CMessages.Get(message), Find("m_lbMessage").Text);
		Assert.Equal(color, Find("m_lbMessage").ForeColor);
	}

	[Fact]
	public void StartFindsTheProgrammerAndSendsItProgramMcu()
	{
		Open();
		AssertLabel(16, System.Drawing.Color.Black);
		Assert.Contains("PROGRAM_MCU EP963", File.ReadAllText(logFile));

		Environment.SetEnvironmentVariable("HIDSTUB_NONE", "1");
		Open();
		AssertLabel(17, System.Drawing.Color.Red);
	}

	[Fact]
	public void UpdateMainChipFromBinProgramsEveryByteThenTheReplugShowsItsVersion()
	{
		// 512 x 3 + 1 bytes: the last byte needs a fourth block.
		byte[] image = ChipImage(1537, 7);
		Open();
		AnswerFileDialog(Write("update.bin", image));
		Click("Update Main Chip");
		ConfirmUpdate();
		Pump(() => Console.Contains("End time") && Status == "Updating Main Chip Finish, Please check LED", "the update's end");

		byte[] programmed = File.ReadAllBytes(mcuFile);
		Assert.Equal(Blocks(image), programmed);
		Assert.Contains("File Length 2048 Receive Success", Console);
		Assert.Contains(Sums(programmed, "Checksum : {0}, Xor : {1}\n"), Console);
		Assert.Contains(" OOOOO    K    K\n", Console);

		// The programmer starts again with its new image, and shows up once more.
		DeviceChange();
		Assert.Contains("Connected bin file version is 7\n", Console);
	}

	[Fact]
	public void UpdateMainChipFromHexWritesBankZeroAndTheBankOneFileBesideIt()
	{
		byte[] bank0 = Data(600, 1), bank1 = Data(300, 2);
		File.WriteAllText(Path.Combine(dir, "update.H01"), Hex.Image(0x8000, bank1));
		string h00 = Path.Combine(dir, "update.H00");
		File.WriteAllText(h00, Hex.Image(0, bank0));
		Open();
		AnswerFileDialog(h00);
		Click("Update Main Chip");
		Pump(() => Console.Contains("End time"), "the update's end");

		Assert.Equal("Write Bank0 Bank1  OK!", Status);
		byte[] banks = File.ReadAllBytes(spiFile);
		Assert.Equal(bank0, banks.Take(bank0.Length));
		Assert.Equal(bank1, banks.Skip(0x10000).Take(bank1.Length));
		Assert.Contains(Sums(Blocks(bank0), "Bank0 Checksum : 0x{0}, XOR : 0x{1}, Length : 1024"), Console);
		Assert.Contains(Sums(Blocks(bank1), "Bank1 Checksum : 0x{0}, XOR : 0x{1}, Length : 512"), Console);
	}

	[Fact]
	public void UnpluggedProgrammerTurnsTheLabelRedAndPluggingItInAgainRestoresIt()
	{
		Open();
		Environment.SetEnvironmentVariable("HIDSTUB_NONE", "1");
		DeviceChange();
		AssertLabel(17, System.Drawing.Color.Red);

		Environment.SetEnvironmentVariable("HIDSTUB_NONE", null);
		File.Delete(logFile);
		DeviceChange();
		AssertLabel(16, System.Drawing.Color.Black);
		Assert.Contains("PROGRAM_MCU EP963", File.ReadAllText(logFile));
		Assert.Contains("Connected bin file version is ", Console);
	}

	[Fact]
	public void UpdateErrorsStopBeforeAnythingIsProgrammed()
	{
		// An image that does not name the chip at 0x10.
		Open();
		AnswerFileDialog(Write("other.bin", Data(1024, 3)));
		Click("Update Main Chip");
		ConfirmUpdate();
		Pump(() => Status == "Plesase use EP963x bin file, do not use other bin file, or it may cause damage", "the refusal");
		Assert.Contains("N     N   GGGGGG\n", Console);
		Assert.False(File.Exists(mcuFile));

		// EE Checksum repeats the last update; with no file chosen there is none.
		Open();
		Click("EE Checksum");
		ConfirmUpdate();
		Pump(() => Status == "File is Not Specified", "File is Not Specified");

		// A programmer that answers busy when asked to enter ICP.
		string update = Write("update.bin", ChipImage(1024, 1));
		Environment.SetEnvironmentVariable("HIDSTUB_STATE", "1");
		Open();
		Find("Bank0_FilePath").Text = update;
		Click("EE Checksum");
		ConfirmUpdate();
		Pump(() => Status == Msg.GetStr(MsgId.ERR_ENTER_ICP), "Enter ICP Error");

		// No programmer attached.
		Environment.SetEnvironmentVariable("HIDSTUB_NONE", "1");
		Open();
		Find("Bank0_FilePath").Text = update;
		Click("EE Checksum");
		ConfirmUpdate();
		Pump(() => Status == CMessages.Get(21), "Can not Find Specified HID Device");
		Assert.False(File.Exists(mcuFile));
	}

	[Fact]
	public void SaveConsoleWritesTheConsoleText()
	{
		Open();
		((RichTextBox)Find("CharRichTextBox")).AppendText("Update Main Chip\nChecksum : 1234, Xor : 56\n");
		string saved = Path.Combine(dir, "console.txt");
		AnswerFileDialog(saved);
		Click("Save Console");
		Assert.Equal(Console, File.ReadAllText(saved));
	}

	[Fact]
	public void ClearConsoleEmptiesIt()
	{
		Open();
		((RichTextBox)Find("CharRichTextBox")).AppendText("Update Main Chip\n");
		Click("Clear Console");
		Assert.Equal("", Console);
	}
}
