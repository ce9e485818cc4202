/*
 * Drives FrmMain end to end through the Program helper, with the device state named by the
 * constructor argument: "application", "bootloader" or "absent". The checks read what a user would
 * see (status label, console text, button states) as well as the form's private fields and
 * Module1's statics. They cover opening, removal and reopening, handle release on close, the
 * bootloader's region query, serial-number and Realtek requests, a full firmware update and the
 * rejections of the HEX reader. Record and HexFile build the Intel HEX input that these tests pass
 * to OpenHexFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using bitTUNE;
using Xunit;

namespace bitTUNE.Tests
{
    public class FrmMainTests
    {
        /// <summary>
        /// Builds one Intel HEX record: byte count, big-endian 16-bit address, record type and
        /// data, then a checksum that makes all bytes sum to 0 mod 256. For example, Record(0, 1)
        /// has bytes 00 00 00 01 summing to 1, so the checksum is (byte)-1 = FF and the line is
        /// :00000001FF.
        /// </summary>
        private static string Record(int address, int type, params byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            return ":" + string.Concat(bytes.Concat(new[] { (byte)-bytes.Sum(b => b) }).Select(b => b.ToString("X2")));
        }

        private static string HexFile(params string[] records)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, records);
            return path;
        }

        [Fact]
        public void StartOpensAnAttachedDeviceAndShowsItsApplicationMode()
        {
            using (Program program = new Program("application"))
            {
                Program.WaitFor(() => program.Text("lblStatus") == "bit Play HD online");
                Program.WaitFor(() => Regex.IsMatch(program.Text("txtOutputConsole"), @"^APPLICATION mode \(version \d+\.\d+\.\d+\.\d+\)$"));
                Assert.Equal(1, Module1.deviceOpened);
                Assert.True(program.Enabled("btnSearch") && program.Enabled("btnFirmwareUpdate"));
            }
        }

        [Fact]
        public void AbsentDeviceIsNotOpened()
        {
            using (Program program = new Program("absent"))
            {
                // With no device there is no state change to wait for, so the test waits a fixed
                // time before checking that nothing was opened.
                System.Threading.Thread.Sleep(300);
                Assert.Equal(0, Module1.deviceOpened);
                Assert.Equal(IntPtr.Zero, Module1.WriteHandleToUSBDevice);
                Assert.NotEqual("bit Play HD online", program.Text("lblStatus"));
                Assert.False(program.Enabled("btnSearch") || program.Enabled("btnFirmwareUpdate"));
            }
        }

        [Fact]
        public void RemovalClosesTheHandlesAndArrivalOpensThemAgain()
        {
            using (Program program = new Program("application"))
            {
                Program.WaitFor(() => program.Text("txtOutputConsole").StartsWith("APPLICATION mode"));
                IntPtr write = Module1.WriteHandleToUSBDevice, read = Module1.ReadHandleToUSBDevice;
                program.Call("btnReset_Click", null, EventArgs.Empty);
                Program.WaitFor(() => program.Text("lblStatus") == "bit Play HD not found");
                // CloseHandle returns 0 on a handle that is already closed, so these asserts show
                // that both handles were released when the device went away.
                Assert.Equal(0, Module1.CloseHandle(write));
                Assert.Equal(0, Module1.CloseHandle(read));
                Program.WaitFor(() => program.Text("lblStatus") == "bit Play HD online");
                Program.WaitFor(() => program.Text("txtOutputConsole").StartsWith("APPLICATION mode"));
                Assert.Equal(1, Module1.deviceOpened);
            }
        }

        [Fact]
        public void ClosingTheWindowReleasesTheHandles()
        {
            IntPtr write, read;
            using (Program program = new Program("application"))
            {
                Program.WaitFor(() => program.Text("lblStatus") == "bit Play HD online");
                write = Module1.WriteHandleToUSBDevice;
                read = Module1.ReadHandleToUSBDevice;
            }
            // The same check after the form has closed: both handles must already be released.
            Assert.Equal(0, Module1.CloseHandle(write));
            Assert.Equal(0, Module1.CloseHandle(read));
        }

        [Fact]
        public unsafe void BootloaderModeIsShownAndItsRegionsAreQueriedAndBlankFilled()
        {
            using (Program program = new Program("bootloader"))
            {
                Program.WaitFor(() => program.Text("txtOutputConsole") == "BOOTLOADER mode");
                Program.WaitFor(() => Module1.readBack);
                // The bootloader reports two regions and 56 bytes per packet. Program space is at
                // 0x1000 with size 0x7000, and a second region is at 0xF00000 with size 0x100.
                // That second region's buffer pData1 must hold 0xFF in all 0x100 bytes.
                Assert.Equal(2, program.Get<byte>("memoryRegionsDetected"));
                Assert.Equal(56, program.Get<byte>("bytesPerPacket"));
                _MEMORY_REGION* regions = (_MEMORY_REGION*)program.Pointer("memoryRegions");
                Assert.Equal(new uint[] { 0x1000, 0x7000, 0xF00000, 0x100 }, new[] { regions[0].Address, regions[0].Size, regions[1].Address, regions[1].Size });
                byte* eeprom = program.Pointer("pData1");
                Assert.All(Enumerable.Range(0, 0x100), i => Assert.Equal(0xFF, eeprom[i]));
                Assert.True(program.Enabled("btnSearch") && program.Enabled("btnFirmwareUpdate"));
            }
        }

        [Fact]
        public unsafe void RequestsOfTheHandlersReachTheDevice()
        {
            using (Program program = new Program("application"))
            {
                Program.WaitFor(() => program.Text("txtOutputConsole").StartsWith("APPLICATION mode"));
                byte* serial = program.Pointer("serial_number");
                for (int i = 0; i < 14; i++)
                {
                    // Writes bytes 40 to 53, clears the buffer and reads back. serial[13] becoming
                    // 53 again shows that the read returned the last byte written.
                    serial[i] = (byte)(40 + i);
                }
                // Uses Press rather than Call because this handler shows a confirmation box that
                // would block Invoke until it is answered.
                program.Press("btnWriteSerialNumber_Click");
                program.Answer("Write Serial Number", DialogResult.Yes);
                Program.WaitFor(() => !Module1.SerialNumberWrite);
                for (int i = 0; i < 14; i++)
                {
                    serial[i] = 0;
                }
                program.Call("btnReadSerialNumber_Click", null, EventArgs.Empty);
                Program.WaitFor(() => serial[13] == 53);
                Assert.Equal(40, serial[0]);

                program.Call("btnRealtekBoardOn_Click", null, EventArgs.Empty);
                program.Call("btnRealtekUpgradeOn_Click", null, EventArgs.Empty);
                program.Call("buttonReadRealtekBoard_Click", null, EventArgs.Empty);
                program.Call("buttonReadRealtekUpdate_Click", null, EventArgs.Empty);
                // Both Realtek lines are switched on and read back. Then only the upgrade line is
                // switched off, which must leave the board line on.
                Program.WaitFor(() => program.Get<bool>("RealtekBoard") && program.Get<bool>("RealtekUpgrade"));
                program.Call("btnRealtekUpgradeOff_Click", null, EventArgs.Empty);
                program.Call("buttonReadRealtekUpdate_Click", null, EventArgs.Empty);
                Program.WaitFor(() => !program.Get<bool>("RealtekUpgrade"));
                Assert.True(program.Get<bool>("RealtekBoard"));

                program.Call("btnRunBootloader_Click", null, EventArgs.Empty);
                Program.WaitFor(() => program.Text("txtOutputConsole") == "BOOTLOADER mode");
            }
        }

        [Theory]
        [InlineData("bootloader", 2)]
        [InlineData("application", 3)]
        public void UpdateProgramsTheFileAndTheDeviceStartsIt(string device, byte minor)
        {
            // Type 4 records set the upper 16 address bits. The first two data records land at
            // 0x00001000 and 0x00001010 in the program region, and after 00F0 the record at 0x0010
            // lands at 0x00F00010 in the second region. The bytes 4, minor, 0, 7 at 0x1010 are the
            // version the final check expects. minor differs per device state, so that version can
            // only come from the newly programmed image.
            string hex = HexFile(
                Record(0, 4, 0, 0),
                Record(0x1000, 0, 0x12, 0xEF, 0x34, 0xF0),
                Record(0x1010, 0, 4, minor, 0, 7),
                Record(0, 4, 0, 0xF0),
                Record(0x0010, 0, 0xAB, 0xCD),
                Record(0, 1));
            using (Program program = new Program(device))
            {
                Program.WaitFor(() => program.Text("txtOutputConsole").EndsWith("mode") || program.Text("txtOutputConsole").StartsWith("APPLICATION"));
                Assert.True((bool)program.Call("OpenHexFile", hex));
                program.Form.Invoke(new Action(() => program.Get<TextBox>("txtHEXPath").Text = hex));
                program.Press("btnFirmwareUpdate_Click");
                program.Answer("Firmware Update", DialogResult.Yes);
                // Only the bootloader-state run has a box captioned "Please..." to answer before
                // the success box.
                if (device == "bootloader")
                {
                    program.Answer("Please...", DialogResult.OK);
                }
                program.Answer("SUCCESS", DialogResult.OK);
                string log = program.Get<string>("ConsoleMsgList");
                Assert.True(new[] { "ERASE started", "ERASE complete", "PROGRAMMING started", "PROGRAMMING complete" }.All(log.Contains), log);
                Program.WaitFor(() => program.Text("txtOutputConsole") == "APPLICATION mode (version 4." + minor + ".0.7)");
            }
        }

        [Fact]
        public void OpenHexFileRefusesMissingMalformedAndWrongChecksumFiles()
        {
            using (Program program = new Program("absent"))
            {
                string end = Record(0, 1);
                string data = Record(0x1000, 0, 1, 2, 3);
                // A well-formed file is accepted, and each later case breaks one thing. The cases
                // are a path that does not exist, the leading colon dropped, the checksum replaced
                // by 00, the first data byte removed so the count of 3 no longer matches, and no
                // end-of-file record.
                Assert.True((bool)program.Call("OpenHexFile", HexFile(data, end)));
                Assert.False((bool)program.Call("OpenHexFile", "/nonexistent/file.hex"));
                Assert.False((bool)program.Call("OpenHexFile", HexFile(data.Substring(1), end)));
                Assert.False((bool)program.Call("OpenHexFile", HexFile(data.Substring(0, data.Length - 2) + "00", end)));
                Assert.False((bool)program.Call("OpenHexFile", HexFile(data.Remove(9, 2), end)));
                Assert.False((bool)program.Call("OpenHexFile", HexFile(data)));
            }
        }

        [Fact]
        public void DoubleClickOnTheConsoleClearsTheLog()
        {
            using (Program program = new Program("absent"))
            {
                program.Form.OutputConsoleMsg("entry");
                Program.WaitFor(() => program.Text("txtOutputConsole").Contains("entry"));
                // The double-click must clear both the visible text and the ConsoleMsgList buffer
                // behind it.
                program.Call("txtOutputConsole_DoubleClick", null, EventArgs.Empty);
                Program.WaitFor(() => program.Text("txtOutputConsole") == string.Empty);
                Assert.Equal(string.Empty, program.Get<string>("ConsoleMsgList"));
            }
        }
    }
}
