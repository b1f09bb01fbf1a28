using System.Runtime.InteropServices;
using System;

namespace Quarinix.Win32
{
    /// <summary>
    /// Summary description for Advapi32.
    /// </summary>
    class Advapi32
    {
        /// <summary>
        /// TokenHandle receives the opened token, which must be released with CloseHandle.
        /// </summary>
        [DllImport("advapi32")]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);

        /// <summary>
        /// tokenInfoLength must be the size of TOKEN_ELEVATION. reqLength receives the size actually
        /// needed.
        /// </summary>
        [DllImport("advapi32")]
        public static extern bool GetTokenInformation(IntPtr hToken, uint tokenInfoClass, ref TOKEN_ELEVATION TokenInformation, int tokenInfoLength, ref int reqLength);
    }
}
