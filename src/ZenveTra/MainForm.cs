/*
 * Drives a USB programmer from a Windows form. The user picks a firmware or key file, which is
 * loaded into a 0xFF-filled buffer. A worker then streams it in 512-byte blocks of 4-byte USB
 * commands to SPI flash or into a chip in ICP mode, and finishes with a checksum and XOR. Other
 * commands read per-site checksums and colour eight site boxes. Every long operation runs on the
 * single UARTBackgroundWorker, chosen by an OPTYPE argument; a request made while it is busy is
 * parked in _nextop, the worker is cancelled, and RunWorkerCompleted starts the parked one, which
 * is also how key burns chain to EP burns and back. Inside a burn, cancellation is signalled by
 * btnCanel.Enabled turning false, a red m_lbMessage makes several operations throw before touching
 * the device, and worker code touches controls directly because cross-thread checks are turned
 * off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using GangWriter;
namespace ZenveTra
{
	/// <summary>
	/// Holds all state shared between the UI thread and the worker: the bank check boxes and file
	/// paths, the mode flags, the site arrays and the device list, read by worker code as it runs.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// 64 KiB buffer size used by m_fileBuf and by the buffer GoProgVerify_UpdateMCU hands to
		/// LoadFile.
		/// </summary>
		private const uint BANKSIZE = 0x10000;
		private const ushort MAX_USER_ADDR = 0xFFFF; // 64k

		/// <summary>
		/// ProgVfy and ProgVeifyBank_UpdateMCU raise a bank 1 or bank 2 start address below this up
		/// to 0x8000, which is block 64 at 512 bytes per block.
		/// </summary>
		private const ushort MIN_BNAK1_2_ADDR = 0x8000;
		/// <summary>
		/// Together with MINSKIP_BANK0_ADDR this marks the range 0x7000..0x7FFF that
		/// ProgVeifyBank_UpdateMCU leaves unwritten, converting both ends to block numbers with the
		/// FCBase block size.
		/// </summary>
		private const ushort MAXSKIP_BANK0_ADDR = 0x7FFF; // 32k -1
		private const ushort MINSKIP_BANK0_ADDR = 0x7000; // 28k

		/// <summary>
		/// Unit of every USB transfer block; writeSPIFlash and writeSubMCUFlash send it as 128
		/// packets of 4 bytes.
		/// </summary>
		public const ushort UART_BB_BLOCK_SIZE = 512;
		/// <summary>
		/// 128 KiB size of the buffer LoadFile allocates, so any block copy up to this offset stays
		/// inside the array.
		/// </summary>
		public const uint BANK_SIZE = 0x20000;
		private const ushort MIN_BNAK1_2_BLOCK = 64;
		/// <summary>
		/// ProgVfy skips blocks 56..63, which at 512 bytes each is addresses 0x7000 to 0x7FFF; the
		/// test there does not look at the bank, so the skip applies to every bank.
		/// </summary>
		private const ushort MAXSKIP_BANK0_BLOCK = 63;
		private const ushort MINSKIP_BANK0_BLOCK = 56;
		/// <summary>
		/// MoveDone creates this subfolder beside the bank 0 file and moves the finished file into
		/// it.
		/// </summary>
		private const string DONEDIR = "done";

		/// <summary>
		/// Fill value for every buffer byte the file does not cover, so blocks past the file's end
		/// are sent as 0xFF unless zero-padded.
		/// </summary>
		private const byte BUFDEFAULTVALUE = 0xFF;
		/// <summary>
		/// DisplayDataToConsole trims the console once it holds twice this many characters.
		/// </summary>
		private const int ConsoleBufferSize = 0x10000;
		private const int __MAX_BUFFER_SIZE__ = 0xFFFF;


		/// <summary>
		/// Passed as the worker argument and stored in _nextop. DoWork handles the five USB kinds;
		/// CONSOLE and BURNSPIFLASH reach no branch there, so the worker ends at once. CLOSEAP only
		/// closes the form and NONE queues nothing.
		/// </summary>
		private enum OPTYPE { CONSOLE, CLOSEAP, BURNSPIFLASH, BURNSPIFLASHFROMUSB
		, BURNEPFLASHFROMUSB, CHECKEPFLASHFROMUSB, UPDATEMCUFROMUSB, CHECKSPIFLASHFROMUSB, NONE };
		/// <summary>
		/// Codes the device returns in byte 4 of a GET_EP_SITE_TYPE reply; Get_Site_Color compares
		/// them with the ADC byte.
		/// </summary>
		private enum SITE_TYPE {
			SITE_NONE = 0,
			SITE_025A = 1,
			SITE_021J = 2,
			SITE_021K = 3,
			SITE_036 = 4,
			SITE_005N = 5,
			SITE_021A = 6,
			SITE_021C = 7,
			SITE_021U = 8,
			SITE_021D = 9,
			SITE_021S = 10,
			SITE_021 = 11,
			SITE_025 = 12,
			SITE_035 = 13,
            SITE_92A2S = 14,
		}
		/// <summary>
		/// States of the do-loop in BurnSPIFlashFromUSB: init runs once, start and wait_for_ack
		/// alternate once per block, and end runs once and pushes the counter past the loop limit.
		/// </summary>
		private enum TRANSMITTER_STATE { init, start, wait_for_ack, end };


		public bool IsMCUBusy;
		public bool isCanelBurnSPI;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.OpenFileDialog OpenFileDialog;
		private System.Windows.Forms.SaveFileDialog SaveFileDialog;
		private System.ComponentModel.BackgroundWorker UARTBackgroundWorker;
		private System.Windows.Forms.ToolStripComboBox PortToolComboBox;
		private System.Windows.Forms.ToolStripComboBox BaudRateToolComboBox;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton StartConsoleToolButton;
		private System.Windows.Forms.ToolStripButton StopConsoleToolButton;
		private System.Windows.Forms.ToolStripButton ClearConsoleToolButton;
		private System.Windows.Forms.ToolStripButton SaveConsoleToolButton;
		private System.Windows.Forms.ToolStrip ToolBarStrip;
		private System.Windows.Forms.RichTextBox CharRichTextBox;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton QuickChecksum_BT;
		private System.Windows.Forms.ToolStripButton tDetailChecksum;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripProgressBar ProgressStatusBar;
		private System.Windows.Forms.ToolStripStatusLabel MessageStatusBar;
		private ToolStripButton CancelButton1;
		private ToolStripButton tBurnSPIFlash;
		private TextBox tbBinFileSize;
		private ToolStripSeparator toolStripSeparator4;
		private ToolStripButton tUpdateSubMCU;
		private ToolStripSeparator toolStripSeparator5;
		private ToolStripButton tsBtn_USBBurnSPI;
		private Label m_lbMessage;
		private ToolStripButton tsBtn_USBCheckSPI;
		private ToolStripButton tsBtn_USBCheckEP;
		private ToolStripButton tsBtn_BurnEP;
		private CheckBox bank2_chk;
		private CheckBox bank1_chk;
		private CheckBox bank0_chk;
		private TextBox Bank2_FilePath;
		private TextBox Bank0_FilePath;
		private TextBox Bank1_FilePath;
		private Button btnCanel;
		private MaskedTextBox mtbSiteType1;
		private MaskedTextBox mtbSiteType2;
		private MaskedTextBox mtbSiteType3;
		private MaskedTextBox mtbSiteType4;
		private MaskedTextBox mtbSiteType5;
		private MaskedTextBox mtbSiteType6;
		private MaskedTextBox mtbSiteType7;
		private MaskedTextBox mtbSiteType8;

        /// <summary>
        /// Mode flags read by BurnSPIFlashFromUSB on the worker thread. Button handlers set them
        /// before starting the worker, and a successful burn clears both.
        /// </summary>
        public bool isUpdateMainMCU;
		public bool isUpdateSubMCU;
        /// <summary>
        /// Set after a main-chip or sub-chip update finishes, so the next device arrival skips
        /// sending the program-MCU command; OnUSBChanged clears it again on that arrival.
        /// </summary>
        public bool USBupdateFinish;

		/// <summary>
		/// Length of the last chosen file, set by the file pickers and read by openBinFile.
		/// </summary>
		private long binFileLength;
		/// <summary>
		/// Key mode selector. Zero is a plain burn. Any nonzero value makes BurnSPIFlashFromUSB
		/// zero-pad the last block and send 0xD0 combined with this value in the finish command.
		/// The value 6 selects one site per pass and the burn/EP chain.
		/// </summary>
		private byte isForHDCP;
		private string titleTemp;
		/// <summary>
		/// Baud rate passed to _fc.Open when a main-chip update goes through the FCBase path.
		/// </summary>
		private int _baudrate = 57600;
		/// <summary>
		/// Operation queued while the worker was busy; RunWorkerCompleted starts it only when the
		/// finished run reports Cancelled, then resets this to NONE.
		/// </summary>
		private OPTYPE _nextop = OPTYPE.NONE;
		private byte[] m_fileBuf = new byte[BANKSIZE];
		/// <summary>
		/// Device paths from CUSB._EnumPorts_. Every USB call opens element 0, so only the first
		/// device listed is used; an empty array makes the USB helpers throw.
		/// </summary>
		private string[] m_strUSBSymbolicLinks = new string[0];
		public string m_strAddress = "";
		private string _port = "";

		/// <summary>
		/// Turning off cross-thread checks lets worker code such as ProgVfy and BurnSPIFlashFromUSB
		/// set control properties without InvalidOperationException. The per-site arrays are
		/// created before anything can fill them.
		/// </summary>
		public MainForm()
		{
			CheckForIllegalCrossThreadCalls = false;
			this.isUpdateSubMCU = false;
			this.ADC_set = new byte[8];
			this.Site_type = new byte[8];
			
			InitializeComponent();
			// USB_init reads this.Handle, which creates the window handle here, so WndProc can
			// receive device notifications as soon as the form exists.
			InitializeNotification();
			m_strUSBSymbolicLinks = CUSB._EnumPorts_();
			this.USBupdateFinish = false;
			// With no device, OnUSBChanged(false) paints m_lbMessage red. With one, it sends the
			// program-MCU command at startup, because USBupdateFinish is still false.
			if (m_strUSBSymbolicLinks.Length == 0)
			{
				OnUSBChanged(false);
			}
			else
			{
				OnUSBChanged(true);
			}
			// The form starts in plain burn mode.
			this.isForHDCP = 0;
			this.titleTemp = this.Text;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Designer layout. The only toolbar items left visible are the EE Checksum, Save Console,
		/// Clear Console and Update Main Chip buttons and one separator. Bank0_FilePath is the only
		/// visible file field, and it is read-only. The worker is wired to its three handlers and
		/// supports both progress and cancellation.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.OpenFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.SaveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.UARTBackgroundWorker = new System.ComponentModel.BackgroundWorker();
			this.PortToolComboBox = new System.Windows.Forms.ToolStripComboBox();
			this.BaudRateToolComboBox = new System.Windows.Forms.ToolStripComboBox();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.StartConsoleToolButton = new System.Windows.Forms.ToolStripButton();
			this.StopConsoleToolButton = new System.Windows.Forms.ToolStripButton();
			this.ClearConsoleToolButton = new System.Windows.Forms.ToolStripButton();
			this.SaveConsoleToolButton = new System.Windows.Forms.ToolStripButton();
			this.ToolBarStrip = new System.Windows.Forms.ToolStrip();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBtn_USBCheckSPI = new System.Windows.Forms.ToolStripButton();
			this.tsBtn_USBBurnSPI = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBtn_USBCheckEP = new System.Windows.Forms.ToolStripButton();
			this.tsBtn_BurnEP = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.tDetailChecksum = new System.Windows.Forms.ToolStripButton();
			this.tUpdateSubMCU = new System.Windows.Forms.ToolStripButton();
			this.QuickChecksum_BT = new System.Windows.Forms.ToolStripButton();
			this.tBurnSPIFlash = new System.Windows.Forms.ToolStripButton();
			this.CancelButton1 = new System.Windows.Forms.ToolStripButton();
			this.CharRichTextBox = new System.Windows.Forms.RichTextBox();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.ProgressStatusBar = new System.Windows.Forms.ToolStripProgressBar();
			this.MessageStatusBar = new System.Windows.Forms.ToolStripStatusLabel();
			this.tbBinFileSize = new System.Windows.Forms.TextBox();
			this.m_lbMessage = new System.Windows.Forms.Label();
			this.bank2_chk = new System.Windows.Forms.CheckBox();
			this.bank1_chk = new System.Windows.Forms.CheckBox();
			this.bank0_chk = new System.Windows.Forms.CheckBox();
			this.Bank2_FilePath = new System.Windows.Forms.TextBox();
			this.Bank0_FilePath = new System.Windows.Forms.TextBox();
			this.Bank1_FilePath = new System.Windows.Forms.TextBox();
			this.btnCanel = new System.Windows.Forms.Button();
			this.mtbSiteType1 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType2 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType3 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType4 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType5 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType6 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType7 = new System.Windows.Forms.MaskedTextBox();
			this.mtbSiteType8 = new System.Windows.Forms.MaskedTextBox();
			this.ToolBarStrip.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// UARTBackgroundWorker
			// 
			this.UARTBackgroundWorker.WorkerReportsProgress = true;
			this.UARTBackgroundWorker.WorkerSupportsCancellation = true;
			this.UARTBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.UARTBackgroundWorker_DoWork);
			this.UARTBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.UARTBackgroundWorker_ProgressChanged);
			this.UARTBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.UARTBackgroundWorker_RunWorkerCompleted);
			// 
			// PortToolComboBox
			// 
			this.PortToolComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.PortToolComboBox.Font = new System.Drawing.Font("Courier New", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.PortToolComboBox.Name = "PortToolComboBox";
			this.PortToolComboBox.Size = new System.Drawing.Size(80, 39);
			this.PortToolComboBox.ToolTipText = "Select COM Port";
			this.PortToolComboBox.Visible = false;
			// 
			// BaudRateToolComboBox
			// 
			this.BaudRateToolComboBox.AutoToolTip = true;
			this.BaudRateToolComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.BaudRateToolComboBox.Enabled = false;
			this.BaudRateToolComboBox.Font = new System.Drawing.Font("Courier New", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.BaudRateToolComboBox.Items.AddRange(new object[] {
			"115200",
			"57600",
			"38400",
			"28800",
			"19200"});
			this.BaudRateToolComboBox.Name = "BaudRateToolComboBox";
			this.BaudRateToolComboBox.Size = new System.Drawing.Size(90, 39);
			this.BaudRateToolComboBox.ToolTipText = "Select Baudrate";
			this.BaudRateToolComboBox.Visible = false;
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
			this.toolStripSeparator1.Visible = false;
			// 
			// StartConsoleToolButton
			// 
			this.StartConsoleToolButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.StartConsoleToolButton.Image = ((System.Drawing.Image)(resources.GetObject("StartConsoleToolButton.Image")));
			this.StartConsoleToolButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.StartConsoleToolButton.Name = "StartConsoleToolButton";
			this.StartConsoleToolButton.Size = new System.Drawing.Size(36, 36);
			this.StartConsoleToolButton.Text = "Start Console ";
			this.StartConsoleToolButton.Visible = false;
			this.StartConsoleToolButton.Click += new System.EventHandler(this.StartConsoleToolButton_Click);
			// 
			// StopConsoleToolButton
			// 
			this.StopConsoleToolButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.StopConsoleToolButton.Enabled = false;
			this.StopConsoleToolButton.Image = ((System.Drawing.Image)(resources.GetObject("StopConsoleToolButton.Image")));
			this.StopConsoleToolButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.StopConsoleToolButton.Name = "StopConsoleToolButton";
			this.StopConsoleToolButton.Size = new System.Drawing.Size(36, 36);
			this.StopConsoleToolButton.Text = "Stop Console";
			this.StopConsoleToolButton.Visible = false;
			this.StopConsoleToolButton.Click += new System.EventHandler(this.StopConsoleToolButton_Click);
			// 
			// ClearConsoleToolButton
			// 
			this.ClearConsoleToolButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.ClearConsoleToolButton.Image = ((System.Drawing.Image)(resources.GetObject("ClearConsoleToolButton.Image")));
			this.ClearConsoleToolButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.ClearConsoleToolButton.Name = "ClearConsoleToolButton";
			this.ClearConsoleToolButton.Size = new System.Drawing.Size(36, 36);
			this.ClearConsoleToolButton.Text = "Clear Console";
			this.ClearConsoleToolButton.Click += new System.EventHandler(this.ClearConsoleToolButton_Click);
			// 
			// SaveConsoleToolButton
			// 
			this.SaveConsoleToolButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.SaveConsoleToolButton.Image = ((System.Drawing.Image)(resources.GetObject("SaveConsoleToolButton.Image")));
			this.SaveConsoleToolButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.SaveConsoleToolButton.Name = "SaveConsoleToolButton";
			this.SaveConsoleToolButton.Size = new System.Drawing.Size(36, 36);
			this.SaveConsoleToolButton.Text = "Save Console";
			this.SaveConsoleToolButton.Click += new System.EventHandler(this.SaveConsoleToolButton_Click);
			// 
			// ToolBarStrip
			// 
			this.ToolBarStrip.GripMargin = new System.Windows.Forms.Padding(0);
			this.ToolBarStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.ToolBarStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
			this.ToolBarStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.PortToolComboBox,
			this.BaudRateToolComboBox,
			this.StartConsoleToolButton,
			this.StopConsoleToolButton,
			this.toolStripSeparator2,
			this.tsBtn_USBCheckSPI,
			this.tsBtn_USBBurnSPI,
			this.toolStripSeparator4,
			this.tsBtn_USBCheckEP,
			this.tsBtn_BurnEP,
			this.toolStripSeparator1,
			this.SaveConsoleToolButton,
			this.ClearConsoleToolButton,
			this.toolStripSeparator5,
			this.tDetailChecksum,
			this.tUpdateSubMCU,
			this.QuickChecksum_BT,
			this.tBurnSPIFlash,
			this.CancelButton1});
			this.ToolBarStrip.Location = new System.Drawing.Point(0, 0);
			this.ToolBarStrip.Name = "ToolBarStrip";
			this.ToolBarStrip.Padding = new System.Windows.Forms.Padding(3);
			this.ToolBarStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.ToolBarStrip.Size = new System.Drawing.Size(906, 45);
			this.ToolBarStrip.Stretch = true;
			this.ToolBarStrip.TabIndex = 5;
			this.ToolBarStrip.Text = "toolStrip1";
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
			this.toolStripSeparator2.Visible = false;
			// 
			// tsBtn_USBCheckSPI
			// 
			this.tsBtn_USBCheckSPI.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtn_USBCheckSPI.Image = ((System.Drawing.Image)(resources.GetObject("tsBtn_USBCheckSPI.Image")));
			this.tsBtn_USBCheckSPI.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBtn_USBCheckSPI.Name = "tsBtn_USBCheckSPI";
			this.tsBtn_USBCheckSPI.Size = new System.Drawing.Size(36, 36);
			this.tsBtn_USBCheckSPI.Text = "EE Checksum";
			this.tsBtn_USBCheckSPI.Click += new System.EventHandler(this.tsBtn_USBCheckSPI_Click);
			// 
			// tsBtn_USBBurnSPI
			// 
			this.tsBtn_USBBurnSPI.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtn_USBBurnSPI.Image = ((System.Drawing.Image)(resources.GetObject("tsBtn_USBBurnSPI.Image")));
			this.tsBtn_USBBurnSPI.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBtn_USBBurnSPI.Name = "tsBtn_USBBurnSPI";
			this.tsBtn_USBBurnSPI.Size = new System.Drawing.Size(36, 36);
			this.tsBtn_USBBurnSPI.Text = "Burn EE";
			this.tsBtn_USBBurnSPI.Visible = false;
			this.tsBtn_USBBurnSPI.Click += new System.EventHandler(this.tsBtn_USBBurnSPI_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 39);
			this.toolStripSeparator4.Visible = false;
			// 
			// tsBtn_USBCheckEP
			// 
			this.tsBtn_USBCheckEP.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtn_USBCheckEP.Image = ((System.Drawing.Image)(resources.GetObject("tsBtn_USBCheckEP.Image")));
			this.tsBtn_USBCheckEP.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBtn_USBCheckEP.Name = "tsBtn_USBCheckEP";
			this.tsBtn_USBCheckEP.Size = new System.Drawing.Size(36, 36);
			this.tsBtn_USBCheckEP.Text = "Compare EE with EP";
			this.tsBtn_USBCheckEP.Visible = false;
			this.tsBtn_USBCheckEP.Click += new System.EventHandler(this.tsBtn_USBCheckEP_Click);
			// 
			// tsBtn_BurnEP
			// 
			this.tsBtn_BurnEP.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtn_BurnEP.Image = ((System.Drawing.Image)(resources.GetObject("tsBtn_BurnEP.Image")));
			this.tsBtn_BurnEP.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBtn_BurnEP.Name = "tsBtn_BurnEP";
			this.tsBtn_BurnEP.Size = new System.Drawing.Size(36, 36);
			this.tsBtn_BurnEP.Text = "Burn EP from EE";
			this.tsBtn_BurnEP.Visible = false;
			this.tsBtn_BurnEP.Click += new System.EventHandler(this.tsBtn_BurnEP_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(6, 39);
			// 
			// tDetailChecksum
			// 
			this.tDetailChecksum.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tDetailChecksum.Image = ((System.Drawing.Image)(resources.GetObject("tDetailChecksum.Image")));
			this.tDetailChecksum.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tDetailChecksum.Name = "tDetailChecksum";
			this.tDetailChecksum.Size = new System.Drawing.Size(36, 36);
			this.tDetailChecksum.Text = "Update Main Chip";
			this.tDetailChecksum.Click += new System.EventHandler(this.DetailChecksum_Click);
			// 
			// tUpdateSubMCU
			// 
			this.tUpdateSubMCU.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tUpdateSubMCU.Image = global::GangWriter.Properties.Resources.GangWriter_S;
			this.tUpdateSubMCU.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tUpdateSubMCU.Name = "tUpdateSubMCU";
			this.tUpdateSubMCU.Size = new System.Drawing.Size(36, 36);
			this.tUpdateSubMCU.Text = "Update Sub-Chip";
			this.tUpdateSubMCU.ToolTipText = "Update Sub-Chip";
			this.tUpdateSubMCU.Visible = false;
			this.tUpdateSubMCU.Click += new System.EventHandler(this.tUpdateSubMCU_Click);
			// 
			// QuickChecksum_BT
			// 
			this.QuickChecksum_BT.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.QuickChecksum_BT.Image = ((System.Drawing.Image)(resources.GetObject("QuickChecksum_BT.Image")));
			this.QuickChecksum_BT.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.QuickChecksum_BT.Name = "QuickChecksum_BT";
			this.QuickChecksum_BT.Size = new System.Drawing.Size(36, 36);
			this.QuickChecksum_BT.Text = "SPI Checksum";
			this.QuickChecksum_BT.Visible = false;
			this.QuickChecksum_BT.Click += new System.EventHandler(this.QuickButton_Click);
			// 
			// tBurnSPIFlash
			// 
			this.tBurnSPIFlash.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tBurnSPIFlash.Image = ((System.Drawing.Image)(resources.GetObject("tBurnSPIFlash.Image")));
			this.tBurnSPIFlash.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tBurnSPIFlash.Name = "tBurnSPIFlash";
			this.tBurnSPIFlash.Size = new System.Drawing.Size(36, 36);
			this.tBurnSPIFlash.Text = "Burn SPI Flash";
			this.tBurnSPIFlash.Visible = false;
			this.tBurnSPIFlash.Click += new System.EventHandler(this.tBurnSPIFlash_Click);
			// 
			// CancelButton1
			// 
			this.CancelButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.CancelButton1.Enabled = false;
			this.CancelButton1.Image = ((System.Drawing.Image)(resources.GetObject("CancelButton1.Image")));
			this.CancelButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.CancelButton1.Name = "CancelButton1";
			this.CancelButton1.Size = new System.Drawing.Size(36, 36);
			this.CancelButton1.Text = "Cancel Detail Checksum Operation";
			this.CancelButton1.Visible = false;
			this.CancelButton1.Click += new System.EventHandler(this.CancelButton1_Click);
			// 
			// CharRichTextBox
			// 
			this.CharRichTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.CharRichTextBox.AutoWordSelection = true;
			this.CharRichTextBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.CharRichTextBox.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.CharRichTextBox.DetectUrls = false;
			this.CharRichTextBox.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.CharRichTextBox.ForeColor = System.Drawing.SystemColors.ControlText;
			this.CharRichTextBox.ImeMode = System.Windows.Forms.ImeMode.Off;
			this.CharRichTextBox.Location = new System.Drawing.Point(0, 72);
			this.CharRichTextBox.Margin = new System.Windows.Forms.Padding(0);
			this.CharRichTextBox.Name = "CharRichTextBox";
			this.CharRichTextBox.ReadOnly = true;
			this.CharRichTextBox.ShowSelectionMargin = true;
			this.CharRichTextBox.Size = new System.Drawing.Size(906, 441);
			this.CharRichTextBox.TabIndex = 6;
			this.CharRichTextBox.Text = "";
			this.CharRichTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CharRichTextBox_KeyDown);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.ProgressStatusBar,
			this.MessageStatusBar});
			this.statusStrip1.Location = new System.Drawing.Point(0, 509);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(906, 26);
			this.statusStrip1.TabIndex = 7;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// ProgressStatusBar
			// 
			this.ProgressStatusBar.AutoToolTip = true;
			this.ProgressStatusBar.Name = "ProgressStatusBar";
			this.ProgressStatusBar.Size = new System.Drawing.Size(270, 20);
			this.ProgressStatusBar.Step = 1;
			this.ProgressStatusBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.ProgressStatusBar.ToolTipText = "Progress";
			// 
			// MessageStatusBar
			// 
			this.MessageStatusBar.AutoSize = false;
			this.MessageStatusBar.AutoToolTip = true;
			this.MessageStatusBar.Font = new System.Drawing.Font("Batang", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.MessageStatusBar.Name = "MessageStatusBar";
			this.MessageStatusBar.Size = new System.Drawing.Size(619, 21);
			this.MessageStatusBar.Spring = true;
			this.MessageStatusBar.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbBinFileSize
			// 
			this.tbBinFileSize.Location = new System.Drawing.Point(553, 12);
			this.tbBinFileSize.Name = "tbBinFileSize";
			this.tbBinFileSize.Size = new System.Drawing.Size(18, 22);
			this.tbBinFileSize.TabIndex = 9;
			this.tbBinFileSize.Visible = false;
			// 
			// m_lbMessage
			// 
			this.m_lbMessage.AutoSize = true;
			this.m_lbMessage.Location = new System.Drawing.Point(692, 50);
			this.m_lbMessage.Name = "m_lbMessage";
			this.m_lbMessage.Size = new System.Drawing.Size(0, 12);
			this.m_lbMessage.TabIndex = 127;
			// 
			// bank2_chk
			// 
			this.bank2_chk.AllowDrop = true;
			this.bank2_chk.AutoSize = true;
			this.bank2_chk.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bank2_chk.ForeColor = System.Drawing.Color.Maroon;
			this.bank2_chk.Location = new System.Drawing.Point(12, 101);
			this.bank2_chk.Name = "bank2_chk";
			this.bank2_chk.Size = new System.Drawing.Size(70, 20);
			this.bank2_chk.TabIndex = 131;
			this.bank2_chk.Text = "Bank 2";
			this.bank2_chk.UseVisualStyleBackColor = true;
			this.bank2_chk.Visible = false;
			// 
			// bank1_chk
			// 
			this.bank1_chk.AutoSize = true;
			this.bank1_chk.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bank1_chk.ForeColor = System.Drawing.Color.Maroon;
			this.bank1_chk.Location = new System.Drawing.Point(12, 72);
			this.bank1_chk.Name = "bank1_chk";
			this.bank1_chk.Size = new System.Drawing.Size(70, 20);
			this.bank1_chk.TabIndex = 132;
			this.bank1_chk.Text = "Bank 1";
			this.bank1_chk.UseVisualStyleBackColor = true;
			this.bank1_chk.Visible = false;
			// 
			// bank0_chk
			// 
			this.bank0_chk.AutoSize = true;
			this.bank0_chk.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
			this.bank0_chk.ForeColor = System.Drawing.Color.Maroon;
			this.bank0_chk.Location = new System.Drawing.Point(12, 48);
			this.bank0_chk.Name = "bank0_chk";
			this.bank0_chk.Size = new System.Drawing.Size(70, 20);
			this.bank0_chk.TabIndex = 133;
			this.bank0_chk.Text = "Bank 0";
			this.bank0_chk.UseVisualStyleBackColor = true;
			this.bank0_chk.Visible = false;
			// 
			// Bank2_FilePath
			// 
			this.Bank2_FilePath.Location = new System.Drawing.Point(91, 100);
			this.Bank2_FilePath.Name = "Bank2_FilePath";
			this.Bank2_FilePath.Size = new System.Drawing.Size(595, 22);
			this.Bank2_FilePath.TabIndex = 129;
			this.Bank2_FilePath.Visible = false;
			// 
			// Bank0_FilePath
			// 
			this.Bank0_FilePath.Location = new System.Drawing.Point(6, 46);
			this.Bank0_FilePath.Name = "Bank0_FilePath";
			this.Bank0_FilePath.ReadOnly = true;
			this.Bank0_FilePath.Size = new System.Drawing.Size(680, 22);
			this.Bank0_FilePath.TabIndex = 128;
			// 
			// Bank1_FilePath
			// 
			this.Bank1_FilePath.Location = new System.Drawing.Point(91, 72);
			this.Bank1_FilePath.Name = "Bank1_FilePath";
			this.Bank1_FilePath.Size = new System.Drawing.Size(595, 22);
			this.Bank1_FilePath.TabIndex = 130;
			this.Bank1_FilePath.Visible = false;
			// 
			// btnCanel
			// 
			this.btnCanel.Enabled = false;
			this.btnCanel.Location = new System.Drawing.Point(852, 44);
			this.btnCanel.Name = "btnCanel";
			this.btnCanel.Size = new System.Drawing.Size(50, 50);
			this.btnCanel.TabIndex = 134;
			this.btnCanel.Text = "Cancel";
			this.btnCanel.UseVisualStyleBackColor = true;
			this.btnCanel.Visible = false;
			this.btnCanel.Click += new System.EventHandler(this.btnCanel_Click);
			// 
			// mtbSiteType1
			// 
			this.mtbSiteType1.Location = new System.Drawing.Point(812, 46);
			this.mtbSiteType1.Name = "mtbSiteType1";
			this.mtbSiteType1.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType1.TabIndex = 135;
			this.mtbSiteType1.Visible = false;
			this.mtbSiteType1.Click += new System.EventHandler(this.mtbSiteType1_Click);
			// 
			// mtbSiteType2
			// 
			this.mtbSiteType2.Location = new System.Drawing.Point(812, 72);
			this.mtbSiteType2.Name = "mtbSiteType2";
			this.mtbSiteType2.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType2.TabIndex = 136;
			this.mtbSiteType2.Visible = false;
			this.mtbSiteType2.Click += new System.EventHandler(this.mtbSiteType2_Click);
			// 
			// mtbSiteType3
			// 
			this.mtbSiteType3.Location = new System.Drawing.Point(772, 46);
			this.mtbSiteType3.Name = "mtbSiteType3";
			this.mtbSiteType3.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType3.TabIndex = 137;
			this.mtbSiteType3.Visible = false;
			this.mtbSiteType3.Click += new System.EventHandler(this.mtbSiteType3_Click);
			// 
			// mtbSiteType4
			// 
			this.mtbSiteType4.Location = new System.Drawing.Point(772, 72);
			this.mtbSiteType4.Name = "mtbSiteType4";
			this.mtbSiteType4.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType4.TabIndex = 138;
			this.mtbSiteType4.Visible = false;
			this.mtbSiteType4.Click += new System.EventHandler(this.mtbSiteType4_Click);
			// 
			// mtbSiteType5
			// 
			this.mtbSiteType5.Location = new System.Drawing.Point(732, 46);
			this.mtbSiteType5.Name = "mtbSiteType5";
			this.mtbSiteType5.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType5.TabIndex = 139;
			this.mtbSiteType5.Visible = false;
			this.mtbSiteType5.Click += new System.EventHandler(this.mtbSiteType5_Click);
			// 
			// mtbSiteType6
			// 
			this.mtbSiteType6.Location = new System.Drawing.Point(732, 72);
			this.mtbSiteType6.Name = "mtbSiteType6";
			this.mtbSiteType6.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType6.TabIndex = 140;
			this.mtbSiteType6.Visible = false;
			this.mtbSiteType6.Click += new System.EventHandler(this.mtbSiteType6_Click);
			// 
			// mtbSiteType7
			// 
			this.mtbSiteType7.Location = new System.Drawing.Point(692, 46);
			this.mtbSiteType7.Name = "mtbSiteType7";
			this.mtbSiteType7.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType7.TabIndex = 141;
			this.mtbSiteType7.Visible = false;
			this.mtbSiteType7.Click += new System.EventHandler(this.mtbSiteType7_Click);
			// 
			// mtbSiteType8
			// 
			this.mtbSiteType8.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.mtbSiteType8.ForeColor = System.Drawing.SystemColors.WindowText;
			this.mtbSiteType8.Location = new System.Drawing.Point(692, 72);
			this.mtbSiteType8.Name = "mtbSiteType8";
			this.mtbSiteType8.Size = new System.Drawing.Size(34, 22);
			this.mtbSiteType8.TabIndex = 142;
			this.mtbSiteType8.Visible = false;
			this.mtbSiteType8.Click += new System.EventHandler(this.mtbSiteType8_Click);
			// 
			// MainForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(906, 535);
			this.Controls.Add(this.mtbSiteType8);
			this.Controls.Add(this.mtbSiteType7);
			this.Controls.Add(this.mtbSiteType6);
			this.Controls.Add(this.mtbSiteType5);
			this.Controls.Add(this.mtbSiteType4);
			this.Controls.Add(this.mtbSiteType3);
			this.Controls.Add(this.mtbSiteType2);
			this.Controls.Add(this.mtbSiteType1);
			this.Controls.Add(this.btnCanel);
			this.Controls.Add(this.bank2_chk);
			this.Controls.Add(this.bank1_chk);
			this.Controls.Add(this.bank0_chk);
			this.Controls.Add(this.Bank2_FilePath);
			this.Controls.Add(this.Bank0_FilePath);
			this.Controls.Add(this.Bank1_FilePath);
			this.Controls.Add(this.m_lbMessage);
			this.Controls.Add(this.tbBinFileSize);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.CharRichTextBox);
			this.Controls.Add(this.ToolBarStrip);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Windows Updater Ver 0.08";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Resize += new System.EventHandler(this.MainForm_Resize);
			this.ToolBarStrip.ResumeLayout(false);
			this.ToolBarStrip.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		void InitializeNotification()
		{
			USB_init();
		}

		private IntPtr m_HidNotification;
		private IntPtr m_ComNotification;

		/// <summary>
		/// Registers this window for device-interface notifications twice: once for the HID class
		/// GUID from HidD_GetHidGuid and once for the fixed class GUID below. Each struct is
		/// marshalled into a temporary unmanaged buffer and freed after its registration call. A
		/// failed registration writes the Win32 error into m_lbMessage in red, which several
		/// operations then treat as a missing device.
		/// </summary>
		void USB_init()
		{
			DM.DEV_BROADCAST_DEVICEINTERFACE dbcc = new DM.DEV_BROADCAST_DEVICEINTERFACE();
			// The size field must equal the marshalled size of the struct handed to
			// RegisterDeviceNotification.
			dbcc.dbcc_size = Marshal.SizeOf(dbcc);
			dbcc.dbcc_devicetype = DM.DBT_DEVTYP_DEVICEINTERFACE;
			Guid classGuid;
			classGuid = new Guid();
			HID.HidD_GetHidGuid(ref  classGuid);
			dbcc.dbcc_classguid = classGuid;
			IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(dbcc.dbcc_size);
			Marshal.StructureToPtr(dbcc, devBroadcastDeviceInterfaceBuffer, true);
			m_HidNotification = DM.RegisterDeviceNotification(this.Handle, devBroadcastDeviceInterfaceBuffer, DM.DEVICE_NOTIFY_WINDOW_HANDLE);
			if (m_HidNotification == IntPtr.Zero)
			{
				HandlePage1Exception(CMessages.GetLastWin32ErrorToString());
			}
			Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);

			Guid classGuidCom = new Guid(0x86E0D1E0, 0x8089, 0x11D0, 0x9C, 0xE4, 0x08, 0x00, 0x3E, 0x30, 0x1F, 0x73);
			// Only the class GUID changes for the second registration; size and device type carry
			// over from the first.
			dbcc.dbcc_classguid = classGuidCom;
			devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(dbcc.dbcc_size);
			Marshal.StructureToPtr(dbcc, devBroadcastDeviceInterfaceBuffer, true);
			m_ComNotification = DM.RegisterDeviceNotification(this.Handle, devBroadcastDeviceInterfaceBuffer, DM.DEVICE_NOTIFY_WINDOW_HANDLE);
			if (m_ComNotification == IntPtr.Zero)
			{
				HandlePage1Exception(CMessages.GetLastWin32ErrorToString());
			}
			Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);

		}

		/// <summary>
		/// _report is bound to the worker here, after construction; every worker operation reports
		/// through it, so none may start before Load.
		/// </summary>
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			PortToolComboBox.Items.Clear();
			_report = new ProgressReport(UARTBackgroundWorker);
		}

#region Console Functions
		private string[] filter;
		private int numberoffilter = 10;

		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			CharRichTextBox.AutoScrollOffset = new Point(CharRichTextBox.Top + CharRichTextBox.Height, CharRichTextBox.Bottom + CharRichTextBox.Width);
		}

		private void ClearConsoleToolButton_Click(object sender, System.EventArgs e)
		{
			CharRichTextBox.Clear();
		}


		/// <summary>
		/// Ignored while the worker is busy. When NUMOFFILTER is missing or not a number, int.Parse
		/// throws, the error goes to the status bar and the console run still starts. Filter
		/// entries FILTER0 up to FILTER(n-1) are read only for a positive count.
		/// </summary>
		private void StartConsoleToolButton_Click(object sender, System.EventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				return;
			}

			try
			{
				numberoffilter = int.Parse(System.Configuration.ConfigurationSettings.AppSettings["NUMOFFILTER"]);
				if (numberoffilter > 0)
				{
					filter = new string[numberoffilter];

					for (int i = 0; i < filter.Length; i++)
					{
						filter[i] = System.Configuration.ConfigurationSettings.AppSettings["FILTER" + i];
					}
				}
			}
			catch (System.Exception StartConsoleToolButton_Exception)
			{
				WriteErr(StartConsoleToolButton_Exception.Message);
			}
			UARTBackgroundWorker.RunWorkerAsync(OPTYPE.CONSOLE);
		}


		/// <summary>
		/// These set the status bar text and are called both on the UI thread and directly from
		/// worker code such as ProgVfy; WriteErr also plays the system Hand sound and turns the
		/// text red.
		/// </summary>
		public void WriteMsg(string msg)
		{
			MessageStatusBar.ForeColor = System.Drawing.SystemColors.ControlText;
			MessageStatusBar.Text = msg;
		}
		public void WriteErr(string msg)
		{
			System.Media.SystemSounds.Hand.Play();
			MessageStatusBar.ForeColor = System.Drawing.Color.Red;
			MessageStatusBar.Text = msg;
		}

		/// <summary>
		/// Keeps the console bounded. Example: at 131072 characters, the last 65536 are selected
		/// and their RTF replaces the whole content, so formatting survives the trim. Moving the
		/// caret to the end and focusing the box scroll the new text into view.
		/// </summary>
		private void DisplayDataToConsole(string data)
		{
			//check the buffer
			if (CharRichTextBox.TextLength >= ConsoleBufferSize * 2)
			{
				CharRichTextBox.Select(CharRichTextBox.TextLength - ConsoleBufferSize, ConsoleBufferSize);
				CharRichTextBox.Rtf = CharRichTextBox.SelectedRtf;
				CharRichTextBox.SelectionStart = CharRichTextBox.TextLength;
			}

			CharRichTextBox.AppendText(data);
			CharRichTextBox.SelectionStart = CharRichTextBox.TextLength;
			CharRichTextBox.Focus();
		}


		private void SaveConsoleToolButton_Click(object sender, System.EventArgs e)
		{
			SaveFileDialog.Filter = "TEXT(*.txt)|*.txt|Rich Text Format(*.rtf)|*.rtf";
			SaveFileDialog.Title = "Save Console Content";
			if (DialogResult.OK == SaveFileDialog.ShowDialog())
			{
				try
				{
					// FilterIndex is 1-based: 1 is the .txt entry saved as plain text, and 2 is
					// the .rtf entry saved as rich text.
					RichTextBoxStreamType txttype = (1 == SaveFileDialog.FilterIndex) ? RichTextBoxStreamType.PlainText : RichTextBoxStreamType.RichText;
					CharRichTextBox.SaveFile(SaveFileDialog.FileName, txttype);
				}
				catch (System.Exception SaveConsoleToolButton_Exception)
				{
					WriteErr(SaveConsoleToolButton_Exception.Message);
				}
			}
		}


		/// <summary>
		/// While an operation runs, closing is refused and CLOSEAP is queued. The form really
		/// closes when the worker finishes with cancellation pending, because RunWorkerCompleted
		/// then calls Close again.
		/// </summary>
		private void MainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				UARTBackgroundWorker.CancelAsync();
				e.Cancel = true;
				_nextop = OPTYPE.CLOSEAP;
			}
		}

		delegate void SetStartConsleBTHandler(object sender, bool s);
		/// <summary>
		/// Called from BurnSPIFlashFromUSB's finally block on the worker thread, so it marshals to
		/// UpdateConsoleBT; the delegate's first parameter is a sender, hence the form in the
		/// argument array. Start is enabled when s is true and Stop is enabled when it is false.
		/// </summary>
		void SetStarConsoleBT(bool s)
		{
			try
			{
				if (this.InvokeRequired)
				{
					object[] arguments = new object[2] { this, s };
					this.Invoke(new SetStartConsleBTHandler(UpdateConsoleBT), arguments);
				}
				else
				{
					StartConsoleToolButton.Enabled = s;
					StopConsoleToolButton.Enabled = !s;
				}
			}
			catch (System.Exception SetStarConsleBT_Exception)
			{
				WriteErr(SetStarConsleBT_Exception.Message);
			}
		}
		void UpdateConsoleBT(object sender, bool s)
		{
			StartConsoleToolButton.Enabled = s;
			StopConsoleToolButton.Enabled = !s;
		}
		/// <summary>
		/// Carries a console string through Invoke to UpdateConsole.
		/// </summary>
		private class ConsoleRXEvent : System.EventArgs
		{
			public string _dat;
			public ConsoleRXEvent(string dat)
			{
				_dat = dat;
			}
		}

		delegate void ConsleRXEventHandler(object sender, ConsoleRXEvent e);

		/// <summary>
		/// Invoke blocks the worker until the text is appended, so console output keeps the order
		/// of the calls. Any exception is dropped, so console output cannot end the calling
		/// operation.
		/// </summary>
		void ShowConsoleMsg(string dat)
		{
			try
			{
				if (this.InvokeRequired)
				{
					ConsoleRXEvent e = new ConsoleRXEvent(dat);
					object[] arguments = new object[2] { this, e };
					this.Invoke(new ConsleRXEventHandler(UpdateConsole), arguments);
				}
				else
				{
					DisplayDataToConsole(dat);
				}
			}
			catch
			{
			}
		}

		private void UpdateConsole(object sender, ConsoleRXEvent e)
		{
			DisplayDataToConsole(e._dat);
		}
#endregion


		void CnacelToolButton_Click(object sender, System.EventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				UARTBackgroundWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Runs on the worker thread and dispatches on the OPTYPE argument. Exceptions thrown by an
		/// operation end DoWork and reach RunWorkerCompleted as e.Error.
		/// </summary>
		void UARTBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			OPTYPE optype = (OPTYPE)e.Argument;
			if (optype == OPTYPE.BURNSPIFLASHFROMUSB)
			{
				// Key mode 6 suppresses the start and end timestamps.
				if (this.isForHDCP != 6)
					ShowConsoleMsg(string.Format("Start time : {0}\n", DateTime.Now.ToString("T")));
				// btnCanel.Enabled doubles as the run flag: ProgVfy and the BurnSPIFlashFromUSB
				// loop stop once it turns false, so it is enabled before the burn and disabled
				// after it returns normally.
				changeBtnEnable(true);
				// A path containing .h00 or .H00 anywhere takes the multi-bank GoProgVerify route;
				// any other path is streamed as one file.
				if (Bank0_FilePath.Text.Contains(".h00") || Bank0_FilePath.Text.Contains(".H00"))
				{
					this.BurnSPIFlashFromUSBforEPF025();
				}
				else
				{
					BurnSPIFlashFromUSB();
				}
				if (this.isForHDCP != 6)
					ShowConsoleMsg(string.Format("End time : {0}\n", DateTime.Now.ToString("T")));
				changeBtnEnable(false);
			}
			else if (optype == OPTYPE.BURNEPFLASHFROMUSB)
			{
				BurnEPFlashFromUSB();
			}
			else if (optype == OPTYPE.UPDATEMCUFROMUSB)
			{
				UpdateMainChipFromUSB();
			}
			else if (optype == OPTYPE.CHECKEPFLASHFROMUSB)
			{
				CheckEPFlashFromUSB();
			}
			else if (optype == OPTYPE.CHECKSPIFLASHFROMUSB)
			{
				CheckSPIFlashFromUSB();
			}

			// Setting Cancel when a cancel was requested makes RunWorkerCompleted see Cancelled
			// and start the queued _nextop.
			if (UARTBackgroundWorker.CancellationPending)
			{
				e.Cancel = true;
			}

		}
		delegate void btnCallBack(bool flag);
		/// <summary>
		/// Marshals to the UI thread when needed, then sets the flag that the burn loops poll.
		/// </summary>
		private void changeBtnEnable(bool flag)
		{


			if (this.InvokeRequired)
			{
				btnCallBack btnCallBack = new btnCallBack(changeBtnEnable);
				this.Invoke(btnCallBack, new object[] { flag });
			}
			else
			{
				this.btnCanel.Enabled = flag;
			}


		}

		/// <summary>
		/// Runs on the UI thread after DoWork returns, when the worker is idle, so RunWorkerAsync
		/// here cannot hit a busy worker. Queued operations start only from the Cancelled branch,
		/// because every queueing caller also calls CancelAsync. A cancel with nothing queued, as
		/// from the Stop or Cancel buttons, starts nothing.
		/// </summary>
		void UARTBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
			{ // start the operation that was queued while the worker was busy

				if (_nextop == OPTYPE.BURNSPIFLASH)
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNSPIFLASH);
				}
				else if (_nextop == OPTYPE.BURNSPIFLASHFROMUSB)
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNSPIFLASHFROMUSB);
				}
				else if (_nextop == OPTYPE.BURNEPFLASHFROMUSB)
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNEPFLASHFROMUSB);
				}
				else if (_nextop == OPTYPE.UPDATEMCUFROMUSB)
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.UPDATEMCUFROMUSB);
				}
				else if (_nextop == OPTYPE.CHECKEPFLASHFROMUSB)
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.CHECKEPFLASHFROMUSB);
				}
				else if (_nextop == OPTYPE.CHECKSPIFLASHFROMUSB)
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.CHECKSPIFLASHFROMUSB);
				}
				else if (_nextop == OPTYPE.CLOSEAP)
				{
					this.Close();
				}
				_nextop = OPTYPE.NONE;
			}
			else
			{
				if (e.Error != null)
				{
					WriteErr(e.Error.Message);
				}
			}
		}
		/// <summary>
		/// Parses fixed columns of two text dump lines. The four address bytes sit at columns 0x2C,
		/// 0x2F, 0x32 and 0x35 (two hex digits plus a separator each) and are packed big-endian;
		/// four 8-bit shifts push any incoming saddr value fully out of the 32-bit uint. The
		/// length's high byte comes from column 0x38 of the first line and its low byte from column
		/// 0x0B of the second.
		/// </summary>
		void GetAddrLen(string addr_00h, string addr_10h, ref uint saddr, ref ushort len)
		{
			string snum = string.Empty;
			for (int i = 0; i < 4; i++)
			{
				saddr <<= 8;
				snum = addr_00h.Substring(0x2C + i * 2 + i, 2);
				saddr |= byte.Parse(snum, System.Globalization.NumberStyles.HexNumber);
			}
			snum = addr_00h.Substring(0x38, 2);
			len = byte.Parse(snum, System.Globalization.NumberStyles.HexNumber);
			len <<= 8;
			snum = addr_10h.Substring(0x0B, 2);
			len |= byte.Parse(snum, System.Globalization.NumberStyles.HexNumber);
		}
		/// <summary>
		/// Sums the 16 hex bytes at columns 0x0B, 0x0E, up to 0x38, so the line must be at least 58
		/// characters long. The largest possible total, 16 × 255 = 4080, fits in the ushort.
		/// </summary>
		ushort GetLineSum(string line)
		{
			ushort sum = 0;
			string linechksum = string.Empty;
			for (int i = 0; i < 16; i++)
			{
				linechksum = line.Substring(0x0B + i * 2 + i, 2);
				sum += byte.Parse(linechksum, System.Globalization.NumberStyles.HexNumber);
			}
			return sum;
		}
		/// <summary>
		/// Reads binFileLength bytes eight at a time and echoes each group as hex on its own
		/// console line, then returns the reader positioned after the dump.
		/// </summary>
		BinaryReader openBinFile()
		{
			System.Windows.Forms.OpenFileDialog openBinFile = new OpenFileDialog();
			Stream myStream = openBinFile.OpenFile();
			BinaryReader bf = new BinaryReader(myStream);
			for (long pos = 0; pos < binFileLength; pos += 8)
			{
				byte[] bb = bf.ReadBytes(8);
				for (int bbindex = 0; bbindex < 8; bbindex++)
				{
					ShowConsoleMsg(bb[bbindex].ToString("X2") + " ");
				}
				ShowConsoleMsg("\n");
			}
			return bf;
		}

		/// <summary>
		/// Requests cancellation without queueing anything, so no operation follows.
		/// </summary>
		private void StopConsoleToolButton_Click(object sender, System.EventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				UARTBackgroundWorker.CancelAsync();
			}
		}

		void QuickButton_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// This opens the file dialog and burns the chosen file as a main-chip update.
		/// tUpdateSubMCU_Click does the same for the sub-chip.
		/// </summary>
		void DetailChecksum_Click(object sender, System.EventArgs e)
		{
			this.isUpdateMainMCU = true;
			this.isUpdateSubMCU = false;
			// The flags must be set before the shared handler runs, because the worker reads them
			// when BurnSPIFlashFromUSB starts.
			tsBtn_USBBurnSPI_Click(sender, e);
		}

		/// <summary>
		/// Runs on the worker thread and shows its confirmation box from there. With a device
		/// present it sends the program-MCU command with a five-byte payload. After a 500 ms pause
		/// it lists serial-style ports through FCBase and updates through the first one.
		/// </summary>
		public void UpdateMainChipFromUSB()
		{
			string Info = "Warrning : The next step will refresh the Main Chip, Continue?";
			string title = "Update Main Chip Procedure";
			DialogResult result = MessageBox.Show(Info, title,
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
			if (result == DialogResult.Yes)
			{
				byte[] buff = new byte[8];
				CUSB uPort = new CUSB();
				if (m_strUSBSymbolicLinks.Length != 0)
				{
					uPort.Open(m_strUSBSymbolicLinks[0]);
					byte len = 0;
					buff[len++] = 0x45;
					buff[len++] = 0x50;
					buff[len++] = 0x39;
					buff[len++] = 0x36;
					buff[len++] = 0x33;
					buff = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_MCU, buff, len);
				}
				
				System.Threading.Thread.Sleep(500);
				ports = EnumPort();
				if (ports.Length != 0)
				{
					// Column 0 of the port table is the name; column 1 is what InitialFC later
					// returns.
					this.UpdateMessage(ports[0, 0]);
					this.portname = ports[0, 0];
					GoProgVerify_UpdateMCU();
				}

			}
		}

		/// <summary>
		/// Reports with a null user state come from WriteProgress and carry a percentage. Text
		/// reports carry a ProgressReport and are shown by type; MCUID reports fall to the default
		/// branch and are not shown. Everything is dropped while a cancel is pending.
		/// </summary>
		void UARTBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			ProgressReport report = (ProgressReport)e.UserState;
			if (UARTBackgroundWorker.CancellationPending)
			{ //ignore progress if cancel is pending
				return;
			}
			if (report != null)
			{
				switch (report.type)
				{
					case ProgressReport.ReportType.MESSAGE:
						{
							WriteMsg(report.message);
						}
						break;
					case ProgressReport.ReportType.ERROR:
						{
							WriteErr(report.message);
						}
						break;
					default:
						break;
				}
			}
			else
			{
				if (e.ProgressPercentage >= 0)
				{
					ProgressStatusBar.Value = e.ProgressPercentage;
				}
			}

		}

		/// <summary>
		/// Requests cancellation only; nothing is queued.
		/// </summary>
		private void CancelButton1_Click(object sender, EventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				UARTBackgroundWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Only the Yes answer does anything. It records the chosen file's length and starts or
		/// queues BURNSPIFLASH, which has no branch in DoWork.
		/// </summary>
		private void tBurnSPIFlash_Click(object sender, EventArgs e)
		{

			string message = "Yes : burn SPI flash from PC\r\nNo : burn SPI flash from USB\r\n";
			string caption = "Burn SPI flash from PC?";
			MessageBoxButtons buttons = MessageBoxButtons.YesNo;
			MessageBoxIcon icon = MessageBoxIcon.Information;

			DialogResult result = MessageBox.Show(message, caption, buttons, icon);

			if (result == DialogResult.Yes)
			{
				Stream myStream;
				OpenFileDialog openFileDialog1 = new OpenFileDialog();

				openFileDialog1.InitialDirectory = "";
				openFileDialog1.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
				openFileDialog1.FilterIndex = 1;
				openFileDialog1.RestoreDirectory = true;

				if (openFileDialog1.ShowDialog() == DialogResult.OK)
				{
					if ((myStream = openFileDialog1.OpenFile()) != null)
					{
						binFileLength = myStream.Length;
						myStream.Close();
					}
				}

				if (UARTBackgroundWorker.IsBusy)
				{
					_nextop = OPTYPE.BURNSPIFLASH;
					UARTBackgroundWorker.CancelAsync();
				}
				else
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNSPIFLASH);
				}
			}
		}

		private void tPCselectBinfile_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Same flow as DetailChecksum_Click with the sub-chip flag set instead.
		/// </summary>
		private void tUpdateSubMCU_Click(object sender, EventArgs e)
		{
			this.isUpdateMainMCU = false;
			this.isUpdateSubMCU = true;
			tsBtn_USBBurnSPI_Click(sender, e);
		}
		/// <summary>
		/// On arrival, the message turns black and, unless a chip update has just finished, the
		/// program-MCU command is sent to the first device. When an update has just finished, the
		/// flag is cleared instead, so only that one arrival is skipped. On removal, the message
		/// turns red, which later operations read as no device.
		/// </summary>
		void OnUSBChanged(bool bEnable)
		{
			if (bEnable)
			{
				UpdateMessage(CMessages.Get(16));
				if (this.USBupdateFinish == false)
				{
					if (m_strUSBSymbolicLinks.Length == 0)
					{
						throw new Exception(CMessages.Get(21));
					}
					CUSB uPort = new CUSB();
					uPort.Open(m_strUSBSymbolicLinks[0]);
					byte[] bt = new byte[8];
					byte len = 0;
					bt[len++] = 0x45;
					bt[len++] = 0x50;
					bt[len++] = 0x39;
					bt[len++] = 0x36;
					bt[len++] = 0x33;

					bt = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_MCU, bt, len);
					uPort.Close();
				}
				else { this.USBupdateFinish = false; }



			}
			else
			{
				HandlePage1Exception(CMessages.Get(17));
			}
		}
		/// <summary>
		/// One entry per site, indexed site-1. Get_EP_Site_Type fills them, chip updates zero them,
		/// and the mtbSiteType click handlers print them.
		/// </summary>
		public byte[] ADC_set;
		public byte[] Site_type;
		private ProgressReport _report;
		/// <summary>
		/// Yellow for SITE_NONE, gray for an ADC byte of 0xFF, otherwise green when the byte is
		/// within 4 of the type's target and red when it is not. Example: SITE_021J targets 97, so
		/// 93..101 give green while 92 and 102 give red. Types without a case, such as SITE_036,
		/// keep ret true and show green. The byte is promoted to int before the subtraction, so
		/// values below the target are not wrapped.
		/// </summary>
		private Color Get_Site_Color(byte type, byte value)
		{
			bool ret = true;
			if (type == (byte)SITE_TYPE.SITE_NONE)
				return Color.Yellow;
			if (value == 0xFF)
				return Color.Gray;
			switch (type)
			{
				case (byte)SITE_TYPE.SITE_005N:
					if (Math.Abs(value - 206) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_021J:
					if (Math.Abs(value - 97) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_021K:
					if (Math.Abs(value - 51) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_025A:
				case (byte)SITE_TYPE.SITE_021A:
					if (Math.Abs(value - 159) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_021S:
					if (Math.Abs(value - 63) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_021:
					if (Math.Abs(value - 110) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_025:
					if (Math.Abs(value - 128) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_021C:
				case (byte)SITE_TYPE.SITE_021U:
					if (Math.Abs(value - 13) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_021D:
					if (Math.Abs(value - 27) < 5)
						ret = true;
					else
						ret = false;
					break;
				case (byte)SITE_TYPE.SITE_035:
					if (Math.Abs(value - 176) < 5)
						ret = true;
					else
						ret = false;
					break;
                case (byte)SITE_TYPE.SITE_92A2S:
                    if (Math.Abs(value - 186) < 5)
                        ret = true;
                    else
                        ret = false;
                    break;
			}
			if (ret)
				return Color.GreenYellow;
			return Color.Red;
		}
		/// <summary>
		/// If m_lbMessage is red, all eight boxes and arrays are cleared. Otherwise each site 1..8
		/// is asked for its type: reply byte 3 is stored as the ADC value and byte 4 as the type. A
		/// failed request yields eight zero bytes, which is SITE_NONE and shows yellow. site_type
		/// stays empty, so the box text is always cleared.
		/// </summary>
		private void Get_EP_Site_Type()
		{
			byte length;
			if (m_lbMessage.ForeColor == Color.Red)
			{
				mtbSiteType1.Text = mtbSiteType2.Text = mtbSiteType3.Text = mtbSiteType4.Text =
				mtbSiteType5.Text = mtbSiteType6.Text = mtbSiteType7.Text = mtbSiteType8.Text = "";
				mtbSiteType1.BackColor = mtbSiteType2.BackColor = mtbSiteType3.BackColor = mtbSiteType4.BackColor =
				mtbSiteType5.BackColor = mtbSiteType6.BackColor = mtbSiteType7.BackColor = mtbSiteType8.BackColor = Color.White;
				for (int i = 0; i < 8; i++)
				{
					this.ADC_set[i] = Site_type[i] = 0;
				}
				return;
			}
			for (int i = 1; i <= 8; i++)
			{
				string site_type = "";
				byte[] bt = new byte[8];
				length = 0;
				bt[length++] = (byte)i;
				bt = UsbUserDefineCmdSend(
					USB_OPCode.USER_DEFINE_GET_EP_SITE_TYPE, bt, length);
				ADC_set[i - 1] = bt[3];
				Site_type[i - 1] = bt[4];
				switch (i)
				{
					case 1:
						mtbSiteType1.Text = site_type;
						mtbSiteType1.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 2:
						mtbSiteType2.Text = site_type;
						mtbSiteType2.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 3:
						mtbSiteType3.Text = site_type;
						mtbSiteType3.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 4:
						mtbSiteType4.Text = site_type;
						mtbSiteType4.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 5:
						mtbSiteType5.Text = site_type;
						mtbSiteType5.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 6:
						mtbSiteType6.Text = site_type;
						mtbSiteType6.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 7:
						mtbSiteType7.Text = site_type;
						mtbSiteType7.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
					case 8:
						mtbSiteType8.Text = site_type;
						mtbSiteType8.BackColor = Get_Site_Color(bt[4], bt[3]);
						break;
				}
			}
		}

		private void UpdateMessage(string strMessage)
		{
			m_lbMessage.ForeColor = Color.Black;
			m_lbMessage.Text = strMessage;
		}

		/// <summary>
		/// The red ForeColor set here is the flag that OpenUSBTran and the check and burn methods
		/// test before touching the device.
		/// </summary>
		private void HandlePage1Exception(string strMsgException)
		{
			m_lbMessage.ForeColor = Color.Red;
			m_lbMessage.Text = strMsgException;
		}

		/// <summary>
		/// Device-change messages are handled first, and then still passed to the base procedure.
		/// </summary>
		protected override void WndProc(ref Message wndMessage)
		{
			if (wndMessage.Msg == DM.WM_DEVICECHANGE)
			{
				OnDeviceChanged(ref wndMessage);
			}
			base.WndProc(ref wndMessage);
		}

		/// <summary>
		/// Only the two WParam codes tested here are handled, and only broadcasts whose header type
		/// is a device interface. Arrival and removal both re-enumerate, so the new device count
		/// alone decides between the enabled and disabled paths. The firmware version is printed
		/// only when it is above zero.
		/// </summary>
		void OnDeviceChanged(ref Message wndMessage)
		{
			DM.DEV_BROADCAST_HDR dbcHeader;
			if ((IntPtr)0x8000 == wndMessage.WParam
				|| wndMessage.WParam.ToInt32() == 0x8004)
			{
				dbcHeader = (DM.DEV_BROADCAST_HDR)Marshal.PtrToStructure(
					wndMessage.LParam, typeof(DM.DEV_BROADCAST_HDR));
				if (DM.DBT_DEVTYP_DEVICEINTERFACE == dbcHeader.dbch_devicetype)
				{
					m_strUSBSymbolicLinks = CUSB._EnumPorts_();
					if (m_strUSBSymbolicLinks.Length == 0)
					{
						OnUSBChanged(false);
					}
					else
					{
						OnUSBChanged(true);
						if (CUSB.Get_FirmwareVersion() > 0)
						{
							ShowConsoleMsg(string.Format("Connected bin file version is {0}\n",
							CUSB.Get_FirmwareVersion().ToString("D")));
						}
					}
				}
			}
		}

		/// <summary>
		/// Each call opens the first device, sends one SMBus command and waits 1 ms. Every
		/// exception, including the no-device one, is caught and dropped.
		/// </summary>
		void OnCmdSend(byte addr, byte cmd)
		{
			try
			{
				if (m_strUSBSymbolicLinks.Length == 0)
				{
					throw new Exception(CMessages.Get(21));
				}
				CUSB uPort = new CUSB();
				uPort.Open(m_strUSBSymbolicLinks[0]);
				uPort.SmbusCmdSend(addr, cmd);
				System.Threading.Thread.Sleep(1);
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		void OnCmdRead(byte addr, byte cmd)
		{
			byte ret = 0x00;
			try
			{
				if (m_strUSBSymbolicLinks.Length == 0)
				{
					throw new Exception(CMessages.Get(21));
				}
				CUSB uPort = new CUSB();
				uPort.Open(m_strUSBSymbolicLinks[0]);
				uPort.SmbusCmdRead(addr, cmd, ref ret);
				System.Threading.Thread.Sleep(1);
			}
			catch (Exception e)
			{
				e.ToString();
			}

		}
		/// <summary>
		/// Opens the first device for each command and returns its reply. Any failure, including no
		/// device, returns eight zero bytes instead of throwing, so callers reading bytes 3..5 see
		/// zeros.
		/// </summary>
		byte[] UsbUserDefineCmdSend(USB_OPCode opcode, byte[] data, byte length)
		{
			byte[] ret;
			try
			{
				if (m_strUSBSymbolicLinks.Length == 0)
				{
					throw new Exception(CMessages.Get(21));
				}
				CUSB uPort = new CUSB();
				uPort.Open(m_strUSBSymbolicLinks[0]);
				ret = uPort.UserDefineCmd(opcode, data, length);
				System.Threading.Thread.Sleep(1);
			}
			catch (Exception e)
			{
				e.ToString();
				ret = new byte[8];
			}
			return ret;
		}

		/// <summary>
		/// Only .bin files are offered. A successful open sets the bank 0 path and check box,
		/// enables the bank 1 and 2 fields, runs autofillbank and resets MultiHDCPKeyNum so the key
		/// slot sequence restarts at slot 0. Cancelling the dialog or any exception returns false.
		/// </summary>
		public bool openFileAndFillinFilePath()
		{
			bool ret = false;
			try
			{
				Stream myStream;
				OpenFileDialog openFileDialog1 = new OpenFileDialog();

				openFileDialog1.InitialDirectory = "";
				openFileDialog1.Filter = "bin files (*.bin)|*.bin";
				openFileDialog1.FilterIndex = 1;
				openFileDialog1.RestoreDirectory = true;

				if (openFileDialog1.ShowDialog() == DialogResult.OK)
				{
					if ((myStream = openFileDialog1.OpenFile()) != null)
					{
						binFileLength = myStream.Length;
						myStream.Close();
						Bank0_FilePath.Text = openFileDialog1.FileName;
						bank0_chk.Checked = true;
						bank1_chk.Enabled = true;
						Bank1_FilePath.Enabled = true;
						bank2_chk.Enabled = true;
						Bank2_FilePath.Enabled = true;
						autofillbank();
						ret = true;
						this.MultiHDCPKeyNum = 0;
					}
				}
			}
			catch (Exception openFileAndFillinFilePath_Exception)
			{
				WriteErr(openFileAndFillinFilePath_Exception.Message);
			}
			return ret;
		}

		/// <summary>
		/// The burn starts only after a file was picked; if the worker is busy it is queued and the
		/// running job cancelled.
		/// </summary>
		private void tsBtn_USBBurnSPI_Click(object sender, EventArgs e)
		{
			if (this.openFileAndFillinFilePath())
			{
				if (UARTBackgroundWorker.IsBusy)
				{
					_nextop = OPTYPE.BURNSPIFLASHFROMUSB;
					UARTBackgroundWorker.CancelAsync();
				}
				else
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNSPIFLASHFROMUSB);
				}
			}
		}
		/// <summary>
		/// Throws when m_lbMessage is red. With the sub-chip flag set, it clears the flag and
		/// throws, so the flag does not carry into the next run. Nothing happens when no bank is
		/// checked.
		/// </summary>
		private void BurnSPIFlashFromUSBforEPF025()
		{
			if (m_lbMessage.ForeColor == Color.Red)
				throw new Exception("Plesase check USB");
			if (this.isUpdateSubMCU == true)
			{
				this.isUpdateSubMCU = false;
				throw new Exception("Please check the code is suitable for sub-chip");
			}
			if (bank0_chk.Checked || bank1_chk.Checked || bank2_chk.Checked)
			{

				Cursor.Current = Cursors.WaitCursor;
				ProgressStatusBar.Value = 0;
				if (this.GoProgVerify(false))
					System.Media.SystemSounds.Asterisk.Play();
				else
					System.Media.SystemSounds.Hand.Play();
				Cursor.Current = Cursors.Default;
			}
		}
		/// <summary>
		/// Uses one device session for all banks. One erase command with payload 0xFF comes first.
		/// Then each checked bank is written by ProgVfy and closed with PROGRAM_SPI_FINISH carrying
		/// bank, checksum high, checksum low and XOR. A failed bank stops the banks after it, and
		/// the finally block closes the port on every path.
		/// </summary>
		private bool GoProgVerify(bool onlyverify)
		{
			bool ret = true;
			byte[] tobuf;
			byte length = 0;
			tobuf = new byte[8];
			ushort checksum = 0;
			ushort cs = 0;
			uint csl = 0;
			byte xor = 0;
			byte xor1 = 0;
			CUSB uPort = new CUSB();
			try
			{
				string optionstr = (onlyverify ? "Verify " : "Write ");
				
				OpenUSBTran(ref uPort);

				length = 1;
				tobuf[0] = 0xFF;
				uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_ERASE_SPI, tobuf, length);

				// Write Bank0
				if (bank0_chk.Checked)
				{
					ShowConsoleMsg("Program Bank0 Flash");
					ret = ProgVfy(0, onlyverify, ref uPort, ref cs, ref csl, ref xor);
					optionstr += "Bank0 ";
					ShowConsoleMsg(string.Format("Bank0 Checksum : 0x{0}, XOR : 0x{1}, Length : {2}\n\n",
					cs.ToString("X4"), xor.ToString("X2"), csl.ToString("D")));

					length = 0;
					tobuf[length++] = 0;
					tobuf[length++] = (byte)(cs >> 8);
					tobuf[length++] = (byte)(cs);
					tobuf[length++] = (byte)(xor);
					tobuf = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SPI_FINISH, tobuf, length);

					// Per-bank sums roll into 16-bit and XOR totals and are reset for the next
					// bank. Example: bank 0 with checksum 0x1234 and XOR 0x5A, then bank 1 with
					// 0x0100 and 0x0F, gives total 0x1334 and XOR 0x55.
					checksum += cs;
					xor1 ^= xor;
					cs = xor = 0;
					csl = 0;
				}
				if (ret)
				{
					if (bank1_chk.Checked)
					{
						ShowConsoleMsg("Program Bank1 Flash");
						ret = ProgVfy(1, onlyverify, ref uPort, ref cs, ref csl, ref xor);
						optionstr += "Bank1 ";
						ShowConsoleMsg(string.Format("Bank1 Checksum : 0x{0}, XOR : 0x{1}, Length : {2}\n\n",
						cs.ToString("X4"), xor.ToString("X2"), csl.ToString("D")));

						length = 0;
						tobuf[length++] = 1;
						tobuf[length++] = (byte)(cs >> 8);
						tobuf[length++] = (byte)(cs);
						tobuf[length++] = (byte)(xor);
						tobuf = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SPI_FINISH, tobuf, length);

						checksum += cs;
						xor1 ^= xor;
						cs = xor = 0;
						csl = 0;
					}
				}
				if (ret)
				{
					if (bank2_chk.Checked)
					{
						ShowConsoleMsg("Program Bank2 Flash");
						ret = ProgVfy(2, onlyverify, ref uPort, ref cs, ref csl, ref xor);
						optionstr += "Bank2 ";
						ShowConsoleMsg(string.Format("Bank2 Checksum : 0x{0}, XOR : 0x{1}, Length : {2}\n\n",
						cs.ToString("X4"), xor.ToString("X2"), csl.ToString("D")));

						length = 0;
						tobuf[length++] = 2;
						tobuf[length++] = (byte)(cs >> 8);
						tobuf[length++] = (byte)(cs);
						tobuf[length++] = (byte)(xor);
						tobuf = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SPI_FINISH, tobuf, length);

						checksum += cs;
						xor1 ^= xor;
					}
				}
				ShowConsoleMsg(string.Format("Total Checksum : 0x{0}, XOR : 0x{1}\n\n",
					checksum.ToString("X4"), xor1.ToString("X2")));

				if (ret)
				{
					WriteMsg(optionstr + " OK!");
				}
			}
			catch (Exception e)
			{
				WriteErr(e.Message);
				ret = false;
			}
			finally
			{
				uPort.Close();
			}

			return ret;
		}
		/// <summary>
		/// An empty name or a missing file throws before any allocation. Otherwise the caller's
		/// array is replaced by a new 128 KiB array of 0xFF, and the parser fills it and sets the
		/// start and end addresses. On a parser failure the caller's buffer becomes null and the
		/// exception is rethrown.
		/// </summary>
		private void LoadFile(string file, ref byte[] buf, ref uint startaddr, ref uint endaddr)
		{
			if (string.Empty == file)
			{
				throw new Exception(Msg.GetStr(MsgId.ERR_FILE_NOT_SPECIFIED));
			}
			if (!File.Exists(file))
			{
				throw new Exception(Msg.GetStr(MsgId.ERR_FILE_NOT_EXIST));
			}
			buf = new byte[BANK_SIZE];
			for (int i = 0; i < buf.Length; i++)
			{
				buf[i] = BUFDEFAULTVALUE;
			}
			try
			{
				IFilePaser fp = null;
				string extname = Path.GetExtension(file).ToUpper();
				// The extension is upper-cased and tested with Contains, so .H00, .H01 and .HEX
				// all go to HexFile; everything else is read as binary.
				if (extname.Contains(".H"))
				{
					fp = new HexFile();
				}
				else
				{
					fp = new BinFile();
				}
				fp.read(file, buf, ref startaddr, ref endaddr);
			}
			catch (Exception e)
			{
				buf = null;
				throw (e);
			}
		}
		/// <summary>
		/// Writes one 512-byte block to the sub-chip. The block index is reset once with an empty
		/// payload, then 128 four-byte packets are sent while adding each byte to the 16-bit sum
		/// (which wraps) and XORing it into xor.
		/// </summary>
		private void writeSubMCUFlash(ref CUSB uPort, ref byte[] towrite, byte bank, byte i, byte startblock,
		  ref ushort cs, ref uint csl, ref byte xor)
		{
			byte[] tobuf1 = new byte[8];
			byte j = 0;

			for (int k = 0; k < UART_BB_BLOCK_SIZE; k += 4)
			{
				if (k == 0)
				{
					j = 0x00;
					tobuf1 = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_RESET_SUBMCU_BLOCK_IDX, tobuf1, j);
				}
				j = 0x00;
				tobuf1[j++] = towrite[k];
				tobuf1[j++] = towrite[k + 1];
				tobuf1[j++] = towrite[k + 2];
				tobuf1[j++] = towrite[k + 3];
				tobuf1 = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_WRITE_SUBMCU_BLOCK_DATA, tobuf1, j);
				cs += (ushort)(towrite[k] + towrite[k + 1] + towrite[k + 2] + towrite[k + 3]);
				xor ^= (byte)(towrite[k] ^ towrite[k + 1] ^ towrite[k + 2] ^ towrite[k + 3]);
				// Only true at k = 508, the last packet; the block number sent is csl / 512 taken
				// before csl grows, so the first call programs block 0 and the next block 1.
				if (k != 0 && (k + 4) % UART_BB_BLOCK_SIZE == 0)
				{
					j = 0x00;
					tobuf1[j++] = (byte)(csl / UART_BB_BLOCK_SIZE);
					tobuf1 = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SUBMCU_BLOCK, tobuf1, j);
				}
			}

			csl += UART_BB_BLOCK_SIZE;
		}
		/// <summary>
		/// Writes one 512-byte block as two 256-byte halves. The device index is reset at k = 0 and
		/// k = 256, and a half is programmed after the packets at k = 252 and k = 508. The running
		/// sum and XOR are updated as in writeSubMCUFlash.
		/// </summary>
		private void writeSPIFlash(ref CUSB uPort, ref byte[] towrite, byte bank, byte i, byte startblock,
			  ref ushort cs, ref uint csl, ref byte xor)
		{
			byte[] tobuf1 = new byte[8];
			byte j = 0;

			for (int k = 0; k < UART_BB_BLOCK_SIZE; k += 4)
			{
				if ((k % 256) == 0)
				{
					j = 0x00;
					tobuf1 = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_RESET_BLOCK_INDEX, tobuf1, j);
				}
				j = 0x00;
				tobuf1[j++] = towrite[k];
				tobuf1[j++] = towrite[k + 1];
				tobuf1[j++] = towrite[k + 2];
				tobuf1[j++] = towrite[k + 3];
				tobuf1 = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_WRITE_BLOCK_DATA, tobuf1, j);
				cs += (ushort)(towrite[k] + towrite[k + 1] + towrite[k + 2] + towrite[k + 3]);
				xor ^= (byte)(towrite[k] ^ towrite[k + 1] ^ towrite[k + 2] ^ towrite[k + 3]);
				if (k != 0 && (k + 4) % 256 == 0)
				{
					byte block = i;
					if (bank != 0)
						block -= startblock;
					j = 0x00;
					// Half numbers are block × 2 for the first half and block × 2 + 1 for the
					// second. Banks other than 0 number blocks from startblock. Example: bank 1
					// with startblock 64 and i = 65 gives block 1, halves 2 and 3; bank 0 with i =
					// 3 gives halves 6 and 7.
					tobuf1[j++] = (byte)((k < UART_BB_BLOCK_SIZE / 2) ? block * 2 : (block * 2) + 1);
					tobuf1[j++] = bank;
					tobuf1 = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SPI_BLOCK, tobuf1, j);
				}
			}

			csl += UART_BB_BLOCK_SIZE;
		}

		/// <summary>
		/// Bank 0 and 1 take their own path fields; any other bank number uses Bank2_FilePath.
		/// </summary>
		private bool ProgVfy(byte bank, bool onlyverify, ref CUSB uPort, ref ushort cs, ref uint csl, ref byte xor)
		{
			bool ret = true;
			string file = this.Bank2_FilePath.Text;
			uint startaddr = 0;
			uint endaddr = 0;
			byte[] buf = new byte[1];
			if (bank == 0) file = this.Bank0_FilePath.Text;
			else if (1 == bank) file = this.Bank1_FilePath.Text;
			try
			{
				LoadFile(file, ref buf, ref startaddr, ref endaddr);
				if (bank != 0)
				{
					startaddr = (startaddr < MIN_BNAK1_2_ADDR) ? MIN_BNAK1_2_ADDR : startaddr;
				}
               
				// Blocks are address / 512, rounded down. Example: startaddr 0x8000 and endaddr
				// 0xFFFF give blocks 64..127, so blockcount is 64.
				byte startblock = (byte)(startaddr / UART_BB_BLOCK_SIZE);
                byte endblock = (byte)(endaddr / UART_BB_BLOCK_SIZE);

				byte[] towrite = new byte[UART_BB_BLOCK_SIZE];
				byte blockcount = (byte)(endblock - startblock + 1);
				byte blockindex = 1;
				WriteMsg(Msg.GetStr(MsgId.SET_BANK) + " : " + bank);

               
				// onlyverify changes only the status text; the same writeSPIFlash call runs either
				// way.
				for (byte i = startblock; i <= endblock; i++)
				{
					// The percentage is reported before each block and counts skipped blocks too.
					// Example: with 64 blocks the first report is 1 and the last is 100.
					_report.WriteProgress((int)(((double)(blockindex) / (double)(blockcount)) * 100.0));
					// btnCanel turning false is the cancel signal; leaving here keeps the blocks
					// already written.
					if (btnCanel.Enabled == false)
					{
						break;
					}
					if ((((blockindex - 1) % 60) == 0))
						this.ShowConsoleMsg("\n");
					// Blocks 56..63 are skipped, but blockindex still advances so progress stays
					// proportional.
					if (i < MINSKIP_BANK0_BLOCK || i > MAXSKIP_BANK0_BLOCK)
					{
						ushort curAddr = (ushort)(i * UART_BB_BLOCK_SIZE);
						Array.Copy(buf, (int)curAddr, towrite, 0, UART_BB_BLOCK_SIZE);

						writeSPIFlash(ref uPort, ref towrite, bank, i, startblock, ref cs, ref csl, ref xor);
						if (!onlyverify)
							WriteMsg(string.Format("Write Bank:{0},Block:{1},Address:0x{2:X04}", bank, i, curAddr));
						WriteMsg(string.Format("Read  Bank:{0},Block:{1},Address:0x{2:X04}", bank, i, curAddr));
						WriteMsg(string.Format("Verify  Bank:{0},Block:{1},Address:0x{2:X04}", bank, i, curAddr));
						if (!ret)
							break;
						this.ShowConsoleMsg(".");
					}
					blockindex++;

				}
				string opstr = (onlyverify ? Msg.GetStr(MsgId.VERIFY_BLOCK) : Msg.GetStr(MsgId.WRITE_BLOCK));
				if (ret)
					WriteMsg(opstr + " [" + startblock.ToString("d") + "-" + endblock.ToString("d") + "] " + Msg.GetStr(MsgId.OK));
			}
			catch (Exception e)
			{
				WriteErr(e.Message);
				ret = false;
			}
			this.ShowConsoleMsg("\n");
			return ret;
		}

		/// <summary>
		/// Throws instead of opening when the USB flag is red or no device is listed; otherwise it
		/// opens the first device into the caller's CUSB.
		/// </summary>
		private void OpenUSBTran(ref CUSB uport)
		{
			if (m_lbMessage.ForeColor == Color.Red)
				throw new Exception("Plesase check USB");
			if (m_strUSBSymbolicLinks.Length == 0)
			{
				throw new Exception(CMessages.Get(21));
			}
			uport.Open(m_strUSBSymbolicLinks[0]);
		}
		/// <summary>
		/// The loop walks 328-byte records as 41 rows of 8 bytes; checksum adds the first 7 bytes
		/// of each row and checkxor adds all 8. ret is set to true after the loop, so every input
		/// returns true, and BurnSPIFlashFromUSB takes the zero-padded key path whenever isForHDCP
		/// is nonzero.
		/// </summary>
		private bool file_check_hdcp_key(ref byte[] buf, ref uint startaddr, ref uint endaddr)
		{
			UInt32 length = endaddr - startaddr + 1;
			byte checksum = 0x00, checkxor = 0x00;
			bool ret = false;
			if ((length % 328) == 0)
			{
				UInt32 number = length / 328;
				for (int i = 0; i < number; i++)
				{
					for (int j = 0; j < 41; j++)
					{
						for (int k = 0; k < 8; k++)
						{
							if (k < 7)
								checksum += buf[i * 328 + j * 8 + k];
							checkxor += buf[i * 328 + j * 8 + k];
						}
					}
					if ((checksum & 0xff) == 0 && (checkxor & 0xff) == 0)
					{
						ret = true;
					}
					else
					{
						ret = false;
					}
				}
			}
			ret = true;
			return ret;
		}

		delegate void BinFileCallback(string inS);

		/// <summary>
		/// Marshals to the UI thread when needed; BurnEPFlashFromUSB calls it through SetNextFile
		/// from the worker.
		/// </summary>
		private void SetBinFileText(string inString)
		{
			if (this.InvokeRequired)
			{
				object[] arguments = new object[1] { inString };
				BinFileCallback d = new BinFileCallback(SetBinFileText);
				this.Invoke(d, arguments);
			}
			else
			{
				this.Bank0_FilePath.Text = inString;
			}

		}
		/// <summary>
		/// Moves the bank 0 file into the done subfolder beside it, creating the folder first.
		/// File.Move throws when a file of that name is already there.
		/// </summary>
		private void MoveDone()
		{
			string fileDir = System.IO.Path.GetDirectoryName(this.Bank0_FilePath.Text);
			string doneDir = fileDir + "\\" + DONEDIR;
			if (!System.IO.Directory.Exists(doneDir))
			{
				System.IO.Directory.CreateDirectory(doneDir);
			}
			System.IO.File.Move(this.Bank0_FilePath.Text,
				doneDir + "\\" + System.IO.Path.GetFileName(this.Bank0_FilePath.Text));
		}
		/// <summary>
		/// Expects a name of the form prefix_NNNNN and sets the path to the next number. Example:
		/// key_00041.bin becomes key_00042.bin in the same folder. The split is at the first
		/// underscore, so a prefix holding an underscore, or fewer than five digits after it, makes
		/// Substring or uint.Parse throw.
		/// </summary>
		private void SetNextFile()
		{
			string fileTitle = Path.GetFileNameWithoutExtension(this.Bank0_FilePath.Text);
			int offset = fileTitle.IndexOf("_");
			if (offset == 0 || offset == -1)
			{
				WriteErr("File name formate error! Can't auto load next bin file.");
				return;
			}
			string mainFileName = fileTitle.Substring(0, offset);
			uint fileCount = uint.Parse(fileTitle.Substring(offset + 1, 5), System.Globalization.NumberStyles.Integer);
			string nextFile = String.Format("{0}\\{1}_{2:D5}{3}",
			System.IO.Path.GetDirectoryName(this.Bank0_FilePath.Text),
			mainFileName,
			fileCount + 1,
			System.IO.Path.GetExtension(this.Bank0_FilePath.Text));
			this.SetBinFileText(nextFile);
		}
		/// <summary>
		/// Streams the bank 0 file as one image, either to SPI flash or, for chip updates, to the
		/// sub-chip or main chip over ICP. Exceptions print an NG banner and are rethrown with the
		/// same message. The port is closed and the Start console button re-enabled whatever
		/// happens.
		/// </summary>
		private void BurnSPIFlashFromUSB()
		{
			byte[] buff = new byte[8];
			byte len = 0;
			ushort cs = 0;
			byte xor = 0;
			// Chip updates first clear the site display and arrays, then ask for confirmation on
			// the worker thread. Any answer but Yes returns before the device is opened.
			if (isUpdateSubMCU || isUpdateMainMCU)
			{
				this.mtbSiteType1.Text = this.mtbSiteType2.Text = this.mtbSiteType3.Text = this.mtbSiteType4.Text =
				this.mtbSiteType5.Text = this.mtbSiteType6.Text = this.mtbSiteType7.Text = this.mtbSiteType8.Text = "";
				this.mtbSiteType1.BackColor = this.mtbSiteType2.BackColor = this.mtbSiteType3.BackColor = this.mtbSiteType4.BackColor =
				this.mtbSiteType5.BackColor = this.mtbSiteType6.BackColor = this.mtbSiteType7.BackColor = this.mtbSiteType8.BackColor = Color.White;
				for (int i = 0; i < 8; i++)
				{
					this.ADC_set[i] = this.Site_type[i] = 0;
				}
				string Info = "Warrning : The next step will refresh the Sub Chip, Continue?";
				string title = "Update Sub Chip Procedure";
				if (isUpdateMainMCU)
				{
					Info = "Warrning : The next step will refresh the Main Chip, Continue?";
					title = "Update Main Chip Procedure";
				}
				DialogResult result = MessageBox.Show(Info, title,
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (result != DialogResult.Yes)
				{
					return;
				}
			}

			CUSB uPort = new CUSB();
			try
			{
				if (m_strUSBSymbolicLinks.Length == 0)
				{
					throw new Exception(CMessages.Get(21));
				}
				uPort.Open(m_strUSBSymbolicLinks[0]);

				if (isUpdateSubMCU)
					ShowConsoleMsg("Update all Sub-Chip");
				else if (isUpdateMainMCU)
					ShowConsoleMsg("Update Main Chip\n");
				else if (this.isForHDCP == 6)
					ShowConsoleMsg(" " + this.Bank0_FilePath.Text.Substring(this.Bank0_FilePath.Text.LastIndexOf(@"\") + 1) + " ");
				else
					ShowConsoleMsg("Burn EEPROM");
				if (isUpdateSubMCU)
					this._report.WriteMsg(string.Format("Updating All Sub-Chip from PC"));
				else if (isUpdateMainMCU)
					this._report.WriteMsg(string.Format("Updating Main Chip from PC"));
				else if (this.isForHDCP == 6)
					this._report.WriteMsg(string.Format("Updating EEPROM from PC"));
				else
					this._report.WriteMsg(string.Format("Updating All EEPROM from PC"));
				byte[] filebuf = new byte[1];
				uint startaddr = 0, endaddr = 0;
				uint addr = 0;
				uint cs_l = 0;
				byte block = 0;
				LoadFile(Bank0_FilePath.Text, ref filebuf, ref startaddr, ref endaddr);
				bool termiate_addr_added = false;
				if (this.isForHDCP > 0)
				{
					termiate_addr_added = file_check_hdcp_key(ref filebuf, ref startaddr, ref endaddr);
				}
				// A main-chip image must carry the five marker bytes at offsets 0x10..0x14;
				// otherwise nothing is written. Byte 0 is then printed as the version, followed by
				// every nonzero byte from offsets 16..126 as characters.
				if (isUpdateMainMCU)
				{
					if (filebuf[0x10] != (byte)'E' || filebuf[0x11] != (byte)'P' ||
						filebuf[0x12] != (byte)'9' || filebuf[0x13] != (byte)'6' || filebuf[0x14] != (byte)'3') {
						throw new Exception("Plesase use EP963x bin file, do not use other bin file, or it may cause damage");
					}
					int count = 0;
					this.ShowConsoleMsg(string.Format("Update bin file version is {0}\n", filebuf[0].ToString("d")));
					this.ShowConsoleMsg("Update bin file is for ");
					foreach(byte a in filebuf) {
						if(count > 15 && count < 127 && a != 0){
							this.ShowConsoleMsg(string.Format("{0}", (char)a));
						}
						count++;
					}
				}
				// Zero-pads from the byte after endaddr up to the next 512-byte boundary. Example:
				// startaddr 0 and endaddr 0x2FF give 768 bytes, rounded up to 2 blocks, so offsets
				// 0x300..0x3FF become 0x00 instead of 0xFF.
				if (termiate_addr_added) {
					uint l = endaddr - startaddr + 1;
					uint finallength = l / UART_BB_BLOCK_SIZE;
					if ((l % UART_BB_BLOCK_SIZE) > 0)
					{
						finallength++;
					}
					for (
						uint k = endaddr + 1;
						k < finallength * UART_BB_BLOCK_SIZE;
						k++)
					{
						filebuf[k] = 0x00;
					}
				}
				TRANSMITTER_STATE state = TRANSMITTER_STATE.init;
				// Counts bytes sent; it drives both the progress percentage and the loop exit. In
				// key mode it starts at startaddr, otherwise at 0.
				long cksum_len = termiate_addr_added ? startaddr : 0;
				// The loop runs until end pushes the counter past endaddr + 512, or until btnCanel
				// is disabled by a cancel.
				do
				{
					switch (state)
					{
						case TRANSMITTER_STATE.init:
							len = 0x00;
							// Chip updates enter ICP with an empty payload. SPI burns erase first
							// with payload 0xFF.
							if (isUpdateSubMCU || isUpdateMainMCU)
								buff = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_SUBMCU_ENTER_ICP, buff, len);
							else
							{
								len = 0x01;
								buff[0] = 0xff;
								if (this.MultiHDCPKeyNum >= 8)
									this.MultiHDCPKeyNum = 0;
								// Key mode 6 erases one site at a time with a one-hot mask and
								// advances the slot. Example: slot 2 sends 0x04 and leaves slot 3.
								// The counter wraps from 8 to 0 before use.
								if (this.isForHDCP == 6)
									buff[0] = (byte)(1 << MultiHDCPKeyNum++);
								buff = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_ERASE_SPI, buff, len);
							}

							state = TRANSMITTER_STATE.start;
							break;
						case TRANSMITTER_STATE.start:

							// Example: endaddr 0x3FF and 512 bytes sent report 512 × 100 / 1023 =
							// 50.
							_report.WriteProgress((int)((cksum_len * 100) / endaddr));
							byte[] tobuf = new byte[UART_BB_BLOCK_SIZE];
							// addr always starts at 0, and the 128 KiB buffer keeps every copy
							// inside the array; bytes past the file are 0xFF fill or zero padding.
							Array.Copy(filebuf, addr, tobuf, 0, UART_BB_BLOCK_SIZE);
							addr += UART_BB_BLOCK_SIZE;
							if (this.isForHDCP != 6)
							{
								// One dot per block and a new console line every 64 blocks, except
								// in key mode 6.
								if (block % 64 == 0)
									ShowConsoleMsg("\n");
								ShowConsoleMsg(".");
							}
							if (isUpdateSubMCU || isUpdateMainMCU)
							{
								// block is post-incremented, so the first block sent is block 0.
								writeSubMCUFlash(ref uPort, ref tobuf, 0, block++, 0, ref cs, ref cs_l, ref xor);
							}
							else
								writeSPIFlash(ref uPort, ref tobuf, 0, block++, 0, ref cs, ref cs_l, ref xor);
							cksum_len += UART_BB_BLOCK_SIZE;
							state = TRANSMITTER_STATE.wait_for_ack;

							break;

						case TRANSMITTER_STATE.wait_for_ack:
							// buff still holds the reply to the init command, because the start
							// state does not replace it. A zero in byte 2 lets the next block go;
							// any other state ends the update, as nothing would refresh it.
							if (buff[2] == 0x00)
							{
								state = TRANSMITTER_STATE.start;
							}
							else
							{
								throw new Exception(Msg.GetStr(MsgId.ERR_ENTER_ICP));
							}
						// Example: with endaddr 0x3FF and a count starting at 0, two blocks are
						// sent (count 512, then 1024). Since 1024 > 1023, the state moves to end.
						if (cksum_len > endaddr) {
							state = TRANSMITTER_STATE.end;
						}
							break;
						case TRANSMITTER_STATE.end:
							if (this.isForHDCP != 6)
								ShowConsoleMsg(string.Format("\r\nFile Length {0} Receive Success\r\n", cksum_len.ToString("d")));
							ShowConsoleMsg(string.Format("Checksum : {0}, Xor : {1}\n", cs.ToString("X4"), xor.ToString("X2")));
							// Forces the counter past endaddr + 512 so the do-while ends after
							// this state.
							cksum_len = endaddr + UART_BB_BLOCK_SIZE + 1;
							
							if(isUpdateSubMCU || isUpdateMainMCU)
							{
								len = 0x00;
								// Marking the update finished makes the next OnUSBChanged(true)
								// skip the program-MCU command once.
								buff = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SUBMCU_FINISHED, buff, len);
                                this.USBupdateFinish = true;
							}else{
								// The finish payload's first byte is 0xD0 combined with the key
								// mode when zero padding was used (mode 6 gives 0xD6), otherwise
								// 0xFF; checksum high, checksum low and XOR follow.
								len = 0x00;
								if(termiate_addr_added)
									buff[len++] = (byte) (0xD0 | this.isForHDCP);
								else
									buff[len++] = 0xFF;
								buff[len++] = (byte) (cs >> 8);
								buff[len++] = (byte) (cs);
								buff[len++] = (byte) (xor);
								buff = uPort.UserDefineCmd(USB_OPCode.USER_DEFINE_PROGRAM_SPI_FINISH, buff, len);
							}
							break;
					}
				}
				while (cksum_len <= (endaddr + UART_BB_BLOCK_SIZE) && (this.btnCanel.Enabled == true));
                _report.WriteProgress(100);
				ShowConsoleMsg("\n\n OOOOO    K    K\n");
				ShowConsoleMsg("O     O   K  K\n");
				ShowConsoleMsg("O     O   KK\n");
				ShowConsoleMsg("O     O   K  K\n");
				ShowConsoleMsg("O     O   K    K\n");
				ShowConsoleMsg(" OOOOO    K      K\n\n\n");
				if (isUpdateSubMCU)
				this._report.WriteMsg(string.Format("Updating All Sub-Chip Finish, Please check LED"));
				else if (isUpdateMainMCU)
					this._report.WriteMsg(string.Format("Updating Main Chip Finish, Please check LED"));
				else
					if (termiate_addr_added)
					{
						// The worker is still running this method, so IsBusy is true:
						// BURNEPFLASHFROMUSB is queued and a cancel requested, and
						// RunWorkerCompleted starts it after DoWork returns.
						this._report.WriteMsg(string.Format("Updating HDCP Key Finish, Please check LED"));
                        if (this.isForHDCP == 6)
                        {
                            if (UARTBackgroundWorker.IsBusy)
                            {
                                _nextop = OPTYPE.BURNEPFLASHFROMUSB;
                                UARTBackgroundWorker.CancelAsync();
                            }
                            else
                            {
                                UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNEPFLASHFROMUSB);
                            }
                        }
					}
					else
						this._report.WriteMsg(string.Format("Updating All EEPROM Finish, Please check LED"));
				// The flags are cleared only on the success path.
				this.isUpdateSubMCU = false;
				this.isUpdateMainMCU = false;
			}
			catch (Exception localException)
			{
				// The NG banner goes to the console, and the rethrown message reaches the status
				// bar through RunWorkerCompleted.
				ShowConsoleMsg("\n\nN     N   GGGGGG\n");
				ShowConsoleMsg("NN    N   G     G\n");
				ShowConsoleMsg("N N   N   G     \n");
				ShowConsoleMsg("N  N  N   G    GGG\n");
				ShowConsoleMsg("N   N N   G     G\n");
				ShowConsoleMsg("N     N    GGGGG\n\n\n");
				throw new Exception(localException.Message);
			}
			finally
			{
				uPort.Close();
				SetStarConsoleBT(true);
			}
		}
		/// <summary>
		/// Sets main-chip mode and starts or queues the USB burn without a file dialog, so the file
		/// already in Bank0_FilePath is used.
		/// </summary>
		private void tsBtn_USBCheckSPI_Click(object sender, EventArgs e)
		{
			this.isUpdateMainMCU = true;
			this.isUpdateSubMCU = false;
			if (UARTBackgroundWorker.IsBusy)
			{
				_nextop = OPTYPE.BURNSPIFLASHFROMUSB;
				UARTBackgroundWorker.CancelAsync();
			}
			else
			{
				UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNSPIFLASHFROMUSB);
			}
		}
		/// <summary>
		/// Asks sites 1..8 for their SPI checksum; reply bytes 3 and 4 form the checksum (high,
		/// then low) and byte 5 is the XOR.
		/// </summary>
		private void CheckSPIFlashFromUSB()
		{
			if (m_lbMessage.ForeColor == Color.Red)
				throw new Exception("Plesase check USB");
			this.ShowConsoleMsg("EE : 2 bytes checksum and 1 byte xor\n");
			for (int i = 1; i <= 8; i++)
			{
				byte[] bt = new byte[8];
				byte len = 0;
				bt[len++] = (byte)i;
				bt = UsbUserDefineCmdSend(USB_OPCode.USER_DEFINE_GET_SPI_CHECKSUM, bt, len);
				this.ShowConsoleMsg(string.Format("Site {0} : checksum {1}{2}, xor {3}\n", i.ToString(), bt[3].ToString("X2"),
				bt[4].ToString("X2"), bt[5].ToString("X2")));
			}
		}

		/// <summary>
		/// Only for a .H00 file. It looks for .H01, then .H02, with the same base name in the same
		/// folder, checking each bank it finds; .H02 is looked for only when .H01 exists. Example:
		/// fw.H00 looks for fw.H01 and fw.H02.
		/// </summary>
		private void autofillbank()
		{
			string file = System.IO.Path.GetExtension(this.Bank0_FilePath.Text).ToUpper();
			if (file == ".H00")
			{
				string dir = System.IO.Path.GetDirectoryName(this.Bank0_FilePath.Text);
				string bank1 = dir + "\\" +
					System.IO.Path.GetFileNameWithoutExtension(this.Bank0_FilePath.Text) + ".H01";
				if (System.IO.File.Exists(bank1))
				{
					this.Bank1_FilePath.Text = bank1;
					this.bank1_chk.Checked = true;
					string bank2 = dir + "\\" +
						System.IO.Path.GetFileNameWithoutExtension(this.Bank0_FilePath.Text) + ".H02";
					if (System.IO.File.Exists(bank2))
					{
						this.Bank2_FilePath.Text = bank2;
						this.bank2_chk.Checked = true;
					}
					else
					{
						this.bank2_chk.Checked = false;
					}
				}
				else
				{
					this.bank1_chk.Checked = false;
				}
			}
		}
		/// <summary>
		/// Refreshes the site boxes once a second and never returns, so it only fits a dedicated
		/// thread.
		/// </summary>
		void pollingSiteState()
		{
			while (true)
			{
				this.Get_EP_Site_Type();
				System.Threading.Thread.Sleep(1000);
			}
		}
		/// <summary>
		/// Prints one dot a second and starts a new line every 64 dots. The byte counter wraps at
		/// 256, a multiple of 64, so the pattern holds. It ends only when its thread is aborted.
		/// </summary>
		void waitingDotCreator()
		{
			byte count = 0;
			while (true)
			{
				if (((++count % 0x40) == 0))
					ShowConsoleMsg("\n");
				ShowConsoleMsg(".");
				System.Threading.Thread.Sleep(1000);
			}
		}
		private void tsBtn_USBCheckEP_Click(object sender, EventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				_nextop = OPTYPE.CHECKEPFLASHFROMUSB;
				UARTBackgroundWorker.CancelAsync();
			}
			else
			{
				UARTBackgroundWorker.RunWorkerAsync(OPTYPE.CHECKEPFLASHFROMUSB);
			}
		}
		/// <summary>
		/// Turns all sites orange and prints progress dots while the first replies are awaited. For
		/// each site it reads the EP checksum and the SPI checksum. Matching bytes 3..5 give green,
		/// an EP reply of all 0xFF gives gray and anything else red; equality is tested first, so
		/// two all-0xFF replies give green.
		/// </summary>
		private void CheckEPFlashFromUSB()
		{

			if (m_lbMessage.ForeColor == Color.Red)
				throw new Exception("Plesase check USB");
			for (byte i = 1; i <= 8; i++)
			{
				SetLEDColor(i, System.Drawing.Color.Orange);
			}
			ThreadStart job = new ThreadStart(this.waitingDotCreator);
			Thread thread = new Thread(job);
			ShowConsoleMsg("Start comparing EE with EP flash, Please wait...\n");
			thread.Start();
			for (byte i = 1; i <= 8; i++)
			{
				byte[] bt, bt2;
				// Both names share one array only until the replies replace them.
				bt = bt2 = new byte[8];
				byte len = 0;
				bt[len++] = i;
				bt = UsbUserDefineCmdSend(USB_OPCode.USER_DEFINE_GET_EP_CHECKSUM, bt, len);
				len = 0;
				bt2[len++] = i;
				bt2 = UsbUserDefineCmdSend(USB_OPCode.USER_DEFINE_GET_SPI_CHECKSUM, bt2, len);
				if (i == 1)
				{
					// The dot thread is aborted once site 1's replies arrive.
					thread.Abort();
					ShowConsoleMsg("\n");
				}

				this.ShowConsoleMsg(string.Format(" EP Site {0} : Checksum 0x{1}{2}, XOR 0x{3}\n", i.ToString(), bt[3].ToString("X2"),
				bt[4].ToString("X2"), bt[5].ToString("X2")));

				this.ShowConsoleMsg(string.Format("SPI Site {0} : Checksum 0x{1}{2}, XOR 0x{3}\n", i.ToString(), bt2[3].ToString("X2"),
				bt2[4].ToString("X2"), bt2[5].ToString("X2")));
				if (bt[3] == bt2[3] && bt[4] == bt2[4] && bt[5] == bt2[5])
				{
					this.ShowConsoleMsg(string.Format("====================================== Compare Success \n"));
					this.SetLEDColor(i, System.Drawing.Color.LightGreen);
				}
				else if (bt[3] == 0xFF && bt[4] == 0xFF && bt[5] == 0xFF)
				{
					this.ShowConsoleMsg(string.Format("====================================== Please check Site {0} \n", i.ToString("d")));
					this.SetLEDColor(i, System.Drawing.Color.Gray);
				}
				else
				{
					this.ShowConsoleMsg(string.Format("====================================== Compare Fail \n"));
					this.SetLEDColor(i, System.Drawing.Color.Red);
				}
			}
		}
		private void tsBtn_BurnEP_Click(object sender, EventArgs e)
		{
			if (UARTBackgroundWorker.IsBusy)
			{
				_nextop = OPTYPE.BURNEPFLASHFROMUSB;
				UARTBackgroundWorker.CancelAsync();
			}
			else
			{
				UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNEPFLASHFROMUSB);
			}
		}
		/// <summary>
		/// Maps sites 1..8 to their boxes; any other index is ignored.
		/// </summary>
		public void SetLEDColor(byte index, System.Drawing.Color inColor)
		{
			switch (index)
			{

				case 1:
					this.mtbSiteType1.BackColor = inColor;
					break;
				case 2:
					this.mtbSiteType2.BackColor = inColor;
					break;
				case 3:
					this.mtbSiteType3.BackColor = inColor;
					break;
				case 4:
					this.mtbSiteType4.BackColor = inColor;
					break;
				case 5:
					this.mtbSiteType5.BackColor = inColor;
					break;
				case 6:
					this.mtbSiteType6.BackColor = inColor;
					break;
				case 7:
					this.mtbSiteType7.BackColor = inColor;
					break;
				case 8:
					this.mtbSiteType8.BackColor = inColor;
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Key slot counter 0..8. A file pick resets it, BurnSPIFlashFromUSB uses it as a one-hot
		/// erase mask and advances it, and BurnEPFlashFromUSB in mode 6 uses it as the site number
		/// and the stop test.
		/// </summary>
		byte MultiHDCPKeyNum;
		/// <summary>
		/// In normal mode, EP flash is programmed on all eight sites and each is checked against
		/// its SPI checksum, with the same colours as CheckEPFlashFromUSB. In key mode 6 one site
		/// is handled per call. Both modes then move the bank 0 file into done and point the path
		/// at the next numbered file.
		/// </summary>
		private void BurnEPFlashFromUSB()
		{
			if (m_lbMessage.ForeColor == Color.Red)
				throw new Exception("Plesase check USB");
			byte i;
			if (this.isForHDCP != 6)
			{
				for (i = 1; i <= 8; i++)
				{
					SetLEDColor(i, System.Drawing.Color.Orange);
				}
			}
			ThreadStart job = new ThreadStart(this.waitingDotCreator);
			Thread thread = new Thread(job);
			if (this.isForHDCP != 6)
				ShowConsoleMsg("Start burn EP flash task, Please wait and check LED ... \n");
			thread.Start();
			for (i = 1; i <= 8; i++)
			{
				if (this.isForHDCP == 6)
				{
					// The burn has already advanced the slot, so mask 1 << n pairs with site n +
					// 1. Example: mask 0x01 was sent and the slot became 1, so site 1 is
					// programmed.
					i = this.MultiHDCPKeyNum;
					SetLEDColor(i, System.Drawing.Color.Orange);
				}
				byte[] bt, bt2;
				bt = bt2 = new byte[8];
				byte len = 0;
				// Outside key mode, site 1 is sent 0xFF instead of its number; other sites get
				// their own number.
				if (i == 1 && this.isForHDCP != 6)
				{
					bt[len++] = 0xFF;
				}
				else
				{
					bt[len++] = i;
				}
				bt = UsbUserDefineCmdSend(USB_OPCode.USER_DEFINE_PROGRAM_EP_FLASH, bt, len);
				len = 0;
				bt2[len++] = i;
				bt2 = UsbUserDefineCmdSend(USB_OPCode.USER_DEFINE_GET_SPI_CHECKSUM, bt2, len);
				if (i == 1 || this.isForHDCP == 6)
				{
					thread.Abort();
					ShowConsoleMsg("\n");
				}

				this.ShowConsoleMsg(string.Format(" EP Site {0} : Checksum 0x{1}{2}, XOR 0x{3}\n", i.ToString(), bt[3].ToString("X2"),
				bt[4].ToString("X2"), bt[5].ToString("X2")));
				if (this.isForHDCP == 6)
					this.ShowConsoleMsg("===========================================\n");
				if (bt[3] == bt2[3] && bt[4] == bt2[4] && bt[5] == bt2[5])
				{
					this.SetLEDColor(i, System.Drawing.Color.LightGreen);
				}
				else if (bt[3] == 0xFF && bt[4] == 0xFF && bt[5] == 0xFF)
				{
					this.SetLEDColor(i, System.Drawing.Color.Gray);
				}
				else
				{
					this.SetLEDColor(i, System.Drawing.Color.Red);
				}
				if (isForHDCP == 6)
					break;
			}
			this.MoveDone();
			this.SetNextFile();
			// Chains the next key burn until all eight slots are used. Example: starting at slot
			// 0, eight burn-and-EP rounds send masks 0x01 to 0x80, the slot reaches 8 and the
			// chain stops.
			if (isForHDCP == 6 && this.MultiHDCPKeyNum != 8)
			{
				if (UARTBackgroundWorker.IsBusy)
				{
					_nextop = OPTYPE.BURNSPIFLASHFROMUSB;
					UARTBackgroundWorker.CancelAsync();
				}
				else
				{
					UARTBackgroundWorker.RunWorkerAsync(OPTYPE.BURNSPIFLASHFROMUSB);
				}
			}
		}

		/// <summary>
		/// Disabling the button is the signal the burn loops poll. Cancellation is then requested
		/// up to 2000 more times while the worker reports busy, and the worker component is
		/// disposed.
		/// </summary>
		private void btnCanel_Click(object sender, EventArgs e)
		{
			btnCanel.Enabled = false;
			short failcount = 0;
			if (UARTBackgroundWorker.IsBusy)
			{

				UARTBackgroundWorker.CancelAsync();
				while (UARTBackgroundWorker.IsBusy && failcount++ < 2000)
					UARTBackgroundWorker.CancelAsync();
				UARTBackgroundWorker.Dispose();
			}
		}

		/// <summary>
		/// Each site box prints the stored ADC and type bytes for its site, read at index site - 1.
		/// </summary>
		private void mtbSiteType1_Click(object sender, EventArgs e)
		{
			byte i = 1;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType2_Click(object sender, EventArgs e)
		{
			byte i = 2;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType3_Click(object sender, EventArgs e)
		{
			byte i = 3;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType4_Click(object sender, EventArgs e)
		{
			byte i = 4;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType5_Click(object sender, EventArgs e)
		{
			byte i = 5;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType6_Click(object sender, EventArgs e)
		{
			byte i = 6;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType7_Click(object sender, EventArgs e)
		{
			byte i = 7;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}

		private void mtbSiteType8_Click(object sender, EventArgs e)
		{
			byte i = 8;
			this.ShowConsoleMsg(string.Format("Site {0} : ADC value 0x{1}, Site Type 0x{2}\n",
				i.ToString(), ADC_set[i - 1].ToString("X2"), Site_type[i - 1].ToString("X2")));
		}
		/// <summary>
		/// One row per port: column 0 is the name and column 1 the second value FCBase reports.
		/// </summary>
		string[,] ports;
		/// <summary>
		/// Flattens FCBase.EnumPort's list, where each item is a one-row string[,], into one
		/// two-column table.
		/// </summary>
		private string[,] EnumPort()
		{
			System.Collections.ArrayList arrayList = FCBase.EnumPort();
			string[,] strReturn = new string[arrayList.Count, 2];
			for (int i = 0; i < arrayList.Count; i++)
			{
				string[,] strSingle = (string[,])arrayList[i];
				strReturn[i, 0] = strSingle[0, 0];
				strReturn[i, 1] = strSingle[0, 1];
			}
			return strReturn;
		}

		/// <summary>
		/// Created by InitialFC only for a port whose name contains USB; closed and set to null in
		/// GoProgVerify_UpdateMCU's finally block.
		/// </summary>
		private FCBase _fc;
		private string portname;
		/// <summary>
		/// The order matters: InitialFC creates _fc, then the port is opened, ICP entered and the
		/// MCU ID read before any block is written. IDs containing one of the three listed strings
		/// get each checked bank through ProgVeifyBank_UpdateMCU; any other ID gets bank 0 only
		/// through ProgVeify_UpdateMCU. Errors are rethrown with their message only.
		/// </summary>
		private void GoProgVerify_UpdateMCU()
		{
			try
			{
				string optionstr = "Program and Verify ";

				uint saddr = 0;
				uint eaddr = 0;
				byte[] buf = new byte[BANKSIZE];
				_report.WriteMsg(string.Empty);
				// _port receives InitialFC's return value and is passed to Open together with
				// _baudrate.
				_port = InitialFC();

				_report.WriteMsg(Msg.GetStr(MsgId.PORT_OPEN));
				_fc.Open(_port, _baudrate);

				_report.WriteMsg(Msg.GetStr(MsgId.ENTER_ICP));
				_fc.EnterICP();

				_report.WriteMsg(Msg.GetStr(MsgId.READ_MCUID));
				string mcuid = _fc.GetMCUID();
				_report.WriteMCUID(mcuid);
				if (mcuid.Contains("EPF025") || mcuid.Contains("EPF035") || mcuid.Contains("EPF036"))
				{

					if (bank0_chk.Checked)
					{
						_report.WriteMsg(Msg.GetStr(MsgId.FILE_OPEN) + ":" + Bank0_FilePath.Text);
						for (int i = 0; i < buf.Length; i++)
						{
							buf[i] = BUFDEFAULTVALUE;
						}
						LoadFile(Bank0_FilePath.Text, ref buf, ref saddr, ref eaddr);
						ProgVeifyBank_UpdateMCU(0, buf, saddr, eaddr);
						optionstr += "BANK0 ";
					}
					if (bank1_chk.Checked)
					{
						_report.WriteMsg(Msg.GetStr(MsgId.FILE_OPEN) + ":" + Bank1_FilePath.Text);
						for (int i = 0; i < buf.Length; i++)
						{
							buf[i] = BUFDEFAULTVALUE;
						}
						LoadFile(Bank1_FilePath.Text, ref buf, ref saddr, ref eaddr);
						ProgVeifyBank_UpdateMCU(1, buf, saddr, eaddr);
						optionstr += "BANK1 ";
					}
					if (bank2_chk.Checked)
					{
						_report.WriteMsg(Msg.GetStr(MsgId.FILE_OPEN) + ":" + Bank2_FilePath.Text);
						for (int i = 0; i < buf.Length; i++)
						{
							buf[i] = BUFDEFAULTVALUE;
						}
						LoadFile(Bank2_FilePath.Text, ref buf, ref saddr, ref eaddr);
						ProgVeifyBank_UpdateMCU(2, buf, saddr, eaddr);
						optionstr += "BANK2 ";
					}
				}
				else
				{
					if (bank0_chk.Checked)
					{
						for (int i = 0; i < buf.Length; i++)
						{
							buf[i] = BUFDEFAULTVALUE;
						}
						LoadFile(Bank0_FilePath.Text, ref buf, ref saddr, ref eaddr);
						ProgVeify_UpdateMCU(buf, saddr, eaddr);
						optionstr += "BANK0 ";
					}
				}
			}
			catch (System.IO.IOException e)
			{
				_fc = null;
				throw new Exception(e.Message);
			}
			catch (System.InvalidOperationException e)
			{
				_fc = null;
				throw new Exception(e.Message);
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			finally
			{
				if (_fc != null)
					_fc.Close();
				_fc = null;
			}
		}
		/// <summary>
		/// Selects the bank, then writes, reads back and compares each block. Blocks inside
		/// 0x7000..0x7FFF are skipped, with the block limits taken from the FCBase block size. The
		/// first mismatching byte throws with its address, index and both values.
		/// </summary>
		private void ProgVeifyBank_UpdateMCU(byte bank, byte[] buf, uint saddr, uint eaddr)
		{
			ushort maxMcuBlock = (ushort)(MAXSKIP_BANK0_ADDR / FCBase.BLOCKSIZE);
			ushort minMcuBlock = (ushort)(MINSKIP_BANK0_ADDR / FCBase.BLOCKSIZE);
			if (bank != 0)
			{
				saddr = (saddr < MIN_BNAK1_2_ADDR) ? MIN_BNAK1_2_ADDR : saddr;
			}
			byte startblock = (byte)(saddr / FCBase.BLOCKSIZE);
			byte endblock = (byte)(eaddr / FCBase.BLOCKSIZE);
			byte[] towrite = new byte[FCBase.BLOCKSIZE];
			byte[] toread = new byte[FCBase.BLOCKSIZE];
			byte blockcount = (byte)(endblock - startblock + 1);
			byte blockindex = 1;
			ushort addr = 0;
			_report.WriteMsg(Msg.GetStr(MsgId.SET_BANK) + " : " + bank);
			_fc.SetBank(bank);

			for (byte i = startblock; i <= endblock; i++)
			{
				if (i < minMcuBlock || i > maxMcuBlock)
				{
					addr = (ushort)(i * FCBase.BLOCKSIZE);
					_report.WriteProgress((int)(((double)(blockindex) / (double)(blockcount)) * 100.0));
					Array.Copy(buf, addr, towrite, 0, FCBase.BLOCKSIZE);
					_fc.SetAddress(addr);
					_report.WriteMsg(string.Format("Updating Main Chip >> Write Bank:{0},Block:{1},Address:0x{2:X04}", bank, i, addr));
					_fc.WriteBlock(towrite);
					_report.WriteMsg(string.Format("Updating Main Chip >> Read  Bank:{0},Block:{1},Address:0x{2:X04}", bank, i, addr));
					_fc.ReadBlock(toread);
					_report.WriteMsg(string.Format("Updating Main Chip >> Verify  Bank:{0},Block:{1},Address:0x{2:X04}", bank, i, addr));
					for (int k = 0; k < toread.Length; k++)
					{
						if (toread[k] != towrite[k])
						{
							string err = "Updating Main Chip >> Verify Error,Address:{0},idx:{3},Write:{1:X02},Read:{2:X02}";
							throw new Exception(string.Format(err, addr, towrite[k], toread[k], k));
						}
					}
				}
				blockindex++;
			}
		}
		private void ProgVeify_UpdateMCU(byte[] buf, uint saddr, uint eaddr)
		{
			// Nothing above 0xEFFF is written on this path, and no bank is selected.
			if (eaddr > 0xEFFF)
			{
				eaddr = 0xEFFF;
			}
			byte startblock = (byte)(saddr / FCBase.BLOCKSIZE);
			byte endblock = (byte)(eaddr / FCBase.BLOCKSIZE);
			byte[] towrite = new byte[FCBase.BLOCKSIZE];
			byte[] toread = new byte[FCBase.BLOCKSIZE];
			byte blockcount = (byte)(endblock - startblock + 1);
			byte blockindex = 1;
			ushort addr = 0;
			for (byte i = startblock; i <= endblock; i++)
			{
				_report.WriteProgress((int)(((double)(blockindex) / (double)(blockcount)) * 100.0));
				addr = (ushort)(i * FCBase.BLOCKSIZE);
				Array.Copy(buf, addr, towrite, 0, FCBase.BLOCKSIZE);
				_fc.SetAddress(addr);
				_report.WriteMsg(string.Format("Updating Main Chip >> Write Block:{0},Address:0x{1:X04}", i, addr));
				_fc.WriteBlock(towrite);
				_report.WriteMsg(string.Format("Updating Main Chip >> Read Block:{0},Address:0x{1:X04}", i, addr));
				_fc.ReadBlock(toread);
				_report.WriteMsg(string.Format("Updating Main Chip >> Verify Block:{0},Address:0x{1:X04}", i, addr));

				for (int k = 0; k < toread.Length; k++)
				{
					if (toread[k] != towrite[k])
					{
						string err = "Updating Main Chip >> Verify Error,Address:{0},idx:{3},Write:{1:X02},Read:{2:X02}";
						throw new Exception(string.Format(err, addr, towrite[k], toread[k], k));
					}
				}
				blockindex++;
			}
			_report.WriteMsg(string.Format("Updating Main Chip >> Success, Please reset the Main Chip"));
		}
		/// <summary>
		/// Throws when no port name was set. For the matching row it creates a USBFC only if the
		/// name contains USB, and then returns that row's column 1; otherwise it returns an empty
		/// string and leaves _fc unset.
		/// </summary>
		private string InitialFC()
		{
			if (this.portname == null || this.portname == "")
			{
				throw new Exception(Msg.GetStr(MsgId.ERR_NO_PORT));
			}
			string baud = "";
			for (int i = 0; i < ports.Length; i++)
			{
				if (ports[i, 0] == this.portname)
				{
					if (!this.portname.Contains(USBNAME))
					{
						break;
					}
					else
					{
						_fc = new USBFC(this.portname);
						baud = ports[i, 1];
						break;
					}
				}
			}
			return baud;
		}

		private readonly string USBNAME = "USB";

		private void toolStripSeparator5_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Enter in the console repeats an update: with a bank 0 path set it runs the main-chip
		/// burn directly on that file, and without one it opens the file dialog first.
		/// </summary>
		void CharRichTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == System.Windows.Forms.Keys.Return)
			{
				if (this.Bank0_FilePath.Text != "")
				{
					tsBtn_USBCheckSPI_Click(sender, e);
				} else {
					DetailChecksum_Click(sender, e);
				}
			}
		}

		private void MainForm_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		/// <summary>
		/// There is one instance per form. Each text report posts a copy of it, so a later report
		/// does not overwrite one not yet shown. Text reports pass -1 as the percentage, so
		/// ProgressChanged never treats them as progress.
		/// </summary>
		private class ProgressReport
		{
			/// <summary>
			/// MCUID reports are posted by GoProgVerify_UpdateMCU, but ProgressChanged has no case
			/// for them.
			/// </summary>
			public enum ReportType { MESSAGE, ERROR, MCUID };

			private ReportType _type;
			private System.ComponentModel.BackgroundWorker _bgworker;
			private string _message = string.Empty;

			public ProgressReport(System.ComponentModel.BackgroundWorker bgworker)
			{
				_bgworker = bgworker;
			}

			/// <summary>
			/// A null user state is what marks this report as a plain percentage in
			/// ProgressChanged.
			/// </summary>
			public void WriteProgress(int p)
			{
				_bgworker.ReportProgress(p, null);
			}

			public void WriteMsg(string m)
			{
				_type = ReportType.MESSAGE;
				_message = m;
				_bgworker.ReportProgress(-1, MemberwiseClone());
			}

			public void WriteMCUID(string m)
			{
				_type = ReportType.MCUID;
				_message = m;
				_bgworker.ReportProgress(-1, MemberwiseClone());
			}

			public void WriteErr(string m)
			{
				_type = ReportType.ERROR;
				_message = m;
				_bgworker.ReportProgress(-1, MemberwiseClone());
			}

			public ReportType type
			{
				get { return _type; }
			}

			public string message
			{
				get { return _message; }
			}
		}

	}
}
