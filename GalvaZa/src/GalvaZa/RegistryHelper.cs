/*
 * Reads auto-update settings and installed-software details from HKEY_LOCAL_MACHINE. GetSettings
 * uses a fixed settings key or built-in defaults when that key is absent. GetInstalledSoftware
 * looks a product code up under the Uninstall key, and in a 64-bit process retries under
 * Wow6432Node, building a GXSoftwareDescriptor from DisplayName and DisplayVersion.
 */
using Microsoft.Win32;

namespace GalvaZa
{
    /// <summary>
    /// Summary description for RegistryHelper.
    /// </summary>
    class RegistryHelper
    {
        public static GXAutoUpdateSettings GetSettings()
        {
            GXAutoUpdateSettings settings = new GXAutoUpdateSettings();
            string keyName = @"SOFTWARE\Quarinix\GXAutoUpdate";
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(keyName))
            {
                if (reg != null)
                {
                    // The "as string" casts give null when a value is missing or not a string, so
                    // an existing key can still leave these fields null rather than empty.
                    settings.UpdateUrl = reg.GetValue("UpdateUrl") as string;
                    settings.UpdateListName = reg.GetValue("UpdateListName") as string;
                }
                else
                {
                    // The defaults apply only when the whole key is missing, not when single
                    // values are absent.
                    settings.UpdateUrl = "http://updates.example/gxautoupdate/updates.xml";
                    settings.UpdateListName = "updates.xml";
                }
            }
            return settings;
        }

        public static GXSoftwareDescriptor GetInstalledSoftware(string productCodeGuid)
        {
            GXSoftwareDescriptor descriptor = null;
            string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCodeGuid;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (key != null)
                    {
                        string version = key.GetValue("DisplayVersion") as string;
                        string name = key.GetValue("DisplayName") as string;
                        // Only DisplayVersion is required; a missing DisplayName leaves the
                        // descriptor's name null.
                        if (version != null)
                        {
                            // These two steps keep the text between the braces, e.g. "{AB12...}"
                            // becomes "AB12...". Without '{', IndexOf gives -1 and the whole
                            // string is kept; without '}', Substring throws and the catch reports
                            // null.
                            productCodeGuid = productCodeGuid.Substring(productCodeGuid.IndexOf('{') + 1);
                            productCodeGuid = productCodeGuid.Substring(0, productCodeGuid.IndexOf('}'));
                            descriptor = new GXSoftwareDescriptor(name, version, new System.Guid(productCodeGuid));
                        }
                    }
                }

            }
            catch
            {
                // Any failure, such as a denied key or a malformed GUID, is treated as not
                // installed.
                descriptor = null;
            }

            // An IntPtr size of 8 means a 64-bit process, whose registry view does not show 32-bit
            // installs; those are registered under Wow6432Node.
            if (descriptor == null && System.IntPtr.Size == 8)
            {
                // try also 32 bit registrations on 64 bit systems.
                keyName = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + productCodeGuid;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                    {
                        if (key != null)
                        {
                            string version = key.GetValue("DisplayVersion") as string;
                            string name = key.GetValue("DisplayName") as string;
                            if (version != null)
                            {
                                productCodeGuid = productCodeGuid.Substring(productCodeGuid.IndexOf('{') + 1);
                                productCodeGuid = productCodeGuid.Substring(0, productCodeGuid.IndexOf('}'));
                                descriptor = new GXSoftwareDescriptor(name, version, new System.Guid(productCodeGuid));
                            }
                        }
                    }
                }
                catch
                {
                    descriptor = null;
                }
            }
            return descriptor;
        }

    }
}
