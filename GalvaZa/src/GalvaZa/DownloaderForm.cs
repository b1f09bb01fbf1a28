/*
 * Runs the update downloader window, which spends most of its time hidden in the system tray. On
 * load it fetches the server update list and keeps only entries for products on this machine. It
 * merges in the download state saved locally by an earlier run, saves the merged list and hands it
 * to a WorkListProcessor. Once downloads are allowed to go ahead, a one-second timer polls the
 * processor, refreshes the list view and saves progress. The form closes when all work is
 * finished, when an error has been handled, or when the user cancels or exits. Public flags read
 * in Load choose between a quiet availability check, a visible check and a normal run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;


namespace GalvaZa
{
    public class DownloaderForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private NotifyIcon SystemTrayIcon;
        private Button btnCancel;
        private ListView UpdatesListView;
        private Label lblTitle;
        private Button btnHide;
        private Button btnSuspendResume;
        private ContextMenuStrip SystemTrayMenu;
        private ToolStripMenuItem OpenMenuItem;
        private ToolStripMenuItem ExitMenuItem;
        /// <summary>
        /// Product list passed to the server update list for filtering; when it is not null,
        /// AskUserToProceed skips the confirmation dialog and proceeds.
        /// </summary>
        internal string[] InstalledApps;

        /// <summary>
        /// Created in DownloaderForm_Load only when the merged work list is not empty; stays null
        /// otherwise, which is why handlers test it before use.
        /// </summary>
        internal WorkListProcessor m_processor;
        private string m_updateListUrl = string.Empty;
        private string m_localUpdateWorkingDirectory = string.Empty;
        /// <summary>
        /// Full path of the locally saved work list, built from the working directory and the list
        /// name in the settings.
        /// </summary>
        private string m_localUpdateListFullName = string.Empty;

        /// <summary>
        /// Ticks once per second after downloads start; each tick polls the processor in
        /// m_timer_Tick.
        /// </summary>
        private System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// When true, HideWindow neither minimizes nor hides the form, so the window stays
        /// available while the updater waits for the work to end.
        /// </summary>
        public bool WaitForEnd;
        
        /// <summary>
        /// True while the window is hidden, so the tray Open item shows it on the next click; false
        /// while it is shown, so the same item hides it.
        /// </summary>
        private bool m_OpenHide = true;
        /// <summary>
        /// Set on the first Load so that a repeated Load event does not run the update sequence a
        /// second time.
        /// </summary>
        private bool m_loaded;
        /// <summary>
        /// When true, AskUserToProceed returns true at once, so downloads go ahead without any
        /// prompt.
        /// </summary>
        public bool m_bRestarted;

        /// <summary>
        /// Shows the window during loading and reports by message box when no updates exist.
        /// </summary>
        public bool CheckAvailableUpdates;
        /// <summary>
        /// Quiet mode: Load only sets IsAvailableUpdates and closes, without prompting or
        /// downloading.
        /// </summary>
        public bool CheckAvailableUpdatesQuiet;
        /// <summary>
        /// Result of a quiet check, read after the form closes: true when the merged work list had
        /// at least one item.
        /// </summary>
        public bool IsAvailableUpdates;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only managed components such as the tray icon and its menu are owned by the
            // container and disposed here.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloaderForm));
            this.SystemTrayIcon = new NotifyIcon(this.components);
            this.SystemTrayMenu = new ContextMenuStrip(this.components);
            this.OpenMenuItem = new ToolStripMenuItem();
            this.ExitMenuItem = new ToolStripMenuItem();
            this.btnCancel = new Button();
            this.lblTitle = new Label();
            this.btnHide = new Button();
            this.btnSuspendResume = new Button();
            this.UpdatesListView = new ListView();
            this.SystemTrayMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // SystemTrayIcon
            // 
            this.SystemTrayIcon.ContextMenuStrip = this.SystemTrayMenu;
            this.SystemTrayIcon.Icon = ((Icon)(resources.GetObject("SystemTrayIcon.Icon")));
            this.SystemTrayIcon.Text = "GXAutoUpdate";
            this.SystemTrayIcon.Visible = true;
            this.SystemTrayIcon.DoubleClick += new EventHandler(this.SystemTrayIcon_DoubleClick);
            // 
            // SystemTrayMenu
            // 
            this.SystemTrayMenu.Items.AddRange(new ToolStripItem[] {
                this.OpenMenuItem,
                this.ExitMenuItem});
            this.SystemTrayMenu.Name = "SystemTrayMenu";
            this.SystemTrayMenu.Size = new Size(104, 48);
            // 
            // OpenMenuItem
            // 
            this.OpenMenuItem.Name = "OpenMenuItem";
            this.OpenMenuItem.Size = new Size(103, 22);
            this.OpenMenuItem.Text = "Open";
            this.OpenMenuItem.Click += new EventHandler(this.OpenMenuItem_Click);
            // 
            // ExitMenuItem
            // 
            this.ExitMenuItem.Name = "ExitMenuItem";
            this.ExitMenuItem.Size = new Size(103, 22);
            this.ExitMenuItem.Text = "Exit";
            this.ExitMenuItem.Click += new EventHandler(this.ExitMenuItem_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new Point(151, 226);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(130, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel Updates";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new Point(12, 9);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(509, 23);
            this.lblTitle.TabIndex = 9;
            this.lblTitle.Text = "title";
            // 
            // btnHide
            // 
            this.btnHide.Location = new Point(446, 226);
            this.btnHide.Name = "btnHide";
            this.btnHide.Size = new Size(75, 23);
            this.btnHide.TabIndex = 10;
            this.btnHide.Text = "Hide";
            this.btnHide.UseVisualStyleBackColor = true;
            this.btnHide.Click += new EventHandler(this.btnHide_Click);
            // 
            // btnSuspendResume
            // 
            this.btnSuspendResume.Location = new Point(15, 226);
            this.btnSuspendResume.Name = "btnSuspendResume";
            this.btnSuspendResume.Size = new Size(130, 23);
            this.btnSuspendResume.TabIndex = 11;
            this.btnSuspendResume.Text = "Suspend/Resume";
            this.btnSuspendResume.UseVisualStyleBackColor = true;
            this.btnSuspendResume.Click += new EventHandler(this.btnSuspendResume_Click);
            // 
            // UpdatesListView
            // 
            this.UpdatesListView.FullRowSelect = true;
            this.UpdatesListView.Location = new Point(15, 35);
            this.UpdatesListView.Name = "UpdatesListView";
            this.UpdatesListView.OwnerDraw = true;
            this.UpdatesListView.Size = new Size(506, 185);
            this.UpdatesListView.TabIndex = 8;
            this.UpdatesListView.UseCompatibleStateImageBehavior = false;
            this.UpdatesListView.View = View.Details;
            this.UpdatesListView.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(this.UpdatesListView_DrawColumnHeader);
            this.UpdatesListView.DrawSubItem += new DrawListViewSubItemEventHandler(this.UpdatesListView_DrawSubItem);
            // 
            // DownloaderForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(530, 256);
            this.ControlBox = false;
            this.Controls.Add(this.btnSuspendResume);
            this.Controls.Add(this.btnHide);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.UpdatesListView);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "DownloaderForm";
            this.Text = "Quarinix Update Manager";
            this.Load += new EventHandler(this.DownloaderForm_Load);
            this.Resize += new EventHandler(this.DownloaderForm_Resize);
            this.SystemTrayMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public DownloaderForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Texts set in the designer are replaced by resource strings right after the controls
            // exist.
            ExitMenuItem.Text = GalvaZa.Properties.Resources.ExitSysTrayMenuItemTxt;
            // At this point m_processor is still null, so the suspend/resume button comes up
            // disabled until Load creates the processor.
            UpdateUITexts();
            CreateListViewColumns();
            // The form starts hidden in the tray. WaitForEnd is still false at construction, so
            // the window is minimized unless a debugger is attached.
            HideWindow();
            m_timer.Tick += new EventHandler(m_timer_Tick);
            m_timer.Interval = 1000; // 1 second
            // Settings are loaded last; they fix the server URL and the local paths that Load
            // uses.
            LoadSettings();
        }

        /// <summary>
        /// Get the application's data path (where to save the update list and temp files).
        /// </summary>
        public string ApplicationDataPath 
        {
            get
            {
                string path = string.Empty;

                // Major version 6 or later stores data under the common application data folder;
                // earlier versions use the common program files folder.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                }
                else
                {
                    path = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                }
                return path;
            }
        }

        
        private bool LoadSettings()
        {
            // The update URL and the local list file name both come from the settings returned by
            // RegistryHelper.
            GXAutoUpdateSettings settings = RegistryHelper.GetSettings();

            m_updateListUrl = settings.UpdateUrl;
            m_localUpdateWorkingDirectory = Path.Combine(ApplicationDataPath, @"Quarinix\GXAutoUpdate");

            // Local update list directory
            if (!Directory.Exists(m_localUpdateWorkingDirectory))
            {
                // The working directory must exist before the work list is saved into it or files
                // are downloaded there.
                Directory.CreateDirectory(m_localUpdateWorkingDirectory);
            }

            m_localUpdateListFullName = Path.Combine(m_localUpdateWorkingDirectory, settings.UpdateListName);

            return true;
        }

        /// <summary>
        /// Empties root depth-first without deleting root itself. Each subdirectory is emptied by
        /// recursion before the non-recursive Directory.Delete, which only removes empty
        /// directories.
        /// </summary>
        private void CleanUpWorkingDirectory(string root)
        {
            string[] filesList = Directory.GetFiles(root);
            string[] dirList = Directory.GetDirectories(root);

            // Clean up the directories.
            if (dirList != null)
            {
                foreach (string dir in dirList)
                {
                    CleanUpWorkingDirectory(dir);

                    // Failures on a single directory or file are swallowed, so one locked entry
                    // does not stop the rest from being cleaned.
                    try
                    {
                        Directory.Delete(dir);
                    }
                    catch { }
                }
            }

            // Clean up files
            if (filesList != null)
            {
                foreach (string file in filesList)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch { }
                }
            }
        }


        private void DownloaderForm_Load(object sender, EventArgs e)
        {
            // Mono recreates the window when ShowInTaskbar changes and raises Load again for it.
            if (m_loaded)
            {
                return;
            }
            m_loaded = true;

            // For a visible check the window is shown before the possibly slow server download, so
            // the user sees that something is happening.
            if (CheckAvailableUpdates)
            {
                ShowWindow();
            }

            // Both lists start empty, so if the server list fails to load the code below treats
            // the case as having no updates.
            WorkList downloadworks = new WorkList();
            WorkList loadedworks = new WorkList();
            List<WorkItem> worksToRemove = new List<WorkItem>();

            // Update list from the server
            UpdateList serverupdates = new UpdateList();
            serverupdates.InstalledApps = InstalledApps;
            // When Load fails, the local list is not read at all and worksToRemove stays empty.
            if (serverupdates.Load(m_updateListUrl))
            {
                // Filter the update list based on products installed on the end-user machine.
                serverupdates.FilterByAppGuidAndVersion();
                // Create a node list from the filtered update list.
                downloadworks = WorkList.CreateFromUpdateList(serverupdates);

                // Load existing node list from the end-user local machine.
                loadedworks.LoadWorkList(m_localUpdateListFullName);

                // Find out what node list (updates) were removed from the server. Remove them from the client if downloaded.
                // We do this by going through each node in the existing node list and searching each node in the loaded node list.
                foreach (WorkItem loadedWork in loadedworks.List)
                {
                    bool found = false;
                    foreach (WorkItem downloadWork in downloadworks.List)
                    {
                        if (loadedWork.Guid.CompareTo(downloadWork.Guid) == 0)
                        {
                            downloadWork.Status = loadedWork.Status;
                            
                            downloadWork.UpdateFile.JobGuid = loadedWork.UpdateFile.JobGuid;
                            downloadWork.UpdateFile.Status = loadedWork.UpdateFile.Status;

                            // Resource files are paired by index up to the shorter list. For
                            // example, 3 server files and 2 saved files give count 2, so the third
                            // server file keeps its fresh state.
                            int count = 
                                downloadWork.UpdateResourceFiles.Count
                                < loadedWork.UpdateResourceFiles.Count
                                ? downloadWork.UpdateResourceFiles.Count
                                : loadedWork.UpdateResourceFiles.Count;

                            for (int i = 0; i < count; ++i)
                            {
                                downloadWork.UpdateResourceFiles[i].JobGuid = loadedWork.UpdateResourceFiles[i].JobGuid;
                                downloadWork.UpdateResourceFiles[i].Status = loadedWork.UpdateResourceFiles[i].Status;
                            }

                            found = true;
                            break;
                        }
                    }

                    // If something was loaded, but there's no need to update it anymore, mark it
                    // to be removed later.
                    if (!found)
                    {
                        // A saved item with no server counterpart is queued so that DeleteWorkItem
                        // can remove its local files once the processor exists.
                        worksToRemove.Add(loadedWork);
                    }
                }
            }


            if (downloadworks.List.Count > 0)
            {
                // Filtering happens before the save, so the saved list holds the same items the
                // processor will work on.
                downloadworks.FilterObsoleVersions();

                // Update local list
                if (string.IsNullOrEmpty(downloadworks.Path))
                {
                    downloadworks.SaveWorkList(m_localUpdateListFullName);
                }
                else
                {
                    downloadworks.SaveWorkList(downloadworks.Path);
                }

                // Create processor
                m_processor = new WorkListProcessor(downloadworks, m_localUpdateWorkingDirectory);

                // Before initializing tasks, remove stale potential previously installed files.
                if (worksToRemove.Count > 0)
                {
                    // Removal needs m_processor, so it can only run after the processor is built;
                    // it happens before InitializeTasks sets up the new work.
                    foreach (WorkItem work in worksToRemove)
                    {
                        m_processor.DeleteWorkItem(work);
                    }
                }

                // Check if updates are available for the end user.
                if (CheckAvailableUpdatesQuiet)
                {
                    // In quiet mode the processor has been created, but no tasks are started.
                    IsAvailableUpdates = true;
                    // Close is queued with BeginInvoke, so it runs from the message loop after
                    // this Load handler has returned.
                    BeginInvoke(new MethodInvoker(Close));
                    return;
                }

                // Answering no closes the form and leaves the saved work list in place; only the
                // Yes path starts any downloads.
                if(AskUserToProceed(downloadworks))
                {
                    // Create works
                    if (m_processor.InitializeTasks())
                    {
                        // Update UI
                        UpdateUITexts();
                        // The list view is filled only after the tasks are initialized, because
                        // each row reads its WorkItem status and progress.
                        InitUpdatesList();

                        // Start the download
                        m_processor.ResumeDownloads();

                        // start update checking
                        m_timer.Start();
                    }
                }
                else
                {
                    // Declining closes the form; the merged work list has already been saved
                    // above.
                    BeginInvoke(new MethodInvoker(Close));
                }
            }
            else
            {
                // Inform the user if no updates are avaialbe.
                if (CheckAvailableUpdatesQuiet)
                {
                    // No updates: the quiet check reports false, a visible check shows a message,
                    // and every branch ends by closing the form.
                    IsAvailableUpdates = false;
                }
                else if (CheckAvailableUpdates)
                {
                    MessageBox.Show(this, GalvaZa.Properties.Resources.NoUpdatesAvailable,
                            GalvaZa.Properties.Resources.ApplicationTitleTxt, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                BeginInvoke(new MethodInvoker(Close));
            }
        }

        private void HideWindow()
        {
            // Minimizing and hiding are skipped while a debugger is attached or when waiting for
            // the end. The taskbar entry and the menu text are still switched.
            if (!WaitForEnd && !Debugger.IsAttached)
            {
                WindowState = FormWindowState.Minimized;
            }
            ShowInTaskbar = false;
            m_OpenHide = true;
            OpenMenuItem.Text = GalvaZa.Properties.Resources.OpenSysTrayMenuItemTxt;
            //Hide so that the updater do not have to wait the update
            if (!WaitForEnd && !Debugger.IsAttached)
            {
                // Hide lets whatever launched the downloader go on without waiting for the window.
                Hide();
            }
        }

        private void ShowWindow()
        {
            Show();
            // Show alone does not restore a minimized window, so the state is set back to Normal
            // explicitly.
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            m_OpenHide = false;
            // The tray item now reads as a hide command, matching m_OpenHide being false.
            OpenMenuItem.Text = GalvaZa.Properties.Resources.HideSysTrayMenuItemTxt;
            this.Focus();
            this.BringToFront();
        }

        private bool AskUserToProceed(WorkList works)
        {
            // A restarted downloader has already been approved, so it neither prompts nor shows
            // the window.
            if (m_bRestarted)
            {
                return true;
            }

            bool bProceed = false;
            // The window is shown so the dialog below has a visible parent; it is hidden again
            // before returning.
            ShowWindow();

            // Both tray items are disabled while the decision is pending, so the user cannot exit
            // or toggle the window during the modal dialog.
            ExitMenuItem.Enabled = false;
            OpenMenuItem.Enabled = false;

            if (CheckAvailableUpdatesQuiet)
            {
                bProceed = false;
            }
            else if (InstalledApps != null)
            {
                // A caller-supplied product list counts as consent, and no dialog is shown.
                bProceed = true;
            }
            else
            {
                // Only this path asks the user, listing the works in UpdatesForm; any result other
                // than Yes counts as declining.
                UpdatesForm frm = new UpdatesForm();
                frm.ShowInTaskbar = false;
                frm.Works = works;
                frm.StartPosition = FormStartPosition.CenterParent;
                DialogResult result = frm.ShowDialog();
                bProceed = (result == DialogResult.Yes);
            }

            ExitMenuItem.Enabled = true;
            OpenMenuItem.Enabled = true;

            HideWindow();

            return bProceed;
        }

        private bool AskUserToConfirmCancel()
        {
            bool bProceedCancel = false;
            string title = GalvaZa.Properties.Resources.ApplicationTitleTxt;
            string msg = GalvaZa.Properties.Resources.ConfirmCancelQuestionTxt;
            // These confirmation helpers return true only for an explicit Yes; closing the box
            // counts as No.
            DialogResult result = MessageBox.Show(msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            bProceedCancel = (result == DialogResult.Yes);

            return bProceedCancel;
        }

        private bool AskUserToConfirmExit()
        {
            bool bProceedExit = false;
            string title = GalvaZa.Properties.Resources.ApplicationTitleTxt;
            string msg = GalvaZa.Properties.Resources.ConfirmExitQuestionTxt;
            DialogResult result = MessageBox.Show(msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            bProceedExit = (result == DialogResult.Yes);

            return bProceedExit;
        }

        private bool AskUserToConfirmErrorSending()
        {
            bool bConfirmErrorSend = false;
            string title = GalvaZa.Properties.Resources.ApplicationTitleTxt;
            string msg = GalvaZa.Properties.Resources.ErrorMsgSendQuestionTxt;
            DialogResult result = MessageBox.Show(msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            bConfirmErrorSend = (result == DialogResult.Yes);

            return bConfirmErrorSend;
        }


        private void UpdateUITexts()
        {
            // Recomputes every caption from resources. Called once from the constructor and again
            // after tasks start, when the suspend/resume button becomes usable.
            Text = GalvaZa.Properties.Resources.ApplicationTitleTxt;
            if (m_processor != null)
            {
                btnSuspendResume.Enabled = true;
                // The button caption names the action a click would take: Resume while suspended,
                // Suspend while running.
                bool suspended = m_processor.IsSuspended();
                if (suspended)
                {
                    btnSuspendResume.Text = GalvaZa.Properties.Resources.ResumeBtnTxt;
                }
                else
                {
                    btnSuspendResume.Text = GalvaZa.Properties.Resources.SuspendBtnTxt;
                }
            }
            else
            {
                btnSuspendResume.Enabled = false;
            }
            btnCancel.Text = GalvaZa.Properties.Resources.CancelBtnTxt;
            lblTitle.Text = GalvaZa.Properties.Resources.TitleTxt;
            // NotifyIcon texts can have max 63 chars
            SystemTrayIcon.Text = GalvaZa.Properties.Resources.SysTrayTxt;
        }

        private void CreateListViewColumns()
        {
            ColumnHeader colName = new ColumnHeader();
            colName.Text = GalvaZa.Properties.Resources.UpdateListColumnNameTxt;
            colName.Width = 200;

            ColumnHeader colStatus = new ColumnHeader();
            colStatus.Text = GalvaZa.Properties.Resources.UpdateListColumnStatusTxt;
            colStatus.Width = 100;

            ColumnHeader colProgress = new ColumnHeader();
            colProgress.Text = GalvaZa.Properties.Resources.UpdateListColumnProgressTxt;
            // The third column is owner-drawn as a progress bar by UpdatesListView_DrawSubItem.
            colProgress.Width = 200;   // big enough to draw a 30-char long string in it (in progress bar style)

            UpdatesListView.Columns.AddRange(
                new ColumnHeader[] {colName,
                                    colStatus,
                                    colProgress});
        }

        /// <summary>
        /// Rebuilds the view with one row per work item. Each row stores its WorkItem in Tag, which
        /// UpdateUpdatesList and the progress drawing both cast back.
        /// </summary>
        private void InitUpdatesList()
        {
            if (UpdatesListView.Items.Count > 0)
            {
                UpdatesListView.Items.Clear();
            }

            foreach (var item in m_processor.WorkList.List)
            {
                string mainstatus = string.Empty;
                // The two status chains test disjoint values, so at most one of them assigns
                // mainstatus. Any other status leaves the column empty.
                if (item.Status == WorkStatus.Installing)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusInstallingTxt;
                }
                else if (item.Status == WorkStatus.Installed)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusInstalledTxt;
                }
                else if (item.Status == WorkStatus.Finished)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusFinishedTxt;
                }

                string appName = string.Format(GalvaZa.Properties.Resources.UpdateTitleTxt, item.ApplicationName);
                // filesList collects the main update file and its resource files, but the row
                // below is built only from the item itself.
                List<UpdateFileInfo> filesList = new List<UpdateFileInfo>();
                filesList.Add(item.UpdateFile);
                foreach (UpdateFileInfo resFile in item.UpdateResourceFiles)
                {
                    filesList.Add(resFile);
                }

                if(item.Status == WorkStatus.NotLoaded)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusNotLoadedTxt;
                }
                else if (item.Status == WorkStatus.Loading)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusLoadingTxt;
                }
                else if (item.Status == WorkStatus.Loaded)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusLoadedTxt;
                }
                else if (item.Status == WorkStatus.Suspended)
                {
                    mainstatus = GalvaZa.Properties.Resources.StatusSuspendedTxt;
                }

                // The third column holds the percentage text, for example "40%", though the owner
                // draw paints a bar over it instead.
                string status = string.Format("{0}%", item.GetProgress());

                ListViewItem viewItem = new ListViewItem(new string[] {appName, mainstatus, status});
                viewItem.Tag = item;
                UpdatesListView.Items.Add(viewItem);
            }
        }

        /// <summary>
        /// Called every tick to refresh only the status column. Statuses are tested as flags, in
        /// priority order, so an item that is both Installing and Loaded shows Installing.
        /// </summary>
        private void UpdateUpdatesList()
        {
            foreach (ListViewItem viewItem in UpdatesListView.Items)
            {
                WorkItem workItem = (WorkItem)viewItem.Tag;
                ListViewItem.ListViewSubItem subItemMainStatus = viewItem.SubItems[1];
                subItemMainStatus.Text = string.Empty;

                WorkStatus status = workItem.Status;
                if ((status & WorkStatus.Installing) != 0)
                {
                    subItemMainStatus.Text = GalvaZa.Properties.Resources.StatusInstallingTxt;
                }
                else if ((status & WorkStatus.Installed) != 0)
                {
                    subItemMainStatus.Text = GalvaZa.Properties.Resources.StatusInstalledTxt;
                }
                else if ((status & WorkStatus.Finished) != 0)
                {
                    subItemMainStatus.Text = GalvaZa.Properties.Resources.StatusFinishedTxt;
                }
                else if ((status & WorkStatus.NotLoaded) != 0)
                {
                    subItemMainStatus.Text = GalvaZa.Properties.Resources.StatusNotLoadedTxt;
                }
                else if ((status & WorkStatus.Loading) != 0)
                {
                    // The Loading text is a format string that receives the item's current
                    // progress.
                    subItemMainStatus.Text = string.Format(GalvaZa.Properties.Resources.StatusLoadingTxt, workItem.GetProgress());
                }
                else if ((status & WorkStatus.Loaded) != 0)
                {
                    subItemMainStatus.Text = GalvaZa.Properties.Resources.StatusLoadedTxt;
                }
                else if ((status & WorkStatus.Suspended) != 0)
                {
                    subItemMainStatus.Text = GalvaZa.Properties.Resources.StatusSuspendedTxt;
                }
                else
                {
                    // A status matching no flag ends the loop, so rows after it are not refreshed
                    // on this tick.
                    break;
                }
            }
        }

        void m_timer_Tick(object sender, EventArgs e)
        {
            bool bNeedsDownloaderElevatedRestart = false;
            // PollUpdateTasks returns false on failure, which is passed to HandleError. It also
            // reports through the ref flag whether an elevated restart is needed.
            if (m_processor.PollUpdateTasks(ref bNeedsDownloaderElevatedRestart))
            {
                if (!m_processor.AllLoaded)
                {
                    // Until every item is loaded, only the tray tooltip changes and the user can
                    // still suspend, cancel or exit.
                    SystemTrayIcon.Text = GalvaZa.Properties.Resources.SysTrayLoadingTxt;
                }
                else
                {
                    btnSuspendResume.Enabled = false;
                    btnCancel.Enabled = false;
                    // Once everything is loaded and installing, suspend, cancel and exit are all
                    // disabled.
                    ExitMenuItem.Enabled = false;
                    SystemTrayIcon.Text = GalvaZa.Properties.Resources.SystreyInstallingTxt;

                    // The restart flag is acted on only once everything is loaded. Program is told
                    // to relaunch elevated, and this instance stops polling and closes.
                    if (bNeedsDownloaderElevatedRestart)
                    {
                        // Inform Program.cs that current downloader needs to be restarted
                        // as elevated since MSI install needs the elevated mode.
                        Program.SetNeedElevatedRestart();
                        m_timer.Stop();
                        Close();
                    }
                }

                // Execution continues here even after the elevated restart branch has called
                // Close.
                UpdateUpdatesList();

                // When all work is finished, the saved list is deleted; the return skips the save
                // below so the deleted list is not written back.
                if (m_processor.WorkList.IsFinished())
                {
                    m_timer.Stop();
                    m_processor.WorkList.Delete();
                    Close();
                    return;
                }
            }
            else
            {
                HandleError();
            }

            // Progress is saved every tick whenever the list has a path, so a later run can resume
            // through the merge in Load.
            if (m_processor.WorkList.Path != string.Empty)
            {
                m_processor.WorkList.SaveWorkList(m_processor.WorkList.Path);
            }
        }

        

        /// <summary>
        /// Stops polling and always closes the form afterwards. What happens to the failed item
        /// depends on the exit code stored in ErrorInfo.
        /// </summary>
        private void HandleError()
        {
            m_timer.Stop();
            if (m_processor != null)
            {
                // Exit code 1602 is the same code btnCancel_Click records for a user cancellation.
                // In that case no error dialog is shown, and the item goes back to Loaded so it
                // can be installed on a later run.
                if (m_processor.ErrorInfo.ProcessExitCode == 1602)
                {
                    //If this happens software is not saved as installed.
                    m_processor.ErrorInfo.Item.Status = WorkStatus.Loaded;
                    m_processor.WorkList.DeletePreviousWorkItems(m_processor.ErrorInfo.Item);
                    m_processor.WorkList.SaveWorkList(m_processor.WorkList.Path);
                }
                else
                {
                    ShowWindow();
                    // Any other failure is shown to the user in ErrorForm before the item is
                    // dropped.
                    ErrorForm frm = new ErrorForm();
                    frm.StartPosition = FormStartPosition.CenterParent;
                    frm.ErrorInfo = m_processor.ErrorInfo;
                    frm.ShowDialog();
                    // The item's downloaded files are deleted and then the item is removed from
                    // the list, so the next launch does not try to install it again.
                    m_processor.DeleteWorkItem(m_processor.ErrorInfo.Item);

                    // Remove the item so that it
                    // will not try to install the product if Quarinix Auto Update
                    // is launched.
                    m_processor.WorkList.List.Remove(m_processor.ErrorInfo.Item);
                    // An empty list is deleted rather than saved, so the next run starts with no
                    // saved state.
                    if (m_processor.WorkList.List.Count == 0)
                    {
                        m_processor.WorkList.Delete();
                    }
                    else
                    {
                        m_processor.WorkList.SaveWorkList(m_processor.WorkList.Path);
                    }
                    
                }
                

            }
            Close();
        }

        private void DownloaderForm_Resize(object sender, EventArgs e)
        {
            //If Quarinix Downloader UI is minimized.
            if (FormWindowState.Minimized == WindowState)
            {
                HideWindow();
            }

        }

        private void SystemTrayIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowWindow();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Before a processor exists there is nothing to cancel, so the click does nothing.
            if (m_processor != null)
            {
                // The timer stops and downloads are suspended while the confirmation box is open,
                // so no progress or error handling happens meanwhile.
                m_timer.Stop();
                m_processor.SuspendDownloads();

                if (AskUserToConfirmCancel())
                {
                    m_processor.CancelDownloads();
                    // Items that remain after CancelDownloads keep being processed, so polling
                    // resumes.
                    if (m_processor.WorkList.List.Count > 0)
                    {
                        m_timer.Start();
                    }
                    else
                    {
                        m_processor.WorkList.Delete();
                        // With nothing left, a 1602 error record is stored, the same code
                        // HandleError treats as a user cancellation, and the form closes.
                        m_processor.m_errorInfo = new ProcessorErrorInfo(null, new Exception("User cancelled installation."), ProcessorTask.CheckInstallationState, 1602);
                        Close();
                    }
                }
                else
                {
                    // Declining the cancel resumes the downloads and the polling that were paused
                    // above.
                    m_processor.ResumeDownloads();
                    m_timer.Start();
                }
            }
        }

        private void btnHide_Click(object sender, EventArgs e)
        {
            HideWindow();
        }

        private void btnSuspendResume_Click(object sender, EventArgs e)
        {
            if (m_processor != null)
            {
                // Toggles by asking the processor for its current state rather than keeping a
                // local flag, then sets the caption to the opposite action.
                bool suspended = m_processor.IsSuspended();
                if (suspended)
                {
                    m_processor.ResumeDownloads();
                    btnSuspendResume.Text = GalvaZa.Properties.Resources.SuspendBtnTxt;
                }
                else
                {
                    m_processor.SuspendDownloads();
                    btnSuspendResume.Text = GalvaZa.Properties.Resources.ResumeBtnTxt;
                }
            }
        }

        private void OpenMenuItem_Click(object sender, EventArgs e)
        {
            if (m_OpenHide)
            {
                ShowWindow();
            }
            else
            {
                HideWindow();
            }
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Polling is paused while the exit confirmation is open and restarted if the user
            // declines.
            m_timer.Stop();
            if (AskUserToConfirmExit())
            {
                if (m_processor != null)
                {
                    // Downloads are suspended and the list is saved before closing, so a later run
                    // can merge and resume them.
                    m_processor.SuspendDownloads();
                    m_processor.WorkList.SaveWorkList(m_processor.WorkList.Path);
                }
                Close();
            }
            else
            {
                m_timer.Start();
            }
        }

        private void UpdatesListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Column 2 is painted as a bar whose width is the item's percentage of the cell width.
            // For example, 40% of a 200-pixel cell gives 40 * 200 / 100 = 80 pixels.
            if (e.ColumnIndex == 2)
            {
                WorkItem item = (WorkItem)e.Item.Tag;
                e.DrawBackground();
                Rectangle rect = e.Bounds;

                double progress = item.GetProgress() * rect.Width;
                progress /= 100;
                rect.Width = Convert.ToInt32(progress);

                e.Graphics.FillRectangle(SystemBrushes.ActiveCaption, rect);
                // The 3D border uses the full cell bounds, so the frame shows the whole 100% width
                // around the partial fill.
                ControlPaint.DrawBorder3D(e.Graphics, e.Bounds);
            }
            else
            {
                // The name and status columns use the default drawing.
                e.DrawDefault = true;
            }
        }

        private void UpdatesListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // OwnerDraw also routes header painting here, so headers must ask for default drawing
            // or they are not painted.
            e.DrawDefault = true;
        }
    }
}
