using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// The kernel32 calls used by the library.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The numeric values must match the Win32 constants that CopyFileEx returns and passes to
        /// the progress routine.
        /// </summary>
        public enum CopyProgressResult : uint
        {
            PROGRESS_CONTINUE = 0,
            PROGRESS_CANCEL = 1
        }

        public enum CopyProgressCallbackReason : uint
        {
            CALLBACK_CHUNK_FINISHED = 0,
            CALLBACK_STREAM_SWITCH = 1
        }

        /// <summary>
        /// This mirrors the native progress routine signature, with 64-bit sizes, so the marshalled
        /// callback receives the right arguments.
        /// </summary>
        public delegate CopyProgressResult CopyProgressRoutine(
            long TotalFileSize,
            long TotalBytesTransferred,
            long StreamSize,
            long StreamBytesTransferred,
            uint dwStreamNumber,
            CopyProgressCallbackReason dwCallbackReason,
            IntPtr hSourceFile,
            IntPtr hDestinationFile,
            IntPtr lpData);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CopyFileEx(string lpExistingFileName, string lpNewFileName, CopyProgressRoutine lpProgressRoutine, IntPtr lpData, ref int pbCancel, uint dwCopyFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeviceIoControl(IntPtr hDevice, int dwIoControlCode, ref bool lpInBuffer, int nInBufferSize, out IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Copies a file over any existing target, reporting progress to the routine.
        /// </summary>
        /// <exception cref="Win32Exception">The copy failed or was cancelled by the routine.</exception>
        public static void CopyFile(string source, string destination, CopyProgressRoutine progressRoutine)
        {
            int cancel = 0;
            // CopyFileEx does not create folders, so the target folder is made first. For a root
            // destination, GetDirectoryName gives null and CreateDirectory throws.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Flags 0 let the copy overwrite an existing target. Cancel stays 0, so only the
            // routine returning PROGRESS_CANCEL stops the copy, which then fails and throws.
            if (!CopyFileEx(source, destination, progressRoutine, IntPtr.Zero, ref cancel, 0))
            {
                // The error is read straight after the failed call, before any other call can
                // overwrite it. SetLastError = true keeps it available.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
