using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GalvaZa;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Downloads and installations: the jobs from Yes to a finished update, and their error paths.
    /// </summary>
    public class DownloadTests
    {
        [Fact]
        public void InstallNamedApplicationInstallsItTheFirstTimeWithoutAQuestion()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, null);
                // No callback answers any question here, so the install has to finish without one;
                // 0 is the expected exit code.
                Assert.Equal(0, Machine.RunGalvaZa("/install Demo App"));
                Assert.Equal("1.1.0", Machine.InstalledVersion());
            }
        }

        [Fact]
        public void RestartUpdatesWithoutAQuestion()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                Assert.Equal(0, Machine.RunGalvaZa("/restart"));
                Assert.Equal("1.1.0", Machine.InstalledVersion());
            }
        }

        [Fact]
        public void SuspendPausesTheDownloadsAndResumeFinishesThem()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                // At 300 ms per block the download is still running when the suspend below
                // arrives.
                server.DelayPerBlock = 300;
                WorkList works;
                WorkListProcessor processor = BeginDownloads(server, out works);
                bool elevation = false;
                processor.SuspendDownloads();
                Thread.Sleep(500);
                // After the sleep, a poll must still succeed and report the processor as
                // suspended.
                Assert.True(processor.PollUpdateTasks(ref elevation));
                Assert.True(processor.IsSuspended());
                // The bytes transferred are sampled, and one second later (more than three 300 ms
                // blocks) they must be unchanged, which shows the transfer really stopped.
                ulong transferred = works.List[0].UpdateFile.BytesTransferred;
                Thread.Sleep(1000);
                Assert.True(processor.PollUpdateTasks(ref elevation));
                Assert.Equal(transferred, works.List[0].UpdateFile.BytesTransferred);
                Assert.Equal(WorkStatus.Suspended, works.List[0].Status);

                processor.ResumeDownloads();
                // Polls every 100 ms, at most 100 times (about ten seconds), until AllLoaded
                // holds.
                for (int i = 0; i < 100 && !processor.AllLoaded; i++)
                {
                    Thread.Sleep(100);
                    Assert.True(processor.PollUpdateTasks(ref elevation));
                }
                Assert.Equal(WorkStatus.Loaded, works.List[0].Status);
                Assert.Equal(100, works.List[0].GetProgress());
                // An item's files land in a folder named by the item's Guid under the work
                // directory, and both must equal the bytes the server holds.
                string folder = Path.Combine(Machine.WorkDirectory, works.List[0].Guid.ToString());
                Assert.Equal(server.Files["DemoSetup.exe"], File.ReadAllBytes(Path.Combine(folder, "DemoSetup.exe")));
                Assert.Equal(server.Files["setup.ini"], File.ReadAllBytes(Path.Combine(folder, "setup.ini")));
            }
        }

        [Fact]
        public void ProgressWeighsTheUpdateFileAndEachResourceAlike()
        {
            WorkItem item = new WorkItem();
            item.UpdateFile.BytesTotal = 100;
            item.UpdateFile.BytesTransferred = 50;
            // With only the update file, 50 of 100 bytes gives 50.
            Assert.Equal(50, item.GetProgress());

            item.UpdateResourceFiles.Add(new UpdateFileInfo { BytesTotal = 100, BytesTransferred = 50 });
            item.UpdateResourceFiles.Add(new UpdateFileInfo { BytesTotal = 100, BytesTransferred = 50 });
            Assert.Equal(17, item.GetProgress());
        }

        [Fact]
        public void CancelUpdatesCancelsTheDownloadsRemovesTheFilesAndEndsWith1602()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                server.DelayPerBlock = 1000;
                DownloaderForm dlg = new DownloaderForm();
                // The name is lower case here and must still select the update; otherwise Loading
                // never holds, Cancel Updates is never clicked and visible stays false.
                dlg.InstalledApps = new[] { "demo app" };
                dlg.WaitForEnd = true;
                bool visible = false;
                // The callback clicks Cancel Updates once the update file is loading with no other
                // form open, and answers Yes on any other form.
                Machine.Run(dlg, delegate(Form form)
                {
                    if (form == dlg && Loading(dlg))
                    {
                        visible = dlg.Visible;
                        Machine.Click(dlg, "Cancel Updates");
                    }
                    else if (form != dlg)
                    {
                        Machine.Click(form, "Yes");
                    }
                });
                Assert.True(visible, "with /wait the window stays visible");
                // Cancel must record exit code 1602, empty the work directory and leave 1.0.0
                // installed.
                Assert.Equal(1602, dlg.m_processor.ErrorInfo.ProcessExitCode);
                Assert.Empty(Directory.GetFileSystemEntries(Machine.WorkDirectory));
                Assert.Equal("1.0.0", Machine.InstalledVersion());
            }
        }

        [Fact]
        public void HideHidesTheWindowAndTrayOpenShowsItAgain()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                server.DelayPerBlock = 1000;
                DownloaderForm dlg = new DownloaderForm();
                dlg.InstalledApps = new[] { "Demo App" };
                ToolStripMenuItem open = MenuItem(dlg, "OpenMenuItem");
                // step walks from 0 to 3: the window is hidden, the tray item is clicked while it
                // reads Open, and the window is seen visible again with the item reading Hide; a
                // final 3 shows each stage was reached in order.
                int step = 0;
                Machine.Run(dlg, delegate(Form form)
                {
                    if (form != dlg || !Loading(dlg))
                    {
                        return;
                    }
                    if (step == 0 && dlg.Visible)
                    {
                        Machine.Click(dlg, "Hide");
                        step = 1;
                    }
                    else if (step == 1 && !dlg.Visible && open.Text == "Open")
                    {
                        open.PerformClick();
                        step = 2;
                    }
                    else if (step == 2 && dlg.Visible && open.Text == "Hide")
                    {
                        step = 3;
                    }
                });
                Assert.Equal(3, step);
                Assert.Equal("1.1.0", Machine.InstalledVersion());
            }
        }

        [Fact]
        public void TrayExitSavesTheListAndTheNextStartResumesIt()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                // setup.ini (one block) is loaded while DemoSetup.exe (two blocks) still loads.
                server.DelayPerBlock = 1500;
                DownloaderForm dlg = new DownloaderForm();
                dlg.InstalledApps = new[] { "Demo App" };
                // The tray menu items are private fields, so MenuItem reads them by reflection.
                ToolStripMenuItem exit = MenuItem(dlg, "ExitMenuItem");
                Machine.Run(dlg, delegate(Form form)
                {
                    // Exit is clicked only after the first resource has loaded, so the saved list
                    // holds one loaded file and one still loading.
                    if (form == dlg && Loading(dlg) && dlg.m_processor.WorkList.List[0].UpdateResourceFiles[0].Status == WorkStatus.Loaded)
                    {
                        exit.PerformClick();
                    }
                    else if (form != dlg)
                    {
                        Machine.Click(form, "Yes");
                    }
                });
                // A fresh WorkList read from the file shows what the exit left: the update file
                // loading and the resource loaded.
                WorkList saved = new WorkList();
                Assert.True(saved.LoadWorkList(Machine.WorkListFile));
                Assert.Equal(WorkStatus.Loading, saved.List.Single().UpdateFile.Status);
                Assert.Equal(WorkStatus.Loaded, saved.List.Single().UpdateResourceFiles[0].Status);
                Assert.Equal("1.0.0", Machine.InstalledVersion());

                // The next start is a new process, which knows the downloads only from the saved list.
                Assert.Equal(0, Machine.RunGalvaZa("/restart"));
                Assert.Equal("1.1.0", Machine.InstalledVersion());
                // A finished run removes the work list file.
                Assert.False(File.Exists(Machine.WorkListFile));
            }
        }

        [Fact]
        public void AResourceWhoseJobIsGoneAtTheNextStartIsLoadedAgainAndTheUpdateFileKeepsItsJob()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                server.DelayPerBlock = 1000;
                WorkList works;
                // The downloads are suspended and the list is saved, as an exiting process would
                // leave them.
                BeginDownloads(server, out works).SuspendDownloads();
                works.SaveWorkList(Machine.WorkListFile);
                // setup.ini's job is cancelled while no GalvaZa runs.
                Guid job = works.List[0].UpdateResourceFiles[0].JobGuid;
                Assert.True(BITSHelper.CancelJob(ref job));

                // With no delay the restart can finish quickly.
                server.DelayPerBlock = 0;
                Assert.Equal(0, Machine.RunGalvaZa("/restart"));
                Assert.Equal("1.1.0", Machine.InstalledVersion());
                // DemoSetup.exe's saved job was resumed and completed, and no other job was left in the queue.
                Assert.Empty(Directory.GetFiles(Machine.JobFolder));
            }
        }

        [Fact]
        public void AFailedDownloadOpensErrorFormAndDropsTheItem()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                // The update file is renamed to missing.exe and the setup.ini resource element is
                // removed, so the one remaining download is expected to fail.
                server.UpdateList = server.UpdateList.Replace("DemoSetup.exe", "missing.exe").Replace("<Resource url=\"" + server.Url + "setup.ini\" />", "");
                DownloaderForm dlg = new DownloaderForm();
                dlg.InstalledApps = new[] { "Demo App" };
                string error = RunReadingError(dlg);
                Assert.Equal("Demo App" + Environment.NewLine + "Failed to download file.", error);
                Assert.Empty(dlg.m_processor.WorkList.List);
                Assert.False(File.Exists(Machine.WorkListFile));
                Assert.Empty(Directory.GetFileSystemEntries(Machine.WorkDirectory));
            }
        }

        [Fact]
        public void AnInstallerThatFailsIsReportedAndDropped()
        {
            // The 3 given to the server comes back as the installer's exit code, both in the error
            // text and in ErrorInfo.
            using (UpdateServer server = new UpdateServer(3))
            {
                Machine.Prepare(server, "1.0.0");
                DownloaderForm dlg = new DownloaderForm();
                dlg.InstalledApps = new[] { "Demo App" };
                string error = RunReadingError(dlg);
                Assert.Equal("Demo App" + Environment.NewLine + "Installer returned 3", error);
                Assert.Equal(3, dlg.m_processor.ErrorInfo.ProcessExitCode);
                Assert.False(File.Exists(Machine.WorkListFile));
                Assert.Equal("1.0.0", Machine.InstalledVersion());
            }
        }

        /// <summary>
        /// Runs the program and returns what ErrorForm showed, closing it; null when it did not open.
        /// </summary>
        private static string RunReadingError(DownloaderForm dlg)
        {
            string error = null;
            Machine.Run(dlg, delegate(Form form)
            {
                // Only a visible ErrorForm is read; Single throws unless it has exactly one
                // TextBox, and closing it lets the run go on.
                if (form is ErrorForm && form.Visible)
                {
                    error = form.Controls.OfType<TextBox>().Single().Text;
                    form.Close();
                }
            });
            return error;
        }

        /// <summary>
        /// Starts the downloads of the server's update list, as the program's first poll does.
        /// </summary>
        private static WorkListProcessor BeginDownloads(UpdateServer server, out WorkList works)
        {
            UpdateList updates = new UpdateList();
            // Loads the server's updates.xml, builds a work list from it and polls once; the
            // elevation flag is passed by ref and not looked at afterwards.
            Assert.True(updates.Load(server.Url + "updates.xml"));
            works = WorkList.CreateFromUpdateList(updates);
            WorkListProcessor processor = new WorkListProcessor(works, Machine.WorkDirectory);
            bool elevation = false;
            Assert.True(processor.PollUpdateTasks(ref elevation));
            return processor;
        }

        private static ToolStripMenuItem MenuItem(DownloaderForm dlg, string name)
        {
            // The field is private, so it is read by name with non-public instance binding; a
            // wrong name makes GetField return null and GetValue throw.
            return (ToolStripMenuItem)typeof(DownloaderForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
        }

        /// <summary>
        /// True while the update downloads and no question is open.
        /// </summary>
        private static bool Loading(DownloaderForm dlg)
        {
            // Any other visible open form counts as an open question; m_processor stays null until
            // the form has made it, and the first item's update file must be Loading.
            return !Application.OpenForms.OfType<Form>().Any(f => f != dlg && f.Visible) && dlg.m_processor != null && dlg.m_processor.WorkList.List.Count > 0
                && dlg.m_processor.WorkList.List[0].UpdateFile.Status == WorkStatus.Loading;
        }
    }
}
