// Stands in for a product's setup program, which GalvaZa downloads and runs. It reads setup.ini
// from its own folder (downloaded beside it as the update's resource) and, when ExitCode is 0,
// registers the product as Windows Installer would: its upgrade code and its uninstall entry
// with DisplayName and DisplayVersion. It exits with ExitCode.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class Program
{
    static int Main()
    {
        Dictionary<string, string> ini = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.ini")))
        {
            int eq = line.IndexOf('=');
            if (eq > 0)
            {
                ini[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        string exitCode;
        int code = ini.TryGetValue("ExitCode", out exitCode) ? int.Parse(exitCode) : 0;
        if (code == 0)
        {
            string product = new Guid(ini["ProductCode"]).ToString("B");
            string upgrade = new Guid(ini["UpgradeCode"]).ToString("B");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + upgrade))
            {
                key.SetValue(product, "");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product))
            {
                key.SetValue("DisplayName", ini["DisplayName"]);
                key.SetValue("DisplayVersion", ini["DisplayVersion"]);
            }
        }
        return code;
    }
}
