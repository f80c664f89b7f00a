/*
 * Wraps the shell's recycle-bin query and empty calls for one drive root and turns every failure
 * into a neutral value instead of an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Festplattenwarner
{
    internal static class RecycleBinService
    {
        /// <summary>
        /// cbSize must hold the struct size before the call; a zero HRESULT counts as success, and
        /// negative counts are clamped to 0. A nonzero result or an exception gives (0, 0), the
        /// same as an empty bin.
        /// </summary>
        public static (long sizeBytes, long itemCount) Query(string driveRoot)
        {
            try
            {
                var info = new NativeMethods.ShQueryRbInfo();
                info.cbSize = Marshal.SizeOf(typeof(NativeMethods.ShQueryRbInfo));
                var hr = NativeMethods.SHQueryRecycleBin(driveRoot, ref info);
                if (hr == 0)
                {
                    return (Math.Max(0, info.i64Size), Math.Max(0, info.i64NumItems));
                }
            }
            catch
            {
            }
            return (0, 0);
        }

        /// <summary>
        /// Passes no owner window and returns true only for a zero HRESULT; any other result or an
        /// exception gives false.
        /// </summary>
        public static bool Empty(string driveRoot)
        {
            try
            {
                uint flags = 7u;
                var hr = NativeMethods.SHEmptyRecycleBin(IntPtr.Zero, driveRoot, flags);
                return hr == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
