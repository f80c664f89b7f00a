/*
 * Declares the Win32 functions the app calls directly: kernel32 for turning DOS device names into
 * target paths and for attaching to or creating a console, and shell32 for querying and emptying a
 * drive's recycle bin. With SetLastError set, callers can read the Win32 error code after a failed
 * call.
 */
using System;
using System.Runtime.InteropServices;

namespace Festplattenwarner
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, char[] lpTargetPath, int ucchMax);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHQueryRecycleBin(string pszRootPath, ref ShQueryRbInfo pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        [StructLayout(LayoutKind.Sequential)]
        public struct ShQueryRbInfo
        {
            /// <summary>
            /// Callers set this to the struct's size before calling SHQueryRecycleBin. The other
            /// two fields receive the bin's total bytes and item count.
            /// </summary>
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }
    }
}
