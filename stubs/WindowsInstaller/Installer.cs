// Stand-in for the Windows Installer service's automation object, which can't be had here. Only
// RelatedProducts is offered: the product codes registered for an upgrade code, read from the
// value names of HKLM\SOFTWARE\Classes\Installer\UpgradeCodes\{upgrade code}.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WindowsInstaller
{
    [ProgId("WindowsInstaller.Installer")]
    public class Installer
    {
        public RelatedProductsIndex RelatedProducts
        {
            get { return new RelatedProductsIndex(); }
        }
    }

    public class RelatedProductsIndex
    {
        public StringList this[string upgradeCode]
        {
            get
            {
                StringList products = new StringList();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + upgradeCode))
                {
                    if (key != null)
                    {
                        products.Items.AddRange(key.GetValueNames());
                    }
                }
                return products;
            }
        }
    }

    public class StringList
    {
        internal readonly List<string> Items = new List<string>();

        public int Count
        {
            get { return Items.Count; }
        }

        public string this[int index]
        {
            get { return Items[index]; }
        }
    }
}
