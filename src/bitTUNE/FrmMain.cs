/*
 * Window that finds a USB HID device, opens separate read and write handles to it, and updates its
 * firmware from an Intel HEX file. Button handlers and the device-change handling in WndProc set
 * flags in Module1. ReadWriteThread polls those flags and carries out one request per pass through
 * DeviceCommand and TransferReport, while FormUpdateTimer_Tick turns the results into status and
 * console text. For an update, a query thread learns the packet size, the address width and the
 * memory regions, the tick allocates blank buffers for those regions, OpenHexFile fills them, and
 * a program thread erases, writes, reads back and compares. bootloaderState and the two thread
 * result bytes are plain fields written by the worker threads and read by the tick, with 255
 * meaning idle.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace bitTUNE
{
    public partial class FrmMain : System.Windows.Forms.Form
    {
        private System.ComponentModel.BackgroundWorker ReadWriteThread;
        private System.Windows.Forms.Timer FormUpdateTimer;
        private System.Windows.Forms.StatusStrip statusStripMain;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStripStatusLabel lblStatus;
        private System.Windows.Forms.GroupBox boxUpdateFirmware;
        private System.Windows.Forms.Button btnFirmwareUpdate;
        private System.Windows.Forms.Button btnSearch;
        private System.Windows.Forms.TextBox txtHEXPath;
        private System.Windows.Forms.Label lblHEXPath;
        private System.Windows.Forms.TextBox txtOutputConsole;
        /// <summary>
        /// Console text with the newest message first. OutputConsoleMsg prepends to it, and the
        /// tick copies it into txtOutputConsole whenever ConsoleTime is set.
        /// </summary>
        private string ConsoleMsgList;
        private Thread ProgramThread;
        private Thread QueryThread;
        /// <summary>
        /// Outcome of QueryThreadStart: 0 running, 1 done, 2 write failed, 3 read failed, 255 idle.
        /// The tick sets it back to 255 once it has acted on a result.
        /// </summary>
        private byte QueryThreadResults;
        /// <summary>
        /// Set to 0 by ProgramVerifyDevice and then stepped forward by ProgramThreadStart. It is
        /// 255 when idle.
        /// </summary>
        private byte ProgramThreadResults;
        /// <summary>
        /// Table of the memory regions that the bootloader reported, 9 packed bytes per entry.
        /// </summary>
        private static unsafe _MEMORY_REGION* memoryRegions;
        /// <summary>
        /// 255 idle, 0 query in progress, 1 programming in progress. ReadWriteThread talks to the
        /// device only while this is 255, so in the other states the query or program thread has
        /// the handles to itself.
        /// </summary>
        private byte bootloaderState;
        private byte bytesPerInstructionWord;
        private byte bytesPerAddressInHex;
        /// <summary>
        /// Bytes covered by one device address, 1 or 2, taken from the query. Region addresses and
        /// sizes count device addresses and are multiplied by this value to get buffer bytes.
        /// </summary>
        private byte bytesPerAddress;
        /// <summary>
        /// Largest number of data bytes that the device takes in one packet, taken from the query
        /// reply.
        /// </summary>
        private byte bytesPerPacket;
        /// <summary>
        /// Number of valid entries in memoryRegions, from 0 to 6. Every region loop stops at this
        /// value.
        /// </summary>
        private byte memoryRegionsDetected;
        private bool deviceAttached;
        /// <summary>
        /// Scratch pointer that the tick's buffer loops set to each region buffer in turn.
        /// </summary>
        private unsafe byte* pData;
        /// <summary>
        /// Buffers for regions 0 to 5, reached through getMemoryRegion and setMemoryRegion. Each is
        /// allocated with one spare address beyond the region's Size.
        /// </summary>
        private unsafe byte* pData0;
        private unsafe byte* pData1;
        private unsafe byte* pData2;
        private unsafe byte* pData3;
        private unsafe byte* pData4;
        private unsafe byte* pData5;
        /// <summary>
        /// 14 bytes allocated in the constructor. A serial number read fills them, and a serial
        /// number write sends them as they are.
        /// </summary>
        private unsafe byte* serial_number;
        /// <summary>
        /// Four version bytes from the reply to command 129, shown as dotted decimals.
        /// </summary>
        private unsafe byte* fw_version;
        private bool RealtekBoard;
        private bool RealtekUpgrade;

        /// <summary>
        /// Event that the overlapped reads and writes of the device signal
        /// </summary>
        private IntPtr ioEvent;
        /// <summary>
        /// Device interface class of HID devices
        /// </summary>
        private static Guid hidGuid = new Guid(0x4d1e55b2, 0xf16f, 0x11cf, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

        /// <summary>
        /// Creates the form and its buffers, registers for HID device notifications, opens a
        /// device that is already attached and starts ReadWriteThread
        /// </summary>
        public unsafe FrmMain()
        {
            this.InitializeComponent();
            this.serial_number = (byte*)Module1.malloc(14u);
            this.fw_version = (byte*)Module1.malloc(4u);
            // Room for six region entries, the most the query reply is read for.
            memoryRegions = (_MEMORY_REGION*)Module1.malloc((uint)(6 * sizeof(_MEMORY_REGION)));
            // 1024 bytes for the interface detail structure that CheckIfPresentAndGetUSBDevicePath
            // fills. Its path starts 4 bytes in.
            Module1.MyDevicePathName = Module1.malloc(1024u);
            // All three state bytes start at 255, so the tick ignores them and ReadWriteThread is
            // free to use the device.
            this.bootloaderState = byte.MaxValue;
            this.QueryThreadResults = byte.MaxValue;
            this.ProgramThreadResults = byte.MaxValue;
            // Manual-reset event, created unsignalled, that every overlapped transfer shares.
            this.ioEvent = Module1.CreateEventW(IntPtr.Zero, 1, 0, IntPtr.Zero);
            // DEV_BROADCAST_DEVICEINTERFACE_W: size, DBT_DEVTYP_DEVICEINTERFACE, reserved, class
            // GUID and an empty name.
            byte* filter = stackalloc byte[32];
            *(int*)filter = 32;
            *(int*)(filter + 4) = 5;
            *(int*)(filter + 8) = 0;
            *(Guid*)(filter + 12) = hidGuid;
            *(int*)(filter + 28) = 0;
            // Reading Handle creates the window if needed, so the notifications have a window to
            // reach, and they then arrive in WndProc.
            Module1.RegisterDeviceNotificationW(this.Handle, filter, 0u);
            // A device that is already attached is opened as if it had just arrived.
            Message message = Message.Create(this.Handle, 537, (IntPtr)32768, IntPtr.Zero);
            // Runs before the worker starts, so the open state is already set when ReadWriteThread
            // first checks it.
            this.WndProc(ref message);
            this.ReadWriteThread.RunWorkerAsync();
        }

        /// <summary>
        /// Releases the USB handles and the components
        /// </summary>
        private unsafe void ReleaseResources()
        {
            // The handles are closed only while deviceOpened is 1, which WndProc sets only after
            // both opens succeed.
            bool flag = Module1.deviceOpened == 1;
            if (flag)
            {
                Module1.CloseHandle(Module1.WriteHandleToUSBDevice);
                Module1.CloseHandle(Module1.ReadHandleToUSBDevice);
            }
            System.ComponentModel.IContainer container = this.components;
            if (container != null)
            {
                container.Dispose();
            }
        }

        /// <summary>
        /// Designer generated code
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ReadWriteThread = new System.ComponentModel.BackgroundWorker();
            this.FormUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.statusStripMain = new System.Windows.Forms.StatusStrip();
            this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.boxUpdateFirmware = new System.Windows.Forms.GroupBox();
            this.btnFirmwareUpdate = new System.Windows.Forms.Button();
            this.btnSearch = new System.Windows.Forms.Button();
            this.txtHEXPath = new System.Windows.Forms.TextBox();
            this.lblHEXPath = new System.Windows.Forms.Label();
            this.txtOutputConsole = new System.Windows.Forms.TextBox();
            this.statusStripMain.SuspendLayout();
            this.boxUpdateFirmware.SuspendLayout();
            this.SuspendLayout();
            // 
            // ReadWriteThread
            // 
            this.ReadWriteThread.WorkerReportsProgress = true;
            this.ReadWriteThread.DoWork += new System.ComponentModel.DoWorkEventHandler(this.ReadWriteThread_DoWork);
            // 
            // FormUpdateTimer
            // 
            this.FormUpdateTimer.Enabled = true;
            this.FormUpdateTimer.Interval = 6;
            this.FormUpdateTimer.Tick += new System.EventHandler(this.FormUpdateTimer_Tick);
            // 
            // statusStripMain
            // 
            this.statusStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblStatus});
            this.statusStripMain.Location = new System.Drawing.Point(0, 297);
            this.statusStripMain.Name = "statusStripMain";
            this.statusStripMain.Size = new System.Drawing.Size(527, 22);
            this.statusStripMain.TabIndex = 1;
            // 
            // lblStatus
            // 
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(0, 17);
            // 
            // boxUpdateFirmware
            // 
            this.boxUpdateFirmware.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.boxUpdateFirmware.Controls.Add(this.btnFirmwareUpdate);
            this.boxUpdateFirmware.Controls.Add(this.btnSearch);
            this.boxUpdateFirmware.Controls.Add(this.txtHEXPath);
            this.boxUpdateFirmware.Controls.Add(this.lblHEXPath);
            this.boxUpdateFirmware.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.boxUpdateFirmware.Location = new System.Drawing.Point(12, 4);
            this.boxUpdateFirmware.Name = "boxUpdateFirmware";
            this.boxUpdateFirmware.Size = new System.Drawing.Size(503, 97);
            this.boxUpdateFirmware.TabIndex = 2;
            this.boxUpdateFirmware.TabStop = false;
            // 
            // btnFirmwareUpdate
            // 
            this.btnFirmwareUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnFirmwareUpdate.Location = new System.Drawing.Point(419, 48);
            this.btnFirmwareUpdate.Name = "btnFirmwareUpdate";
            this.btnFirmwareUpdate.Size = new System.Drawing.Size(73, 33);
            this.btnFirmwareUpdate.TabIndex = 3;
            this.btnFirmwareUpdate.Text = "UPDATE";
            this.btnFirmwareUpdate.UseVisualStyleBackColor = true;
            this.btnFirmwareUpdate.Click += new System.EventHandler(this.btnFirmwareUpdate_Click);
            // 
            // btnSearch
            // 
            this.btnSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSearch.Location = new System.Drawing.Point(419, 22);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(73, 20);
            this.btnSearch.TabIndex = 2;
            this.btnSearch.Text = "SEARCH";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // txtHEXPath
            // 
            this.txtHEXPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtHEXPath.Location = new System.Drawing.Point(65, 22);
            this.txtHEXPath.Name = "txtHEXPath";
            this.txtHEXPath.ReadOnly = true;
            this.txtHEXPath.Size = new System.Drawing.Size(348, 20);
            this.txtHEXPath.TabIndex = 1;
            // 
            // lblHEXPath
            // 
            this.lblHEXPath.AutoSize = true;
            this.lblHEXPath.Location = new System.Drawing.Point(6, 25);
            this.lblHEXPath.Name = "lblHEXPath";
            this.lblHEXPath.Size = new System.Drawing.Size(53, 13);
            this.lblHEXPath.TabIndex = 0;
            this.lblHEXPath.Text = "HEX path";
            // 
            // txtOutputConsole
            // 
            this.txtOutputConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtOutputConsole.Location = new System.Drawing.Point(12, 107);
            this.txtOutputConsole.Multiline = true;
            this.txtOutputConsole.Name = "txtOutputConsole";
            this.txtOutputConsole.ReadOnly = true;
            this.txtOutputConsole.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtOutputConsole.Size = new System.Drawing.Size(503, 187);
            this.txtOutputConsole.TabIndex = 4;
            this.txtOutputConsole.DoubleClick += new System.EventHandler(this.txtOutputConsole_DoubleClick);
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(527, 319);
            this.Controls.Add(this.txtOutputConsole);
            this.Controls.Add(this.boxUpdateFirmware);
            this.Controls.Add(this.statusStripMain);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmMain";
            this.Text = "Qualenia bit Play HD control firmware update";
            this.statusStripMain.ResumeLayout(false);
            this.statusStripMain.PerformLayout();
            this.boxUpdateFirmware.ResumeLayout(false);
            this.boxUpdateFirmware.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// WndProc method
        /// </summary>
        protected override unsafe void WndProc(ref Message m)
        {
            // Only message 537 with one of the four listed wParam values starts a new search.
            // Every message still goes on to base.WndProc.
            bool flag = m.Msg == 537;
            if (flag)
            {
                bool flag2 = (int)m.WParam == 32768 || (int)m.WParam == 32771 || (int)m.WParam == 32772 || (int)m.WParam == 24;
                if (flag2)
                {
                    // Marks the region buffers as not ready. OpenHexFile then stores no data until
                    // a new query has rebuilt them.
                    Module1.readBack = false;
                    bool flag4 = this.CheckIfPresentAndGetUSBDevicePath() != 0;
                    if (flag4)
                    {
                        // Opens only when nothing is open or the last attempt failed, so a
                        // repeated notification for an open device keeps its handles.
                        bool flag5 = Module1.deviceOpened == 0 || Module1.deviceRemoved == 1;
                        if (flag5)
                        {
                            // The path starts 4 bytes into the detail structure, after its size
                            // field. The same path is opened twice, once for the write handle and
                            // once for the read handle.
                            Module1.WriteHandleToUSBDevice = Module1.CreateFileW((char*)((byte*)Module1.MyDevicePathName + 4), 1073741824u, 3u, 0, 3u, 1073741824u, 0);
                            uint writeError = Module1.GetLastError();
                            Module1.ReadHandleToUSBDevice = Module1.CreateFileW((char*)((byte*)Module1.MyDevicePathName + 4), 2147483648u, 3u, 0, 3u, 1073741824u, 0);
                            uint readError = Module1.GetLastError();
                            // The pair counts as opened only when both error codes read 0.
                            bool flag6 = writeError == 0u & readError == 0u;
                            if (flag6)
                            {
                                Module1.deviceOpened = 1;
                                Module1.deviceRemoved = 0;
                                // Tells ReadWriteThread to send command 129 and read the mode and
                                // firmware version.
                                Module1.deviceAttached = true;
                            }
                            else
                            {
                                Module1.deviceOpened = 0;
                                Module1.deviceRemoved = 1;
                                // Whichever open reported no error is closed again, so a
                                // half-opened pair leaves no handle behind.
                                bool flag7 = writeError == 0u;
                                if (flag7)
                                {
                                    Module1.CloseHandle(Module1.WriteHandleToUSBDevice);
                                }
                                bool flag8 = readError == 0u;
                                if (flag8)
                                {
                                    Module1.CloseHandle(Module1.ReadHandleToUSBDevice);
                                }
                            }
                        }
                    }
                    else
                    {
                        // When the device is not found, its handles are closed if they were open
                        // and both flags drop to 0, which the tick shows as not found.
                        bool flag9 = Module1.deviceOpened == 1;
                        if (flag9)
                        {
                            Module1.deviceOpened = 0;
                            Module1.CloseHandle(Module1.WriteHandleToUSBDevice);
                            Module1.CloseHandle(Module1.ReadHandleToUSBDevice);
                        }
                        Module1.deviceOpened = 0;
                        Module1.deviceRemoved = 0;
                    }
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// FormUpdateTimer_Tick
        /// </summary>
        private unsafe void FormUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Runs every 6 ms on the UI thread and is where the form reacts to what the worker
            // threads report. deviceAttachedAndPowered records the last status shown, so the
            // status text changes only on a transition.
            bool flag = Module1.deviceOpened == 1;
            if (flag)
            {
                bool flag2 = Module1.deviceAttachedAndPowered == 0;
                if (flag2)
                {
                    Module1.deviceAttachedAndPowered = 1;
                    this.lblStatus.Text = "bit Play HD online";
                }
            }
            // A failed open (deviceRemoved 1) also counts as offline, and it clears the console
            // text.
            bool flag5 = Module1.deviceOpened == 0 || Module1.deviceRemoved == 1;
            if (flag5)
            {
                bool flag6 = Module1.deviceAttachedAndPowered == 1;
                if (flag6)
                {
                    Module1.deviceAttachedAndPowered = 0;
                    this.lblStatus.Text = "bit Play HD not found";
                    this.txtOutputConsole.Text = string.Empty;
                }
            }
            this.EnableControls();
            // Raised by ReadWriteThread after command 129 succeeds. The mode picks the text, and
            // it replaces whatever the console showed; for example, version bytes 1, 0, 2, 5
            // appear as 1.0.2.5.
            if (Module1.FirmwareVersion)
            {
                bool flag7 = Module1.deviceMode == 1;
                if (flag7)
                {
                    this.txtOutputConsole.Text = string.Concat(new string[]
					{
						"APPLICATION mode (version ",
						this.fw_version[0].ToString(),
						".",
						this.fw_version[1].ToString(),
						".",
						this.fw_version[2].ToString(),
						".",
						this.fw_version[3].ToString(),
						")"
					});
                }
                else
                {
                    bool flag8 = Module1.deviceMode == 2;
                    if (flag8)
                    {
                        this.txtOutputConsole.Text = "BOOTLOADER mode";
                    }
                    else
                    {
                        this.txtOutputConsole.Text = "unknown mode";
                    }
                }
                Module1.FirmwareVersion = false;
            }
            if (Module1.SerialNumber)
            {
                string text = string.Empty;
                text = string.Concat(text, string.Concat(Convert.ToString(*this.serial_number), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 1)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 2)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 3)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 4)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 5)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 6)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 7)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 8)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 9)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 10)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 11)), "."));
                text = string.Concat(text, string.Concat(Convert.ToString(*(this.serial_number + 12)), "."));
                text = string.Concat(text, Convert.ToString(*(this.serial_number + 13)));
                Module1.SerialNumber = false;
            }
            // These completion flags are cleared on every tick, so each stays set for at most one
            // interval.
            Module1.SerialNumberWriteDone = false;
            Module1.SerialNumberReadDone = false;
            if (Module1.deviceMode == 2)
            {
                // bootloaderState chooses which worker's result byte to act on. A result of 0
                // means that thread is still running, and it is left alone.
                byte state = this.bootloaderState;
                if (state == 0)
                {
                    switch (this.QueryThreadResults)
                    {
                    case 0:
                        break;
                    case 1:
                        {
                            // The query has finished. Buffers from any earlier query are freed
                            // first, so no buffer of an old size survives.
                            byte b8 = 0;
                            do
                            {
                                byte* ptr2 = this.getMemoryRegion(b8);
                                this.pData = ptr2;
                                bool flag9 = ptr2 != null;
                                if (flag9)
                                {
                                    Module1.free(ptr2);
                                    this.setMemoryRegion(b8, null);
                                }
                                b8 += 1;
                            }
                            while (b8 < 6);
                            byte b9 = 0;
                            bool allocationFailed = false;
                            while (b9 < this.memoryRegionsDetected)
                            {
                                // Each buffer gets Size plus one addresses. For example, Size
                                // 0x2000 with 2 bytes per address asks for 0x4002 bytes.
                                void* value = Module1.malloc((memoryRegions[b9].Size + 1u) * this.bytesPerAddress);
                                this.pData = (byte*)value;
                                this.setMemoryRegion(b9, (byte*)value);
                                // On the first failed allocation, everything allocated so far is
                                // freed again and the query is dropped. readBack is not set, so no
                                // file data gets stored.
                                bool flag11 = this.pData == null;
                                if (flag11)
                                {
                                    allocationFailed = true;
                                    break;
                                }
                                b9 += 1;
                            }
                            if (allocationFailed)
                            {
                                this.OutputConsoleMsg("\nERROR - malloc\n");
                                byte b10 = 0;
                                do
                                {
                                    byte* ptr3 = this.getMemoryRegion(b10);
                                    this.pData = ptr3;
                                    bool flag13 = ptr3 != null;
                                    if (flag13)
                                    {
                                        Module1.free(ptr3);
                                        this.setMemoryRegion(b10, null);
                                    }
                                    b10 += 1;
                                }
                                while (b10 < 6);
                                this.OutputConsoleMsg("\nERROR - application unable to allocate enough memory for the specified memory regions\n");
                                this.bootloaderState = byte.MaxValue;
                                this.QueryThreadResults = byte.MaxValue;
                                return;
                            }
                            byte b11 = 0;
                            while (b11 < this.memoryRegionsDetected)
                            {
                                byte* ptr4 = this.getMemoryRegion(b11);
                                uint num2 = 0u;
                                while (num2 < memoryRegions[b11].Size * this.bytesPerAddress)
                                {
                                    // Fills each region with the blank value: 0xFF everywhere,
                                    // except that with 2 bytes per address every fourth byte is 0
                                    // (offsets 3, 7, 11 and so on, where num2 + 1 is a multiple of
                                    // 4). The spare address at the end is not filled.
                                    bool flag16 = this.bytesPerAddress == 2 & (num2 + 1u & 3u) == 0u;
                                    if (flag16)
                                    {
                                        *ptr4 = 0;
                                        ptr4 += 1;
                                    }
                                    else
                                    {
                                        *ptr4 = byte.MaxValue;
                                        ptr4 += 1;
                                    }
                                    num2 += 1u;
                                }
                                b11 += 1;
                            }
                            // Setting both bytes back to 255 frees ReadWriteThread to go on, and
                            // readBack tells OpenHexFile that the buffers are ready.
                            this.bootloaderState = byte.MaxValue;
                            this.QueryThreadResults = byte.MaxValue;
                            Module1.readBack = true;
                            break;
                        }
                    case 2:
                    case 3:
                        // The query could not write or read. Both bytes return to idle, and
                        // readBack stays unset, so a pending update ends without programming.
                        this.OutputConsoleMsg("\nERROR - application unable to communicate with the device\n");
                        this.bootloaderState = byte.MaxValue;
                        this.QueryThreadResults = byte.MaxValue;
                        break;
                    default:
                        // Any other value, including 255, just resets both to idle.
                        this.bootloaderState = byte.MaxValue;
                        this.QueryThreadResults = byte.MaxValue;
                        break;
                    }
                }
                else
                {
                    if (state == 1)
                    {
                        // Each stage is printed once. LastProgramResult remembers the last one
                        // reported, because ProgramThreadResults stays at 5, 6 or 1 across many
                        // ticks.
                        switch (this.ProgramThreadResults)
                        {
                        case 0:
                            break;
                        case 1:
                            if (Module1.LastProgramResult != 1)
                            {
                                this.OutputConsoleMsg("\nPROGRAMMING complete\n");
                                // bootloaderState and LastProgramResult are set before the modal
                                // MessageBox.Show. The timer keeps ticking while the box is open,
                                // and those ticks must not show it again.
                                this.bootloaderState = byte.MaxValue;
                                Module1.LastProgramResult = 1;
                                MessageBox.Show("Update completed.", "SUCCESS", MessageBoxButtons.OK);
                            }
                            break;
                        case 2:
                            if (Module1.LastProgramResult != 2)
                            {
                                this.OutputConsoleMsg("\nError during the PROGRAM process, WRITE\n");
                                this.bootloaderState = byte.MaxValue;
                                this.ProgramThreadResults = byte.MaxValue;
                                Module1.LastProgramResult = 2;
                            }
                            break;
                        case 3:
                            if (Module1.LastProgramResult != 3)
                            {
                                this.OutputConsoleMsg("\nError during the PROGRAM process, READ\n");
                                this.bootloaderState = byte.MaxValue;
                                this.ProgramThreadResults = byte.MaxValue;
                                Module1.LastProgramResult = 3;
                            }
                            break;
                        case 4:
                            // A read-back mismatch returns both bytes to idle without printing
                            // anything.
                            this.bootloaderState = byte.MaxValue;
                            this.ProgramThreadResults = byte.MaxValue;
                            break;
                        case 5:
                            if (Module1.LastProgramResult != 5)
                            {
                                // Only prints. bootloaderState stays 1 until a final result
                                // arrives.
                                this.OutputConsoleMsg("\nERASE started (no status update until complete, may take several seconds)\n");
                                Module1.LastProgramResult = 5;
                            }
                            break;
                        case 6:
                            if (Module1.LastProgramResult != 6)
                            {
                                this.OutputConsoleMsg("\nERASE complete\n");
                                this.OutputConsoleMsg("\nPROGRAMMING started\n");
                                Module1.LastProgramResult = 6;
                            }
                            break;
                        default:
                            this.bootloaderState = byte.MaxValue;
                            this.ProgramThreadResults = byte.MaxValue;
                            break;
                        }
                    }
                }
            }
            if (Module1.ConsoleTime)
            {
                // The console is updated in one step here, on the UI thread, even when the message
                // came from a worker thread through OutputConsoleMsg.
                this.txtOutputConsole.Text = this.ConsoleMsgList;
                Module1.ConsoleTime = false;
            }
        }

        /// <summary>
        /// EnableControls methods
        /// </summary>
        private void EnableControls()
        {
            // SEARCH and UPDATE are usable only while the device is open in mode 1 or 2.
            // txtHEXPath stays disabled in every case, because its text only comes from the file
            // dialog.
            bool flag = Module1.deviceOpened != 0;
            if (flag)
            {
                bool flag2 = Module1.deviceMode == 1;
                if (flag2)
                {
                    this.txtHEXPath.Enabled = false;
                    this.btnSearch.Enabled = true;
                    this.btnFirmwareUpdate.Enabled = true;
                }
                else
                {
                    bool flag3 = Module1.deviceMode == 2;
                    if (flag3)
                    {
                        this.txtHEXPath.Enabled = false;
                        this.btnSearch.Enabled = true;
                        this.btnFirmwareUpdate.Enabled = true;
                    }
                    else
                    {
                        this.txtHEXPath.Enabled = false;
                        this.btnSearch.Enabled = false;
                        this.btnFirmwareUpdate.Enabled = false;
                    }
                }
            }
            else
            {
                this.txtHEXPath.Enabled = false;
                this.btnSearch.Enabled = false;
                this.btnFirmwareUpdate.Enabled = false;
            }
        }

        /// <summary>
        /// DeviceAttached method
        /// </summary>
        private void DeviceAttached()
        {
            // The query state is set before any thread starts, so ReadWriteThread stops using the
            // device at once and the tick waits on QueryThreadResults. If an earlier query thread
            // is still alive, the state is set anyway and no new thread starts.
            this.bootloaderState = 0;
            this.QueryThreadResults = 0;
            this.deviceAttached = true;
            Thread value = this.QueryThread;
            bool flag = value != null && value.IsAlive;
            if (flag)
            {
                this.OutputConsoleMsg("\nQuery thread already running\n");
            }
            else
            {
                Thread thread = new Thread(new ThreadStart(this.QueryThreadStart));
                this.QueryThread = thread;
                thread.Start();
            }
        }

        /// <summary>
        /// ProgramVerifyDevice method
        /// </summary>
        private int ProgramVerifyDevice()
        {
            // Returns 1 and does nothing unless the state is idle. Returns -1 when a program
            // thread is still alive, although the state has already switched to 1. Returns 0 after
            // starting a new thread.
            bool flag = this.bootloaderState == byte.MaxValue;
            int result;
            if (flag)
            {
                this.bootloaderState = 1;
                this.ProgramThreadResults = 0;
                Thread value = this.ProgramThread;
                bool flag2 = value != null && value.IsAlive;
                if (flag2)
                {
                    this.OutputConsoleMsg("\nProgram thread already running\n");
                    result = -1;
                }
                else
                {
                    Thread thread = new Thread(new ThreadStart(this.ProgramThreadStart));
                    this.ProgramThread = thread;
                    thread.Start();
                    result = 0;
                }
            }
            else
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// OutputConsoleMsg method
        /// </summary>
        public void OutputConsoleMsg(string text)
        {
            DateTime now = DateTime.Now;
            // The long time string, " - ", the text and CRLF go in front of the older lines, so
            // the newest message appears at the top.
            this.ConsoleMsgList = now.ToLongTimeString() + " - " + text + "\r\n" + this.ConsoleMsgList;
            Module1.ConsoleTime = true;
        }

        /// <summary>
        /// btnSearch_Click method
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "HEX files (*.hex)|*.hex";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;
            dialog.Multiselect = false;
            bool flag = dialog.ShowDialog() == DialogResult.OK;
            if (flag)
            {
                // The file is parsed at once, and only a file that OpenHexFile accepts keeps its
                // path. Before the buffers are ready this only validates the file, and the update
                // loads it again later.
                bool flag2 = this.OpenHexFile(dialog.FileName);
                if (flag2)
                {
                    this.txtHEXPath.Text = dialog.FileName;
                }
                else
                {
                    this.txtHEXPath.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// btnFirmwareUpdate_Click method
        /// </summary>
        private void btnFirmwareUpdate_Click(object sender, EventArgs e)
        {
            bool flag = MessageBox.Show("Please close all running programs and disable energy saving mode, screen saver and anti-virus software. Proceed?", "Firmware Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (flag)
            {
                // In mode 2 the user is first asked to move a selector. In either mode
                // ProgramVerify is left for ReadWriteThread, which switches a mode 1 device to the
                // bootloader first.
                bool flag2 = Module1.deviceMode == 2;
                if (flag2)
                {
                    MessageBox.Show("... set 'SYSTEM UPGRADE MODE' selector to 'OFF' position", "Please...", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                Module1.ProgramVerify = true;
            }
        }

        /// <summary>
        /// btnReadSerialNumber_Click method
        /// </summary>
        private void btnReadSerialNumber_Click(object sender, EventArgs e)
        {
            // Only raises the flag. ReadWriteThread sends command 131, and the tick sees
            // SerialNumber.
            Module1.SerialNumberRead = true;
        }

        /// <summary>
        /// btnWriteSerialNumber_Click method
        /// </summary>
        private void btnWriteSerialNumber_Click(object sender, EventArgs e)
        {
            bool flag = MessageBox.Show("Are you sure?", "Write Serial Number", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (flag)
            {
                // ReadWriteThread sends the 14 bytes currently held in serial_number with command
                // 132.
                Module1.SerialNumberWrite = true;
            }
        }

        /// <summary>
        /// getMemoryRegion method
        /// </summary>
        private unsafe byte* getMemoryRegion(byte region)
        {
            // Maps region indexes 0 to 5 onto the six buffer fields. Any other index gives null.
            switch (region)
            {
                case 0:
                    return this.pData0;
                case 1:
                    return this.pData1;
                case 2:
                    return this.pData2;
                case 3:
                    return this.pData3;
                case 4:
                    return this.pData4;
                case 5:
                    return this.pData5;
                default:
                    return null;
            }
        }

        /// <summary>
        /// setMemoryRegion method
        /// </summary>
        private unsafe void setMemoryRegion(byte region, byte* p)
        {
            // Indexes above 5 are ignored.
            switch (region)
            {
                case 0:
                    this.pData0 = p;
                    break;
                case 1:
                    this.pData1 = p;
                    break;
                case 2:
                    this.pData2 = p;
                    break;
                case 3:
                    this.pData3 = p;
                    break;
                case 4:
                    this.pData4 = p;
                    break;
                case 5:
                    this.pData5 = p;
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// StringToHex method
        /// </summary>
        private uint StringToHex(string s)
        {
            // Reads the string from its last character and multiplies the weight by 16 at each
            // step; for "1A" that is 10 × 1 + 1 × 16 = 26. Letters A to F in either case count as
            // 10 to 15, and any other character counts as its code minus '0'.
            uint result = 0u;
            uint weight = 1u;
            byte b = 0;
            while (b < s.Length)
            {
                char c = s[s.Length - b - 1];
                bool flag2 = c >= 'A' && c <= 'F';
                if (flag2)
                {
                    c = (char)(c - 55);
                }
                else
                {
                    bool flag3 = c >= 'a' && c <= 'f';
                    if (flag3)
                    {
                        c = (char)(c - 87);
                    }
                    else
                    {
                        c = (char)(c - 48);
                    }
                }
                result += c * weight;
                weight *= 16u;
                b += 1;
            }
            return result;
        }

        /// <summary>
        /// btnReset_Click method
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            // Handled by ReadWriteThread, which sends command 8 and sets the mode to 0.
            Module1.ResetDevice = true;
        }

        /// <summary>
        /// btnRunBootloader_Click method
        /// </summary>
        private void btnRunBootloader_Click(object sender, EventArgs e)
        {
            // ReadWriteThread raises this flag itself when an update is requested in mode 1.
            Module1.RunBootloader = true;
        }

        /// <summary>
        /// txtOutputConsole_DoubleClick method
        /// </summary>
        private void txtOutputConsole_DoubleClick(object sender, EventArgs e)
        {
            // With the list emptied and ConsoleTime raised, the next tick blanks the console.
            this.ConsoleMsgList = "";
            Module1.ConsoleTime = true;
        }

        /// <summary>
        /// btnRealtekBoardOn_Click method
        /// </summary>
        private void btnRealtekBoardOn_Click(object sender, EventArgs e)
        {
            // ReadWriteThread sends command 133 with parameter 1 for this button and 0 for the
            // matching off button.
            Module1.RealtekBoardOn = true;
        }

        /// <summary>
        /// btnRealtekBoardOff_Click method
        /// </summary>
        private void btnRealtekBoardOff_Click(object sender, EventArgs e)
        {
            Module1.RealtekBoardOff = true;
        }

        /// <summary>
        /// btnRealtekUpgradeOn_Click method
        /// </summary>
        private void btnRealtekUpgradeOn_Click(object sender, EventArgs e)
        {
            // ReadWriteThread sends command 134 with parameter 1 for this button and 0 for the
            // matching off button.
            Module1.RealtekUpgradeOn = true;
        }

        /// <summary>
        /// btnRealtekUpgradeOff_Click method
        /// </summary>
        private void btnRealtekUpgradeOff_Click(object sender, EventArgs e)
        {
            Module1.RealtekUpgradeOff = true;
        }

        /// <summary>
        /// buttonReadRealtekBoard_Click method
        /// </summary>
        private void buttonReadRealtekBoard_Click(object sender, EventArgs e)
        {
            // Both read buttons are served by a single command 135 request in ReadWriteThread.
            Module1.RealtekReadBoard = true;
        }

        /// <summary>
        /// buttonReadRealtekUpdate_Click method
        /// </summary>
        private void buttonReadRealtekUpdate_Click(object sender, EventArgs e)
        {
            Module1.RealtekReadUpgrade = true;
        }

        /// <summary>
        /// CheckIfPresentAndGetUSBDevicePath method
        /// </summary>
        private unsafe int CheckIfPresentAndGetUSBDevicePath()
        {
            // Walks the present HID interfaces and stops at the one whose path holds the device id.
            // Its SP_DEVICE_INTERFACE_DETAIL_DATA_W is left in MyDevicePathName.
            Guid guid = hidGuid;
            IntPtr deviceInfoTable = Module1.SetupDiGetClassDevsW(&guid, IntPtr.Zero, IntPtr.Zero, 18u);
            // An invalid handle value (-1) means no list was built, which counts as not found.
            bool flag = deviceInfoTable == (IntPtr)(-1);
            if (flag)
            {
                return 0;
            }
            // SP_DEVICE_INTERFACE_DATA: cbSize, class GUID, flags and a pointer-sized reserved field.
            byte* interfaceData = stackalloc byte[32];
            int result = 0;
            uint index = 0u;
            // Stops at the first matching path, or when enumeration fails, which includes running
            // out of interfaces.
            while (result == 0)
            {
                *(int*)interfaceData = 24 + IntPtr.Size;
                bool flag2 = Module1.SetupDiEnumDeviceInterfaces(deviceInfoTable, IntPtr.Zero, &guid, index, interfaceData) != 0;
                if (!flag2)
                {
                    break;
                }
                *(int*)Module1.MyDevicePathName = IntPtr.Size == 8 ? 8 : 6;
                // The 1024-byte buffer is passed whole. A path that does not fit makes the call
                // fail, and that interface is skipped.
                bool flag3 = Module1.SetupDiGetDeviceInterfaceDetailW(deviceInfoTable, interfaceData, Module1.MyDevicePathName, 1024u, null, IntPtr.Zero) != 0;
                if (flag3)
                {
                    // Read as a null-terminated UTF-16 string and lower-cased, so the match
                    // ignores case.
                    string path = new string((char*)((byte*)Module1.MyDevicePathName + 4));
                    // On a match the loop stops with this path left in MyDevicePathName. Otherwise
                    // the next interface overwrites it.
                    bool flag4 = path.ToLowerInvariant().Contains("vid_04d8&pid_003c");
                    if (flag4)
                    {
                        result = 1;
                    }
                }
                index += 1u;
            }
            // The list is destroyed on both outcomes. Only the path copied into MyDevicePathName
            // remains.
            Module1.SetupDiDestroyDeviceInfoList(deviceInfoTable);
            return result;
        }

        /// <summary>
        /// TransferReport method
        /// </summary>
        private unsafe bool TransferReport(byte* report, bool write)
        {
            // The handles are overlapped: a transfer that is still pending is waited for, and one
            // that is not done within a second is cancelled, so a pulled device cannot hang.
            NativeOverlapped overlapped = default(NativeOverlapped);
            // ReadFile and WriteFile reset the shared manual-reset event when they start, so a
            // signal left from an earlier transfer cannot end this wait. The query and program
            // threads use this event only while ReadWriteThread is held off, so their transfers do
            // not overlap with its own.
            overlapped.EventHandle = this.ioEvent;
            IntPtr handle = write ? Module1.WriteHandleToUSBDevice : Module1.ReadHandleToUSBDevice;
            uint count = 0u;
            // Every transfer is 65 bytes: the byte at index 0, which callers set to 0, followed by
            // 64 bytes.
            bool flag = (write ? Module1.WriteFile(handle, report, 65u, &count, &overlapped) : Module1.ReadFile(handle, report, 65u, &count, &overlapped)) != 0;
            if (!flag)
            {
                bool flag2 = Module1.GetLastError() == 997u;
                if (flag2)
                {
                    // A wait result of 0 means the event was signalled, and the outcome is then
                    // collected without waiting again.
                    bool flag3 = Module1.WaitForSingleObject(this.ioEvent, 1000u) == 0u;
                    if (flag3)
                    {
                        flag = Module1.GetOverlappedResult(handle, &overlapped, &count, 0) != 0;
                    }
                    else
                    {
                        // After a timeout the transfer is cancelled and its completion is waited
                        // for, because the overlapped structure and the buffer live on the
                        // caller's stack and must stay valid until then. The result stays false.
                        Module1.CancelIo(handle);
                        Module1.GetOverlappedResult(handle, &overlapped, &count, 1);
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// DeviceCommand method
        /// </summary>
        private unsafe bool DeviceCommand(byte* report, bool reply)
        {
            // report[1] holds the command and the bytes after it its parameters. A reply repeats
            // the command in byte 1.
            byte command = report[1];
            // The byte at index 0 is cleared on every send, so callers set only byte 1 and the
            // parameters.
            report[0] = 0;
            bool flag = this.TransferReport(report, true);
            if (flag && reply)
            {
                // The reply overwrites the same buffer, which loses the parameters that were sent.
                // A reply with a different command byte counts as a failure.
                flag = this.TransferReport(report, false) && report[1] == command;
            }
            return flag;
        }

        /// <summary>
        /// ReadWriteThread_DoWork method
        /// </summary>
        private unsafe void ReadWriteThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // One 65-byte buffer on this worker's stack serves every request. Bytes that a request
            // does not set keep their earlier contents.
            byte* report = stackalloc byte[65];
            // Tracks the two-step update in the bootloader. The first pass starts a query, and a
            // later pass, once the query is done, loads the file and programs.
            bool queried = false;
            // Runs until the form is disposed. The order of the branches sets the priority, so a
            // pending attach is served before any button request.
            while (!this.IsDisposed)
            {
                // The device is talked to only while it is open and no query or program thread
                // owns it. Each pass carries out one request.
                bool flag = Module1.deviceOpened == 1 && Module1.deviceRemoved == 0 && this.bootloaderState == byte.MaxValue;
                if (!flag)
                {
                    Thread.Sleep(5);
                }
                else if (Module1.deviceAttached)
                {
                    // Cleared before the command is sent, so a failed reply is not retried until
                    // the next successful open.
                    Module1.deviceAttached = false;
                    report[1] = 129;
                    bool flag2 = this.DeviceCommand(report, true);
                    if (flag2)
                    {
                        // Reply layout: byte 2 is the mode and bytes 3 to 6 the version. Mode 2
                        // starts a query right away, so the region buffers get built.
                        Module1.deviceMode = report[2];
                        byte b = 0;
                        do
                        {
                            *(this.fw_version + b) = report[3 + b];
                            b += 1;
                        }
                        while (b < 4);
                        Module1.FirmwareVersion = true;
                        bool flag3 = Module1.deviceMode == 2;
                        if (flag3)
                        {
                            this.DeviceAttached();
                        }
                    }
                }
                else if (Module1.ResetDevice || Module1.RunBootloader)
                {
                    // Both make the device re-enumerate, so its mode is not known until the next
                    // attach.
                    report[1] = (byte)(Module1.ResetDevice ? 8 : 130);
                    // Both flags are cleared together, so when both are set only the reset is
                    // sent.
                    Module1.ResetDevice = false;
                    Module1.RunBootloader = false;
                    this.DeviceCommand(report, false);
                    Module1.deviceMode = 0;
                }
                else if (Module1.SerialNumberRead)
                {
                    Module1.SerialNumberRead = false;
                    report[1] = 131;
                    // Reply bytes 2 to 15 are the 14 serial bytes. On failure serial_number keeps
                    // its old contents.
                    bool flag4 = this.DeviceCommand(report, true);
                    if (flag4)
                    {
                        byte b2 = 0;
                        do
                        {
                            *(this.serial_number + b2) = report[2 + b2];
                            b2 += 1;
                        }
                        while (b2 < 14);
                        Module1.SerialNumber = true;
                        Module1.SerialNumberReadDone = true;
                    }
                }
                else if (Module1.SerialNumberWrite)
                {
                    Module1.SerialNumberWrite = false;
                    report[1] = 132;
                    byte b3 = 0;
                    do
                    {
                        report[2 + b3] = *(this.serial_number + b3);
                        b3 += 1;
                    }
                    while (b3 < 14);
                    // Reports whether the device echoed the command, and the next tick clears the
                    // result.
                    Module1.SerialNumberWriteDone = this.DeviceCommand(report, true);
                }
                else if (Module1.RealtekBoardOn || Module1.RealtekBoardOff || Module1.RealtekUpgradeOn || Module1.RealtekUpgradeOff)
                {
                    // Board requests take precedence over upgrade requests, and one pass clears a
                    // whole on/off pair. On wins over Off within a pair, so with both board flags
                    // set command 133 goes out with parameter 1.
                    bool board = Module1.RealtekBoardOn || Module1.RealtekBoardOff;
                    report[1] = (byte)(board ? 133 : 134);
                    report[2] = (byte)((board ? Module1.RealtekBoardOn : Module1.RealtekUpgradeOn) ? 1 : 0);
                    if (board)
                    {
                        Module1.RealtekBoardOn = false;
                        Module1.RealtekBoardOff = false;
                    }
                    else
                    {
                        Module1.RealtekUpgradeOn = false;
                        Module1.RealtekUpgradeOff = false;
                    }
                    this.DeviceCommand(report, false);
                }
                else if (Module1.RealtekReadBoard || Module1.RealtekReadUpgrade)
                {
                    // One READ_REALTEK answers both states; each pending read takes its own.
                    bool readBoard = Module1.RealtekReadBoard;
                    bool readUpgrade = Module1.RealtekReadUpgrade;
                    Module1.RealtekReadBoard = false;
                    Module1.RealtekReadUpgrade = false;
                    report[1] = 135;
                    // Reply byte 2 holds the board state and byte 3 the upgrade state. A failed
                    // read leaves both fields unchanged.
                    bool flag5 = this.DeviceCommand(report, true);
                    if (flag5 && readBoard)
                    {
                        this.RealtekBoard = report[2] != 0;
                    }
                    if (flag5 && readUpgrade)
                    {
                        this.RealtekUpgrade = report[3] != 0;
                    }
                }
                else if (Module1.ProgramVerify && Module1.deviceMode == 1)
                {
                    // The update runs in the bootloader, so the device is switched first through
                    // the run-bootloader request, and the update request stays pending across the
                    // re-enumeration.
                    Module1.RunBootloader = true;
                }
                else if (Module1.ProgramVerify && Module1.deviceMode == 2 && !queried)
                {
                    // A fresh query gives blank region buffers for the file.
                    queried = true;
                    // Cleared first, so the file is not used until the tick has rebuilt the
                    // buffers from this query.
                    Module1.readBack = false;
                    this.DeviceAttached();
                }
                else if (Module1.ProgramVerify && Module1.deviceMode == 2)
                {
                    // Nothing is erased unless the file that SEARCH showed loads into the buffers.
                    queried = false;
                    // Cleared whatever happens next. If the query failed, readBack is still false
                    // and the request ends without programming.
                    Module1.ProgramVerify = false;
                    // The path is read through Invoke because the TextBox belongs to the UI
                    // thread. This blocks until the UI thread has run the delegate.
                    string path = (string)this.Invoke(new Func<string>(() => this.txtHEXPath.Text));
                    // The file is loaded into freshly blanked buffers, so any bytes the file
                    // leaves out are sent with the blank value.
                    bool flag6 = Module1.readBack && path.Length != 0 && this.OpenHexFile(path);
                    if (flag6)
                    {
                        // Resetting to 0 lets the tick print every stage of this new run.
                        Module1.LastProgramResult = 0;
                        this.ProgramVerifyDevice();
                    }
                }
                else
                {
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// QueryThreadStart method
        /// </summary>
        private unsafe void QueryThreadStart()
        {
            // QueryThreadResults: 1 done, 2 write failed, 3 read failed.
            byte* report = stackalloc byte[65];
            report[0] = 0;
            report[1] = 2;
            bool flag = this.TransferReport(report, true);
            if (!flag)
            {
                this.QueryThreadResults = 2;
                return;
            }
            // The reply must repeat command 2.
            bool flag2 = this.TransferReport(report, false) && report[1] == 2;
            if (!flag2)
            {
                this.QueryThreadResults = 3;
                return;
            }
            // Reply byte 2 gives the packet size, and byte 3 selects the widths below.
            this.bytesPerPacket = report[2];
            switch (report[3])
            {
            // PIC24: two bytes per address, also in the HEX file, and four per instruction word.
            case 2:
                this.bytesPerAddress = 2;
                this.bytesPerAddressInHex = 2;
                this.bytesPerInstructionWord = 4;
                break;
            // PIC32
            case 3:
                this.bytesPerAddress = 1;
                this.bytesPerAddressInHex = 1;
                this.bytesPerInstructionWord = 4;
                break;
            // PIC18
            default:
                this.bytesPerAddress = 1;
                this.bytesPerAddressInHex = 1;
                this.bytesPerInstructionWord = 2;
                break;
            }
            // Up to six 9-byte entries from byte 4; type 0xFF ends the list.
            byte b = 0;
            // The loop stops at six entries or at the end marker. For example, entries at bytes 4,
            // 13 and 22 followed by 255 at byte 31 give three regions.
            while (b < 6 && report[4 + b * 9] != byte.MaxValue)
            {
                *(memoryRegions + b) = *(_MEMORY_REGION*)(report + 4 + b * 9);
                b += 1;
            }
            this.memoryRegionsDetected = b;
            // Set last, after the widths and regions, because the tick allocates buffers from them
            // as soon as it sees 1.
            this.QueryThreadResults = 1;
        }

        /// <summary>
        /// ProgramThreadStart method
        /// </summary>
        private unsafe void ProgramThreadStart()
        {
            // ProgramThreadResults: 5 erasing, 6 programming, then 1 verified, 2 write failed,
            // 3 read failed, 4 mismatch.
            byte* report = stackalloc byte[65];
            // Set before command 4 is sent, so the tick announces the erase.
            this.ProgramThreadResults = 5;
            report[0] = 0;
            report[1] = 4;
            // No reply to command 4 is read. A later answer to command 2 marks the end of the
            // erase.
            bool flag = this.TransferReport(report, true);
            // The erase has finished when the device answers a query again.
            bool answered = false;
            // A failed write ends the polling and counts as a write failure, while a failed or
            // mismatched read just polls again.
            while (flag && !answered)
            {
                report[1] = 2;
                flag = this.TransferReport(report, true);
                answered = flag && this.TransferReport(report, false) && report[1] == 2;
            }
            if (!flag)
            {
                this.ProgramThreadResults = 2;
                return;
            }
            this.ProgramThreadResults = 6;
            // Sends every region. 0 means every packet was written.
            byte result = this.TransferRegions(report, 5);
            bool flag2 = result == 0;
            if (flag2)
            {
                report[1] = 6;
                // Command 6 goes out between writing and reading back. If it cannot be written the
                // result is 2; otherwise every packet is read back and compared.
                result = (byte)(this.TransferReport(report, true) ? this.TransferRegions(report, 7) : 2);
            }
            bool flag3 = result == 0;
            if (flag3)
            {
                // The device starts the new firmware before the tick reports success.
                report[1] = 8;
                // Its outcome does not change the result, which is 1 from here on.
                this.TransferReport(report, true);
                result = 1;
            }
            // Published last: 1 for success, or 2, 3 or 4 from the failing step. The tick turns it
            // into a message.
            this.ProgramThreadResults = result;
        }

        /// <summary>
        /// TransferRegions method
        /// </summary>
        private unsafe byte TransferRegions(byte* report, byte command)
        {
            // Sends every region buffer in packets of bytesPerPacket with PROGRAM_DEVICE (5), or
            // reads each packet back with GET_DATA (7) and compares it. Returns 0, or the
            // failure's result code.
            bool programming = command == 5;
            byte b = 0;
            while (b < this.memoryRegionsDetected)
            {
                byte* ptr = this.getMemoryRegion(b);
                // Buffer length in bytes. The spare address allocated at the end is never sent.
                uint length = memoryRegions[b].Size * this.bytesPerAddress;
                uint offset = 0u;
                while (offset < length)
                {
                    // The last packet of a region can be shorter. For example, 100 bytes with a
                    // packet size of 56 go out as 56 and then 44.
                    byte count = (byte)Math.Min((uint)this.bytesPerPacket, length - offset);
                    report[1] = command;
                    *(uint*)(report + 2) = memoryRegions[b].Address + offset / this.bytesPerAddress;
                    report[6] = count;
                    int i = 0;
                    // Only the programming pass copies data. In the read pass i stays 0, so the
                    // compare loop below starts at the first byte.
                    while (programming && i < count)
                    {
                        report[7 + i] = ptr[offset + (uint)i];
                        i++;
                    }
                    bool flag = this.TransferReport(report, true);
                    if (!flag)
                    {
                        return 2;
                    }
                    if (!programming)
                    {
                        // The read reply must echo the command and carry the data from byte 7 on,
                        // where the write put it.
                        bool flag2 = this.TransferReport(report, false) && report[1] == command;
                        if (!flag2)
                        {
                            return 3;
                        }
                        while (i < count)
                        {
                            bool flag3 = report[7 + i] != ptr[offset + (uint)i];
                            if (flag3)
                            {
                                return 4;
                            }
                            i++;
                        }
                    }
                    offset += count;
                }
                b += 1;
            }
            return 0;
        }

        /// <summary>
        /// OpenHexFile method
        /// </summary>
        private unsafe bool OpenHexFile(string path)
        {
            // Refuses a missing, unreadable or malformed file or a wrong checksum. While the
            // region buffers are ready (readBack), each data byte inside a region is stored at its
            // offset there.
            string[] lines;
            try
            {
                lines = System.IO.File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return false;
            }
            // Upper bits of the byte address, taken from the latest type 4 record. It applies to
            // every data record that follows.
            uint extendedAddress = 0u;
            foreach (string text in lines)
            {
                // Trimming drops surrounding whitespace, and blank lines are skipped.
                string line = text.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // ':', length, address, type, length data bytes and the checksum, all as hex pairs.
                uint length = line.Length >= 11 ? this.StringToHex(line.Substring(1, 2)) : 0u;
                bool flag = line[0] == ':' && line.Length >= 11 && line.Length == 11 + 2 * (int)length;
                if (!flag)
                {
                    return false;
                }
                byte checksum = 0;
                int i = 1;
                // Every byte pair after ':' is added, including the checksum, in a byte that
                // wraps. A valid record sums to 0; for the example above, 0x0E + 0xF2 = 0x100.
                while (i < line.Length)
                {
                    checksum += (byte)this.StringToHex(line.Substring(i, 2));
                    i += 2;
                }
                bool flag2 = checksum != 0;
                if (flag2)
                {
                    return false;
                }
                uint address = this.StringToHex(line.Substring(3, 4));
                // Record types other than 0, 1 and 4 are accepted and ignored.
                switch (this.StringToHex(line.Substring(7, 2)))
                {
                case 0u:
                    uint j = 0u;
                    // Data is stored only while readBack is set. Otherwise the record is only
                    // checked.
                    while (Module1.readBack && j < length)
                    {
                        // HEX addresses count bytes, so the region bounds are converted with
                        // bytesPerAddress. A region at 0x800 with 0x100 addresses and 2 bytes per
                        // address covers bytes 0x1000 to 0x11FF, and a byte outside every region
                        // is dropped.
                        uint hexAddress = extendedAddress + address + j;
                        byte b = 0;
                        while (b < this.memoryRegionsDetected)
                        {
                            uint start = memoryRegions[b].Address * this.bytesPerAddress;
                            uint end = (memoryRegions[b].Address + memoryRegions[b].Size) * this.bytesPerAddress;
                            bool flag3 = hexAddress >= start && hexAddress < end;
                            if (flag3)
                            {
                                *(this.getMemoryRegion(b) + (hexAddress - start)) = (byte)this.StringToHex(line.Substring(9 + (int)j * 2, 2));
                            }
                            b += 1;
                        }
                        j += 1u;
                    }
                    break;
                case 1u:
                    // The end record accepts the file, and any lines after it are not read.
                    return true;
                case 4u:
                    // The four hex digits become the upper 16 bits of the base address. For
                    // example, 0001 makes the base 0x10000.
                    extendedAddress = this.StringToHex(line.Substring(9, 4)) << 16;
                    break;
                }
            }
            // A file without its end record is incomplete.
            return false;
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // When disposing is false only the base class is disposed, and the USB handles are not
            // touched.
            if (disposing)
            {
                try
                {
                    // Closes the USB handles and the components. base.Dispose still runs if this
                    // throws.
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
