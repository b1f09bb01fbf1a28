using System.Runtime.InteropServices;

namespace Quarinix.Win32
{
    /// <summary>
    /// Filled by GetTokenInformation for the TokenElevation class; non-zero when the token is elevated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TOKEN_ELEVATION
    {
        public int TokenIsElevated;
    }
}
