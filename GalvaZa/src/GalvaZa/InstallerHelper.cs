/*
 * Finds the installed version of a product from its upgrade code. The Windows Installer COM object
 * lists the related product codes, and a single match is then looked up among the registry
 * uninstall entries through RegistryHelper.GetInstalledSoftware.
 */
using System;
using WindowsInstaller;

namespace GalvaZa
{
    class InstallerHelper
    {
        private Installer m_Installer;

        /// <summary>
        /// Creates the Windows Installer object from its ProgID. This throws if the ProgID is
        /// not registered.
        /// </summary>
        public InstallerHelper()
        {
            object installer = Microsoft.VisualBasic.Interaction.CreateObject("WindowsInstaller.Installer", "");
            m_Installer = (Installer)installer;
        }

        public string GetCurrentVersion(Guid upgradeCode)
        {
            string currentVersion = string.Empty;
            if (m_Installer != null)
            {
                // Guid.ToString() gives the bare form without braces, so the braces are added here
                // to form the registry-style code that RelatedProducts is queried with.
                StringList ProductCodes = m_Installer.RelatedProducts["{" + upgradeCode.ToString() + "}"];
                // A version is taken only when exactly one related product is found; none or
                // several yield an empty string.
                if (ProductCodes != null && ProductCodes.Count == 1)
                {
                    GXSoftwareDescriptor descriptor = RegistryHelper.GetInstalledSoftware(ProductCodes[0]);
                    if (descriptor != null)
                    {
                        currentVersion = descriptor.Version;
                    }
                }
            }
            return currentVersion;
        }
    }
}
