using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Serves the update list of stubs/server (with its port changed) and the stand-in installer
    /// on 127.0.0.1; a delay per 4 KB block makes downloads slow enough to suspend.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// The folder of the tests, where the build puts the programs they run.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(UpdateServer).Assembly.Location);
        public static readonly string Root = FindRoot();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public int DelayPerBlock;
        public readonly BlockingQueue<string> Requests = new BlockingQueue<string>();
        public readonly string Url;
        private readonly HttpListener m_listener = new HttpListener();

        public UpdateServer(int exitCode = 0)
        {
            Url = "http://127.0.0.1:" + GprsTests.FreePort() + "/";
            Files["updates.xml"] = File.ReadAllBytes(Path.Combine(Root, "stubs/server/updates.xml"));
            UpdateList = UpdateList.Replace("http://127.0.0.1:8000/", Url);
            Files["setup.ini"] = System.Text.Encoding.ASCII.GetBytes(
                File.ReadAllText(Path.Combine(Root, "stubs/server/setup.ini")).Replace("ExitCode=0", "ExitCode=" + exitCode));
            Files["DemoSetup.exe"] = File.ReadAllBytes(Path.Combine(Bin, "DemoSetup.exe"));
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string UpdateList
        {
            get { return System.Text.Encoding.UTF8.GetString(Files["updates.xml"]); }
            set { Files["updates.xml"] = System.Text.Encoding.UTF8.GetBytes(value); }
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    byte[] data;
                    Requests.Add(context.Request.Url.AbsolutePath);
                    try
                    {
                        if (!Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out data))
                        {
                            context.Response.StatusCode = 404;
                            return;
                        }
                        context.Response.ContentLength64 = data.Length;
                        for (int i = 0; i < data.Length; i += 4096)
                        {
                            Thread.Sleep(DelayPerBlock);
                            context.Response.OutputStream.Write(data, i, Math.Min(4096, data.Length - i));
                        }
                    }
                    catch { }
                    finally
                    {
                        try { context.Response.Close(); } catch { }
                    }
                });
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private static string FindRoot()
        {
            string dir = Bin;
            while (!File.Exists(Path.Combine(dir, "Quarinix.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    /// <summary>
    /// The machine as GalvaZa sees it: its settings, Demo App's registration and the local work list.
    /// </summary>
    static class Machine
    {
        public const string UpgradeCode = "{6f1c3a52-3d0e-4b7a-9c1e-2a5d8e4f7b10}";
        public const string ProductCode = "{c2d4e6f8-1a3b-4c5d-8e9f-0a1b2c3d4e5f}";
        public static readonly string WorkDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarinix", "GXAutoUpdate");
        public static readonly string WorkListFile = Path.Combine(WorkDirectory, "updates.xml");
        // Where the BITS stand-in keeps its queue of jobs.
        public static readonly string JobFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BITS");

        /// <summary>
        /// Points GalvaZa at server, with Demo App installed at version (null: not installed),
        /// and no work list or download job left from an earlier run.
        /// </summary>
        public static void Prepare(UpdateServer server, string version)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Quarinix\GXAutoUpdate"))
            {
                key.SetValue("UpdateUrl", server.Url + "updates.xml");
                key.SetValue("UpdateListName", "updates.xml");
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + UpgradeCode, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode, false);
            if (version != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + UpgradeCode))
                {
                    key.SetValue(ProductCode, "");
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode))
                {
                    key.SetValue("DisplayName", "Demo App");
                    key.SetValue("DisplayVersion", version);
                }
            }
            if (Directory.Exists(WorkDirectory))
            {
                Directory.Delete(WorkDirectory, true);
            }
            if (Directory.Exists(JobFolder))
            {
                Directory.Delete(JobFolder, true);
            }
        }

        public static string InstalledVersion()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode))
            {
                return key == null ? null : key.GetValue("DisplayVersion") as string;
            }
        }

        /// <summary>
        /// Starts GalvaZa.exe (by program, a path under the tests' folder) as a user would and
        /// returns its exit code.
        /// </summary>
        public static int RunGalvaZa(string arguments, string program = "GalvaZa.exe")
        {
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono",
                "\"" + Path.Combine(UpdateServer.Bin, program) + "\" " + arguments);
            start.UseShellExecute = false;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
            {
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("GalvaZa " + arguments);
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs form as Application.Run does in the program, with answer called for every open
        /// form (see Answer), and closing everything after a minute.
        /// </summary>
        public static void Run(Form form, Action<Form> answer)
        {
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (Answer(delegate(Form open)
            {
                if (DateTime.Now > deadline)
                {
                    open.Close();
                }
                else
                {
                    answer(open);
                }
            }))
            {
                Application.Run(form);
            }
            Assert.True(DateTime.Now <= deadline, "the program did not end within a minute");
        }

        /// <summary>
        /// Calls answer on each open form's own thread ten times a second, so that a test can
        /// answer the dialogs the code under test shows, until disposed.
        /// </summary>
        public static IDisposable Answer(Action<Form> answer)
        {
            return new Answerer(answer);
        }

        private sealed class Answerer : IDisposable
        {
            private volatile bool m_running = true;

            public Answerer(Action<Form> answer)
            {
                Thread watcher = new Thread(delegate()
                {
                    while (m_running)
                    {
                        Thread.Sleep(100);
                        try
                        {
                            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                            {
                                if (open.IsHandleCreated && !open.IsDisposed)
                                {
                                    open.BeginInvoke(new MethodInvoker(delegate { if (m_running && !open.IsDisposed) answer(open); }));
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                });
                watcher.IsBackground = true;
                watcher.Start();
            }

            public void Dispose()
            {
                m_running = false;
            }
        }

        /// <summary>
        /// Clicks the button of form (or of a control on it) whose text, without '&amp;', is text.
        /// </summary>
        public static bool Click(Control form, string text)
        {
            foreach (Control control in form.Controls)
            {
                if ((control is Button && control.Text.Replace("&", "") == text) || Click(control, text))
                {
                    if (control is Button)
                    {
                        ((Button)control).PerformClick();
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
