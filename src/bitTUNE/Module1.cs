/*
 * Holds the program's process-wide state and its entry point. It has public static flags, mode
 * values and two device handles, with no locking around any of them. It also declares P/Invoke
 * calls for Win32 file I/O with overlapped completion, SetupAPI device-interface enumeration,
 * device-change notification and the C runtime heap. Main only runs FrmMain's message loop on the
 * calling thread until that form closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace bitTUNE
{
    /// <summary>
    /// One entry of the bootloader's memory region table: 9 packed bytes, Size at byte 5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _MEMORY_REGION
    {
        /// <summary>
        /// Without Pack = 1, Address and Size would be aligned to 4, which moves them to bytes 4
        /// and 8 and grows each entry to 12 bytes. Reading a packed table through a _MEMORY_REGION*
        /// would then misplace every field after Type.
        /// </summary>
        public byte Type;
        public uint Address;
        public uint Size;
    }

    /// <summary>
    /// Flags and values shared by the form and its threads, the start, and the native calls.
    /// </summary>
    internal static class Module1
    {
        public static byte deviceOpened;
        public static byte deviceRemoved;
        public static bool deviceAttached;
        public static byte deviceAttachedAndPowered;
        public static bool readBack;
        /// <summary>
        /// The device's mode as GET_STATUS reports it: 1 application, 2 bootloader, 0 not known.
        /// </summary>
        public static byte deviceMode;
        public static bool FirmwareVersion;
        public static bool SerialNumber;
        public static bool SerialNumberRead;
        /// <summary>
        /// The tests treat SerialNumberWrite falling back to false as the sign that a requested
        /// serial-number write has been handled.
        /// </summary>
        public static bool SerialNumberWrite;
        public static bool SerialNumberReadDone;
        public static bool SerialNumberWriteDone;
        public static bool ProgramVerify;
        public static byte LastProgramResult;
        public static bool ConsoleTime;
        public static bool ResetDevice;
        public static bool RunBootloader;
        public static bool RealtekBoardOn;
        public static bool RealtekBoardOff;
        public static bool RealtekUpgradeOn;
        public static bool RealtekUpgradeOff;
        public static bool RealtekReadBoard;
        public static bool RealtekReadUpgrade;
        /// <summary>
        /// SP_DEVICE_INTERFACE_DETAIL_DATA_W of the device: cbSize, then the path from byte 4.
        /// </summary>
        public static unsafe void* MyDevicePathName;
        /// <summary>
        /// IntPtr.Zero when no device has been opened, as the tests check with no device attached.
        /// </summary>
        public static IntPtr WriteHandleToUSBDevice;
        public static IntPtr ReadHandleToUSBDevice;

        /// <summary>
        /// Main method
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Application.Run blocks until the form closes. [STAThread] only takes effect when
            // this is the process entry point, so a host thread that calls Main must already be
            // STA, as Windows Forms needs.
            Application.Run(new FrmMain());
        }

        /// <summary>
        /// lpFileName must point to a NUL-terminated UTF-16 path; for MyDevicePathName that is the
        /// address 4 bytes past its start. The two pointer-sized parameters are declared int and
        /// marshaled as SysInt, so passing 0 gives a native null of the right width.
        /// </summary>
        [DllImport("kernel32")]
        public static extern unsafe IntPtr CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode, [MarshalAs(UnmanagedType.SysInt)] int lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, [MarshalAs(UnmanagedType.SysInt)] int hTemplateFile);

        [DllImport("kernel32")]
        public static extern int CloseHandle(IntPtr hObject);

        [DllImport("kernel32")]
        public static extern uint GetLastError();

        /// <summary>
        /// With a NativeOverlapped* on a handle opened for overlapped I/O, these calls can return
        /// before the transfer ends. The result is then waited for on the event from CreateEventW
        /// through WaitForSingleObject and collected with GetOverlappedResult, or abandoned with
        /// CancelIo.
        /// </summary>
        [DllImport("kernel32")]
        public static extern unsafe int WriteFile(IntPtr hFile, byte* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32")]
        public static extern unsafe int ReadFile(IntPtr hFile, byte* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32")]
        public static extern IntPtr CreateEventW(IntPtr lpEventAttributes, int bManualReset, int bInitialState, IntPtr lpName);

        [DllImport("kernel32")]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32")]
        public static extern unsafe int GetOverlappedResult(IntPtr hFile, NativeOverlapped* lpOverlapped, uint* lpNumberOfBytesTransferred, int bWait);

        [DllImport("kernel32")]
        public static extern int CancelIo(IntPtr hFile);

        /// <summary>
        /// The returned device-information set is walked by MemberIndex with
        /// SetupDiEnumDeviceInterfaces. SetupDiGetDeviceInterfaceDetailW reports the needed size
        /// through RequiredSize when the buffer is too small, and the set is released with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi")]
        public static extern unsafe IntPtr SetupDiGetClassDevsW(Guid* ClassGuid, IntPtr Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi")]
        public static extern unsafe int SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, Guid* InterfaceClassGuid, uint MemberIndex, void* DeviceInterfaceData);

        [DllImport("setupapi")]
        public static extern unsafe int SetupDiGetDeviceInterfaceDetailW(IntPtr DeviceInfoSet, void* DeviceInterfaceData, void* DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, uint* RequiredSize, IntPtr DeviceInfoData);

        [DllImport("setupapi")]
        public static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// With Flags 0, hRecipient is a window handle that will receive WM_DEVICECHANGE for
        /// devices matching the filter.
        /// </summary>
        [DllImport("user32")]
        public static extern unsafe IntPtr RegisterDeviceNotificationW(IntPtr hRecipient, void* NotificationFilter, uint Flags);

        /// <summary>
        /// size is marshaled as SysUInt to match native size_t; a block from this malloc has to be
        /// released with this free.
        /// </summary>
        [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void* malloc([MarshalAs(UnmanagedType.SysUInt)] uint size);

        [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void free(void* memblock);
    }
}
