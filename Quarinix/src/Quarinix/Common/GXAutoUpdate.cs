using System;
using System.Diagnostics;
using System.IO;

namespace Quarinix.Common
{
    /// <summary>
    /// Checks for updates with the update manager, GalvaZa.exe, found beside this assembly.
    /// </summary>
    public class GXAutoUpdate
    {
        public void CheckUpdates(IntPtr owner)
        {
            string folder = Path.GetDirectoryName(typeof(GXAutoUpdate).Assembly.Location);
            using (Process.Start(Path.Combine(folder, "GalvaZa.exe"), "/check"))
            {
            }
        }
    }
}
