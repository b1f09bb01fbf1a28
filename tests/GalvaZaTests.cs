/*
 * Exercises the update check end to end against a local UpdateServer. Machine.Prepare first writes
 * the server's list URL and an installed version into the registry and removes any earlier work
 * list or job. Then either a DownloaderForm runs under Machine.Run, whose callback answers the
 * dialogs it opens, or GalvaZa.exe runs as a separate process and its exit code is checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalvaZa;
using Xunit;

namespace Tests
{
    public class GalvaZaTests
    {
        [Fact]
        public void CheckShowsTheApplicableUpdateInTheQuestionAndNoEndsTheProgram()
        {
            using (UpdateServer server = new UpdateServer())
            {
                // With 1.0.0 installed, the 1.1.0 on the server applies.
                Machine.Prepare(server, "1.0.0");
                DownloaderForm dlg = new DownloaderForm();
                dlg.CheckAvailableUpdates = true;
                string[] row = null;
                // The callback fires every 100 ms for each open form, so it is guarded to act only
                // once the updates dialog is visible.
                Machine.Run(dlg, delegate(Form form)
                {
                    if (form is UpdatesForm && form.Visible)
                    {
                        // Single() fails the test if the list shows anything other than exactly
                        // one update.
                        ListViewItem item = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                        row = item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
                        // Setting DialogResult closes the modal dialog; No must end the program
                        // without installing.
                        form.DialogResult = DialogResult.No;
                    }
                });
                // The columns read name, installed version, then available version.
                Assert.Equal(new[] { "Demo App", "1.0.0", "1.1.0" }, row);
                Assert.Equal("1.0.0", Machine.InstalledVersion());
            }
        }

        [Fact]
        public void CheckWithNothingToUpdateSaysSo()
        {
            using (UpdateServer server = new UpdateServer())
            {
                // With 1.1.0 installed, no update applies.
                Machine.Prepare(server, "1.1.0");
                DownloaderForm dlg = new DownloaderForm();
                dlg.CheckAvailableUpdates = true;
                Form message = null;
                Machine.Run(dlg, delegate(Form form)
                {
                    // Any visible form other than the downloader itself is taken as the message,
                    // recorded and closed so Run can end.
                    if (form != dlg && form.Visible)
                    {
                        message = form;
                        form.Close();
                    }
                });
                // The message box of Mono draws its text itself: its title and kind tell it.
                Assert.Equal("Quarinix Update Manager", message.Text);
                Assert.Equal("MessageBoxForm", message.GetType().Name);
                // The processor field staying null shows no download was started.
                Assert.Null(dlg.m_processor);
            }
        }

        [Fact]
        public void CheckQuietExitsWithOneWhenUpdatesApplyAndZeroWhenNone()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                // Exit code 1 reports that an update applies, and 0 that none does, with no window
                // to answer.
                Assert.Equal(1, Machine.RunGalvaZa("/checkQuiet"));
                Machine.Prepare(server, "1.1.0");
                Assert.Equal(0, Machine.RunGalvaZa("/checkQuiet"));
            }
        }

        [Fact]
        public void TheFoldersOfTheProgramsPathAreNoOptions()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                // A folder named like the option lets the program path contain the text
                // checkQuiet.
                Directory.CreateDirectory(Path.Combine(UpdateServer.Bin, "checkQuiet"));
                // The path still resolves to GalvaZa.exe, and the exit code 1 shows the option was
                // read from the arguments, not from a folder in that path.
                Assert.Equal(1, Machine.RunGalvaZa("/checkQuiet", "checkQuiet/../GalvaZa.exe"));
            }
        }

        [Fact]
        public void YesDownloadsAndInstallsTheUpdateAndDeletesTheWorkList()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                DownloaderForm dlg = new DownloaderForm();
                Machine.Run(dlg, delegate(Form form)
                {
                    if (form is UpdatesForm && form.Visible)
                    {
                        form.DialogResult = DialogResult.Yes;
                    }
                });
                Assert.Null(dlg.m_processor.ErrorInfo);
                Assert.Equal("1.1.0", Machine.InstalledVersion());
                // After a successful install the local work list is removed and the work folder is
                // left empty.
                Assert.False(File.Exists(Machine.WorkListFile));
                Assert.Empty(Directory.GetFileSystemEntries(Machine.WorkDirectory));
                // A fresh quiet check then finds nothing to update.
                Assert.Equal(0, Machine.RunGalvaZa("/checkQuiet"));
            }
        }
    }
}
