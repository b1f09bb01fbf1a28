/*
 * Declares kernel32 imports: GetCurrentProcess returns this process's pseudo-handle, and
 * CloseHandle releases an open handle.
 */
using System.Runtime.InteropServices;
using System;
namespace Quarinix.Win32
{
    /// <summary>
    /// Summary description for Kernel32.
    /// </summary>
    class Kernel32
    {
        [DllImport("kernel32")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32")]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
