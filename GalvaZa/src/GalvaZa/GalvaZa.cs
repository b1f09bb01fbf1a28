/*
 * Drives software updates for a list of work items through download, install and cleanup, with
 * each item's files fetched as Windows BITS jobs into a per-item folder under a base directory.
 * WorkListProcessor wraps each WorkItem in a WorkTask and is stepped by repeated PollUpdateTasks
 * calls. Each poll starts or checks downloads until every file is loaded, then runs the installer,
 * then deletes the downloaded files. State lives in the WorkItem and UpdateFileInfo status fields
 * and BITS job GUIDs, which InitializeTasks reconciles against BITS before polling starts.
 * BITSHelper opens a fresh BITS manager per call, finds jobs by GUID and releases the COM objects.
 */
namespace GalvaZa {
    using Bits;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    /// <summary>
    /// Holds the tasks for one WorkList and moves each item through the WorkStatus states:
    /// NotLoaded, Loading or Suspended, Loaded, Installing, Installed, then Finished. Public
    /// methods return false or leave m_errorInfo set when a step fails, and callers read ErrorInfo
    /// for details.
    /// </summary>
    internal class WorkListProcessor
    {
        /// <summary>
        /// The list passed in; CancelDownloads removes items from it as well as from m_tasks.
        /// </summary>
        private WorkList m_list;
        /// <summary>
        /// Reset to null at the start of InitializeTasks and PollUpdateTasks and set by any helper
        /// that fails; the polling loops stop at the first task that sets it.
        /// </summary>
        internal ProcessorErrorInfo m_errorInfo;
        /// <summary>
        /// One WorkTask per WorkItem, in the list's order, built once in the constructor; later
        /// items added to m_list are not picked up.
        /// </summary>
        private List<WorkTask> m_tasks = new List<WorkTask>();
        /// <summary>
        /// Root under which each item gets a subfolder named after its Guid, holding the update
        /// file and its resource files.
        /// </summary>
        private string m_baseDirectory = string.Empty;

        /// <summary>
        /// Wraps every item of the list in a WorkTask so the installer process started for an item
        /// can be kept with it.
        /// </summary>
        public WorkListProcessor(WorkList works, string baseDir)
        {
            m_list = works;
            m_baseDirectory = baseDir;
            foreach (WorkItem item in m_list.List)
            {
                m_tasks.Add(new WorkTask(item));
            }
        }

        /// <summary>
        /// Reconciles saved state with BITS before polling. Loading files whose BITS job is in
        /// error or no longer exists are reset so the next poll downloads them again. Items left in
        /// Installing are treated as done: their files are deleted and they become Finished.
        /// </summary>
        public bool InitializeTasks()
        {
            m_errorInfo = null;
            List<UpdateFileInfo> allFiles;
            Guid jobId;
            JobState state;
            bool jobFound;
            foreach (WorkTask task in m_tasks)
            {
                // Only items still downloading are checked; Loaded, Suspended and NotLoaded items
                // keep their saved state.
                if (task.Item.Status == WorkStatus.Loading)
                {
                    // The update file and all resource files are checked the same way, so they are
                    // gathered into one list first.
                    allFiles = new List<UpdateFileInfo>();
                    allFiles.Add(task.Item.UpdateFile);
                    foreach (UpdateFileInfo f in task.Item.UpdateResourceFiles)
                    {
                        allFiles.Add(f);
                    }

                    foreach (UpdateFileInfo file in allFiles)
                    {
                        if (file.Status == WorkStatus.Loading)
                        {
                            jobId = file.JobGuid;
                            // GetJobState returns false both when the job is not found and when
                            // the BITS query throws.
                            jobFound = BITSHelper.GetJobState(ref jobId, out state);
                            // An errored job is cancelled before being forgotten; a failed cancel
                            // is ignored because the file is reset either way.
                            if (jobFound && state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR)
                            {
                                try
                                {
                                    BITSHelper.CancelJob(ref jobId);
                                }
                                catch
                                {
                                }
                                // Clearing the GUID and byte counts and marking both the file and
                                // its item NotLoaded makes the next poll's BeginDownload start a
                                // new job for this file.
                                file.JobGuid = Guid.Empty;
                                file.BytesTotal = 0;
                                file.BytesTransferred = 0;
                                file.Status = WorkStatus.NotLoaded;
                                task.Item.Status = WorkStatus.NotLoaded;
                            }
                            else if (!jobFound)
                            {
                                // The job no longer exists in BITS, so the file is reset the same
                                // way without a cancel.
                                file.JobGuid = Guid.Empty;
                                file.BytesTotal = 0;
                                file.BytesTransferred = 0;
                                file.Status = WorkStatus.NotLoaded;
                                task.Item.Status = WorkStatus.NotLoaded;
                            }
                        }
                    }
                }
                else if (task.Item.Status == WorkStatus.Installing)
                {
                    // Items restored in Installing have no Process in this run, so
                    // CheckInstallationState could never finish them; they are finalized here
                    // instead.
                    DeleteInstallationFiles(task.Item);
                    task.Item.Status = WorkStatus.Finished;
                    // Discards any error from deleting the files, so a failed cleanup does not
                    // make initialization fail; with this, the method returns true in every case.
                    m_errorInfo = null;
                }
            }

            return (m_errorInfo == null);
        }

        /// <summary>
        /// Advances the work one step per call, choosing one of three phases. While any file is
        /// unloaded it starts or checks downloads. When everything is loaded and nothing is
        /// installing, it either asks for elevation or runs installers for Loaded items. While an
        /// item is installing it reads its installer's result and finalizes finished items. Returns
        /// false when a step set ErrorInfo. needElevation is only ever set to true, never cleared.
        /// </summary>
        public bool PollUpdateTasks(ref bool needElevation)
        {
            m_errorInfo = null;
            if (!AllLoaded)
            {
                foreach (WorkTask task in m_tasks)
                {
                    if (task.Item.Status == WorkStatus.NotLoaded)
                    {
                        // Starts a BITS job for every NotLoaded file of the item, then recomputes
                        // the item status from its files.
                        BeginDownload(task);
                        UpdateWorkItemDownloadStatus(task.Item);
                        if (m_errorInfo == null)
                        {
                            continue;
                        }
                        // Stops at the first item whose download failed to start so ErrorInfo
                        // describes that item.
                        break;
                    }
                    // Not an else: an item just started above could match here only through a
                    // status set by UpdateWorkItemDownloadStatus, and the continue skips this
                    // check for items that started cleanly.
                    if (task.Item.Status == WorkStatus.Loading ||
                        task.Item.Status == WorkStatus.Suspended)
                    {
                        CheckBITSJobState(task);
                        UpdateWorkItemDownloadStatus(task.Item);
                        if (m_errorInfo != null)
                        {
                            break;
                        }
                    }
                }
            }
            else if (!Installing)
            {
                // Installers are only run from an elevated process; the caller is told to restart
                // and no item status changes.
                if (NeedElevation())
                {
                    Trace.WriteLine("Elevation needed, restarting");
                    needElevation = true;
                    return true;
                }
                else
                {
                    Trace.WriteLine("Elevation NOT needed, continuing");
                    foreach (WorkTask task in m_tasks)
                    {
                        if (task.Item.Status == WorkStatus.Loaded)
                        {
                            // Status is set before the call so a thrown exception still leaves the
                            // item Installing. WorkTask.BeginInstallation waits for the installer
                            // to exit, so every Loaded item is installed in turn during this one
                            // call unless one fails.
                            task.Item.Status = WorkStatus.Installing;
                            BeginInstallation(task);
                            if (m_errorInfo != null)
                            {
                                break;
                            }
                        }
                        // After BeginInstallation the item is still Installing, so this only
                        // catches items already marked Installed; the break finalizes at most one
                        // such item per poll.
                        if (task.Item.Status == WorkStatus.Installed)
                        {
                            DeleteInstallationFiles(task.Item);
                            task.Item.Status = WorkStatus.Finished;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Some item is Installing: its exited process is read and, once Installed, its
                // files are removed and it becomes Finished.
                foreach (WorkTask task in m_tasks)
                {
                    if (task.Item.Status == WorkStatus.Installing)
                    {
                        CheckInstallationState(task);
                        if (m_errorInfo != null)
                        {
                            break;
                        }
                    }
                    // Only one Installed item is finalized per poll; later ones wait for the next
                    // call.
                    if (task.Item.Status == WorkStatus.Installed)
                    {
                        DeleteInstallationFiles(task.Item);
                        task.Item.Status = WorkStatus.Finished;
                        break;
                    }
                }
            }
            // True means the step succeeded, including the case where elevation was requested.
            return (m_errorInfo == null);
        }

        /// <summary>
        /// Reports whether the current process token lacks elevation, checked only on OS major
        /// version 6 or later; earlier versions return false.
        /// </summary>
        private bool NeedElevation()
        {
            bool needElevation = false;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                int dwReturnLength = 0;
                IntPtr tokenHandle = IntPtr.Zero;
                Quarinix.Win32.TOKEN_ELEVATION elevation = new Quarinix.Win32.TOKEN_ELEVATION();
                // The access mask and information class are passed as literal values; the result
                // is read from the TOKEN_ELEVATION structure.
                Quarinix.Win32.Advapi32.OpenProcessToken(Quarinix.Win32.Kernel32.GetCurrentProcess(), 8, ref tokenHandle);
                Quarinix.Win32.Advapi32.GetTokenInformation(tokenHandle, 20, ref elevation, Marshal.SizeOf(elevation), ref dwReturnLength);
                // A zero TokenIsElevated means the process runs without elevation, so a restart is
                // requested.
                needElevation = elevation.TokenIsElevated == 0;
                Quarinix.Win32.Kernel32.CloseHandle(tokenHandle);
            }
            return needElevation;
        }

        /// <summary>
        /// True when no file of any item is NotLoaded, Loading or Suspended; an empty task list
        /// also counts as all loaded.
        /// </summary>
        public bool AllLoaded
        {
            get
            {
                foreach (WorkTask task in m_tasks)
                {
                    if ((task.Item.UpdateFile.Status == WorkStatus.NotLoaded) ||
                        (task.Item.UpdateFile.Status == WorkStatus.Loading) ||
                        (task.Item.UpdateFile.Status == WorkStatus.Suspended))
                    {
                        return false;
                    }
                    foreach (UpdateFileInfo f in task.Item.UpdateResourceFiles)
                    {
                        if ((f.Status == WorkStatus.NotLoaded) ||
                            (f.Status == WorkStatus.Loading) ||
                            (f.Status == WorkStatus.Suspended))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// True when at least one item is in Installing; PollUpdateTasks uses it to choose between
        /// starting installs and checking them.
        /// </summary>
        private bool Installing
        {
            get
            {
                foreach (WorkTask task in m_tasks)
                {
                    if (task.Item.Status == WorkStatus.Installing)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Asks BITS to suspend every Loading file that has a job. The file's status is not changed
        /// here when suspension works; the next CheckBITSJobState reads the BITS state and marks it
        /// Suspended.
        /// </summary>
        public void SuspendDownloads()
        {
            JobState state;
            Guid jobId;
            foreach (WorkTask task in m_tasks)
            {
                if ((task.Item.UpdateFile.JobGuid.CompareTo(Guid.Empty) != 0)
                    && (task.Item.UpdateFile.Status == WorkStatus.Loading))
                {
                    jobId = task.Item.UpdateFile.JobGuid;
                    // SuspendJob returns false when the job is not in a suspendable state, is
                    // missing or throws; the state is then read to catch jobs that already ended.
                    if (!BITSHelper.SuspendJob(ref jobId) &&
                        BITSHelper.GetJobState(ref jobId, out state))
                    {
                        // A cancelled job can never finish, so the file is reset to be downloaded
                        // again.
                        if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                        {
                            task.Item.UpdateFile.JobGuid = Guid.Empty;
                            task.Item.UpdateFile.Status = WorkStatus.NotLoaded;
                        }
                        else if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                        {
                            // An acknowledged job has already been completed, so the file is
                            // treated as downloaded.
                            task.Item.UpdateFile.Status = WorkStatus.Loaded;
                        }
                    }
                }
                // Resource files get the same treatment as the update file.
                foreach (UpdateFileInfo info in
                    task.Item.UpdateResourceFiles)
                {
                    if ((info.JobGuid.CompareTo(Guid.Empty) != 0)
                        && (info.Status == WorkStatus.Loading))
                    {
                        jobId = info.JobGuid;
                        if (!BITSHelper.SuspendJob(ref jobId) &&
                            BITSHelper.GetJobState(ref jobId, out state))
                        {
                            if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                            {
                                info.JobGuid = Guid.Empty;
                                info.Status = WorkStatus.NotLoaded;
                            }
                            else if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                            {
                                info.Status = WorkStatus.Loaded;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of SuspendDownloads for Loading or Suspended files with a job. ResumeJob only
        /// acts on jobs BITS reports as suspended; when it returns false the job's state is checked
        /// for cancelled or acknowledged jobs, as in suspend.
        /// </summary>
        public void ResumeDownloads()
        {
            JobState state;
            Guid jobId;
            foreach (WorkTask task in m_tasks)
            {
                if (task.Item.UpdateFile.JobGuid.CompareTo(Guid.Empty) != 0)
                {
                    if ((task.Item.UpdateFile.Status == WorkStatus.Loading) ||
                        (task.Item.UpdateFile.Status == WorkStatus.Suspended))
                    {
                        jobId = task.Item.UpdateFile.JobGuid;
                        if (!BITSHelper.ResumeJob(ref jobId) &&
                            BITSHelper.GetJobState(ref jobId, out state))
                        {
                            if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                            {
                                task.Item.UpdateFile.JobGuid = Guid.Empty;
                                task.Item.UpdateFile.Status = WorkStatus.NotLoaded;
                            }
                            else if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                            {
                                task.Item.UpdateFile.Status = WorkStatus.Loaded;
                            }
                        }
                    }
                }
                foreach (UpdateFileInfo info in
                    task.Item.UpdateResourceFiles)
                {
                    if (info.JobGuid.CompareTo(Guid.Empty) != 0)
                    {
                        if ((info.Status == WorkStatus.Loading) ||
                            (info.Status == WorkStatus.Suspended))
                        {
                            jobId = info.JobGuid;
                            if (!BITSHelper.ResumeJob(ref jobId) &&
                                BITSHelper.GetJobState(ref jobId, out state))
                            {
                                if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                                {
                                    info.JobGuid = Guid.Empty;
                                    info.Status = WorkStatus.NotLoaded;
                                }
                                else if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                                {
                                    info.Status = WorkStatus.Loaded;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True as soon as any update or resource file of any item is marked Suspended.
        /// </summary>
        public bool IsSuspended()
        {
            foreach (WorkTask task in m_tasks)
            {
                if (task.Item.UpdateFile.Status == WorkStatus.Suspended)
                {
                    return true;
                }
                foreach (UpdateFileInfo info in
                    task.Item.UpdateResourceFiles)
                {
                    if (info.Status == WorkStatus.Suspended)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cancels all running BITS jobs, then removes every item that is not installing, together
        /// with its files and folder. Items whose cleanup throws stay in both lists.
        /// </summary>
        public void CancelDownloads()
        {
            // All files of all items are collected first so one loop can cancel their jobs.
            List<UpdateFileInfo> files = new List<UpdateFileInfo>();
            foreach (WorkTask task in m_tasks)
            {
                files.Add(task.Item.UpdateFile);
                foreach (UpdateFileInfo info in
                    task.Item.UpdateResourceFiles)
                {
                    files.Add(info);
                }
            }
            Guid jobId = Guid.Empty;
            foreach (UpdateFileInfo file in files)
            {
                jobId = file.JobGuid;
                if (jobId.CompareTo(Guid.Empty) != 0)
                {
                    // Only jobs still downloading are cancelled; a failed cancel is ignored so the
                    // remaining jobs are still handled.
                    if ((file.Status == WorkStatus.Loading) ||
                        (file.Status == WorkStatus.Suspended))
                    {
                        try
                        {
                            BITSHelper.CancelJob(ref jobId);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            string path;
            string filePath;
            List<WorkTask> removed = new List<WorkTask>();
            foreach (WorkTask task in m_tasks)
            {
                // An item that is installing keeps its files because its installer may still be
                // using them.
                if (task.Item.Status != WorkStatus.Installing)
                {
                    try
                    {
                        path = System.IO.Path.Combine(m_baseDirectory, task.Item.Guid.ToString());
                        filePath = GetItemFilePath(path, task.Item.UpdateFile.FileName);
                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }
                        foreach (UpdateFileInfo file in
                            task.Item.UpdateResourceFiles)
                        {
                            filePath = GetItemFilePath(path, file.FileName);
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }
                        }
                        // The non-recursive delete throws when the folder still holds other files;
                        // the catch then skips the item, so it is not removed from the lists.
                        if (System.IO.Directory.Exists(path))
                        {
                            System.IO.Directory.Delete(path);
                        }
                        // Items are collected here and removed after the loop because changing
                        // m_tasks inside its own foreach would throw.
                        removed.Add(task);
                    }
                    catch
                    {
                    }
                }
            }
            // Removes the item from the processor and from the caller's WorkList so it is not
            // saved or processed again.
            foreach (WorkTask task in removed)
            {
                m_tasks.Remove(task);
                m_list.List.Remove(task.Item);
            }
        }

        /// <summary>
        /// Removes one item: drops its task, cancels every BITS job it has a GUID for, whatever the
        /// file status, then deletes its files and folder. All failures are ignored. Unlike
        /// CancelDownloads, it leaves m_list untouched. A null item does nothing.
        /// </summary>
        public void DeleteWorkItem(WorkItem item)
        {
            if (item != null)
            {
                foreach (WorkTask task in m_tasks)
                {
                    // The break is required: removing from m_tasks and then continuing the foreach
                    // would throw.
                    if (task.Item == item)
                    {
                        m_tasks.Remove(task);
                        break;
                    }
                }
                List<UpdateFileInfo> files = new List<UpdateFileInfo>();
                files.Add(item.UpdateFile);
                foreach (UpdateFileInfo info in item.UpdateResourceFiles)
                {
                    files.Add(info);
                }
                foreach (UpdateFileInfo file in files)
                {
                    if (file.JobGuid.CompareTo(Guid.Empty) != 0)
                    {
                        try
                        {
                            Guid jobId = file.JobGuid;
                            BITSHelper.CancelJob(ref jobId);
                        }
                        catch
                        {
                        }
                    }
                }
                try
                {
                    string path = System.IO.Path.Combine(m_baseDirectory,
                        item.Guid.ToString());
                    string filePath = GetItemFilePath(path,
                        item.UpdateFile.FileName);
                    if (System.IO.File.Exists(filePath))
                    {
                        try
                        {
                            System.IO.File.Delete(filePath);
                        }
                        catch
                        {
                        }
                    }
                    foreach (UpdateFileInfo file in item.UpdateResourceFiles)
                    {
                        filePath = GetItemFilePath(path, file.FileName);
                        if (System.IO.File.Exists(filePath))
                        {
                            try
                            {
                                System.IO.File.Delete(filePath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The recursive delete also removes any files left behind by the single
                    // deletes above.
                    System.IO.Directory.Delete(path, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Details of the last failure, or null after a successful InitializeTasks or
        /// PollUpdateTasks.
        /// </summary>
        public ProcessorErrorInfo ErrorInfo
        {
            get
            {
                return m_errorInfo;
            }
        }

        /// <summary>
        /// The same list object passed to the constructor, reflecting removals made by
        /// CancelDownloads.
        /// </summary>
        public WorkList WorkList
        {
            get
            {
                return m_list;
            }
        }

        /// <summary>
        /// Derives the item's status from its files. Only NotLoaded, Loading, Loaded and Suspended
        /// are considered, and only the one the update file is in. If every resource file has that
        /// status too, the item takes it; with no resources the item simply follows the update
        /// file. Otherwise the item becomes NotLoaded only when the resource where the scan stopped
        /// is NotLoaded, and in any other case it keeps its old status.
        /// </summary>
        protected void UpdateWorkItemDownloadStatus(WorkItem item)
        {
            WorkStatus[] statusArray = new WorkStatus[] { WorkStatus.NotLoaded, WorkStatus.Loading, WorkStatus.Loaded, WorkStatus.Suspended };
            foreach (WorkStatus status in statusArray)
            {
                if (item.UpdateFile.Status == status)
                {
                    bool allInStatus = true;
                    bool resourceNotLoaded = false;
                    foreach (UpdateFileInfo info in item.UpdateResourceFiles)
                    {
                        // Holds the status of the resource being examined, so after a break it
                        // describes the first mismatching resource. Example: update file Loading,
                        // resources [Loading, NotLoaded]: the second resource sets it to true and
                        // breaks, and the item becomes NotLoaded, so the next poll restarts only
                        // that resource.
                        resourceNotLoaded = info.Status == WorkStatus.NotLoaded;
                        if (info.Status != status)
                        {
                            allInStatus = false;
                            break;
                        }
                    }
                    // Example: update file Loaded and one resource still Loading: the statuses
                    // differ and the resource is not NotLoaded, so the item keeps its previous
                    // status.
                    if (allInStatus)
                    {
                        item.Status = status;
                    }
                    else if (resourceNotLoaded)
                    {
                        item.Status = WorkStatus.NotLoaded;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the item's folder if needed and starts one BITS download per NotLoaded file,
        /// recording the job GUID and marking the file Loading. Files already Loading or Loaded are
        /// left alone, so it can be called again after a single file was reset.
        /// </summary>
        protected void BeginDownload(WorkTask task)
        {
            try
            {
                Guid jobId = Guid.Empty;
                // The item's Guid names its folder, which keeps files of different items apart.
                string destPath = System.IO.Path.Combine(m_baseDirectory, task.Item.Guid.ToString());
                if (!System.IO.Directory.Exists(destPath))
                {
                    System.IO.Directory.CreateDirectory(destPath);
                }
                destPath = GetItemFilePath(destPath, task.Item.UpdateFile.FileName);
                // A file is marked Loading only after BITS accepted the job, so a failed start
                // leaves it NotLoaded.
                if (task.Item.UpdateFile.Status == WorkStatus.NotLoaded)
                {
                    BITSHelper.BeginDownload(task.Item.UpdateFile.Url, destPath, out jobId);
                    task.Item.UpdateFile.Status = WorkStatus.Loading;
                    task.Item.UpdateFile.JobGuid = jobId;
                }
                // The destination path is rebuilt for each file; GetItemFilePath throws if a file
                // name points outside the item folder, ending this call with an error.
                foreach (UpdateFileInfo file in
                    task.Item.UpdateResourceFiles)
                {
                    jobId = Guid.Empty;
                    destPath = System.IO.Path.Combine(m_baseDirectory,
                        task.Item.Guid.ToString());
                    destPath = GetItemFilePath(destPath, file.FileName);
                    if (file.Status == WorkStatus.NotLoaded)
                    {
                        BITSHelper.BeginDownload(file.Url, destPath, out jobId);
                        file.Status = WorkStatus.Loading;
                        file.JobGuid = jobId;
                    }
                }
            }
            catch (Exception e)
            {
                // Jobs started before the failure keep their GUIDs and Loading status, so later
                // polls track them normally.
                m_errorInfo = new ProcessorErrorInfo(task.Item, e, ProcessorTask.BeginDownload);
            }
        }

        /// <summary>
        /// Moves one file's status to match its BITS job and records progress. Loaded files are
        /// skipped. A job in error is cancelled and reported as a failure; a transferred job is
        /// completed so its file becomes usable. A job that BITS no longer knows resets the file so
        /// it is downloaded again. Any failure is stored in m_errorInfo with the file rather than
        /// thrown.
        /// </summary>
        protected void CheckBITSJobState(UpdateFileInfo file)
        {
            if (file.Status == WorkStatus.Loaded)
                return;
            try
            {
                Guid guid = file.JobGuid;
                WorkStatus status = file.Status;
                JobState state;
                if (BITSHelper.GetJobState(ref guid, out state))
                {
                    if ((status == WorkStatus.Loading) ||
                        (status == WorkStatus.Suspended))
                    {
                        // Byte counts are copied only while data moves or after it has all
                        // arrived, so queued or connecting jobs keep their last values.
                        if ((state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING) ||
                            (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED))
                        {
                            file.BytesTransferred = state.Progress.BytesTransferred;
                            file.BytesTotal = state.Progress.BytesTotal;
                        }
                        if ((state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_QUEUED) ||
                            (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_CONNECTING) ||
                            (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING))
                        {
                            file.Status = WorkStatus.Loading;
                        }
                        else if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
                        {
                            // The file follows BITS into Suspended, whether it was suspended here
                            // or by other means.
                            file.Status = WorkStatus.Suspended;
                        }
                        else
                        {
                            // BITS states not handled below, such as transient error, leave the
                            // file's status unchanged so later polls check again.
                            if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR)
                            {
                                try
                                {
                                    BITSHelper.CancelJob(ref guid);
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    file.JobGuid = Guid.Empty;
                                    file.Status = WorkStatus.NotLoaded;
                                    // Thrown from finally so it runs whether or not the cancel
                                    // worked; the outer catch turns it into m_errorInfo after the
                                    // file is already reset to NotLoaded.
                                    throw new Exception("Failed to download file.");
                                }
                            }
                            else if (state.State == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                            {
                                // BITS puts the downloaded file at its destination path only when
                                // the job is completed, so this must happen before the file counts
                                // as Loaded.
                                BITSHelper.CompleteJob(ref guid);
                                file.Status = WorkStatus.Loaded;
                            }
                        }
                    }
                }
                else
                {
                    // No job was found, or the query failed, so all job data is cleared and the
                    // next poll starts a new download.
                    file.Status = WorkStatus.NotLoaded;
                    file.JobGuid = Guid.Empty;
                    file.BytesTransferred = 0L;
                    file.BytesTotal = 0L;
                }
            }
            catch (Exception e)
            {
                m_errorInfo = new ProcessorErrorInfo(file, e, ProcessorTask.CheckTaskState);
            }
        }

        /// <summary>
        /// Checks the update file and then each resource file, stopping at the first failure. The
        /// per-file overload records the file as the error's subject, so the item is written into
        /// the error afterwards for callers that need the item.
        /// </summary>
        protected void CheckBITSJobState(WorkTask task)
        {
            CheckBITSJobState(task.Item.UpdateFile);
            if (m_errorInfo == null)
            {
                foreach (UpdateFileInfo info in
                    task.Item.UpdateResourceFiles)
                {
                    CheckBITSJobState(info);
                    if (m_errorInfo != null)
                    {
                        break;
                    }
                }
            }
            if (m_errorInfo != null)
            {
                m_errorInfo.Item = task.Item;
            }
        }

        /// <summary>
        /// Runs the item's installer and waits for it. A nonzero exit code or an exception becomes
        /// m_errorInfo. On success the item stays Installing until CheckInstallationState reads the
        /// same exit code on the next poll.
        /// </summary>
        protected void BeginInstallation(WorkTask task)
        {
            try
            {
                int i = task.BeginInstallation(m_baseDirectory);
                // The exit code is kept in the error so callers can tell one installer failure
                // from another.
                if (i != 0)
                {
                    m_errorInfo = new ProcessorErrorInfo(task.Item, null, ProcessorTask.BeginInstallation, i);
                }
            }
            catch (Exception e)
            {
                m_errorInfo = new ProcessorErrorInfo(task.Item, e, ProcessorTask.BeginInstallation);
            }
        }

        /// <summary>
        /// Reads the finished installer's exit code: 0 marks the item Installed, 1602 returns it to
        /// Loaded, and any other value becomes an error carrying the code. Does nothing while the
        /// process is missing or still running.
        /// </summary>
        protected void CheckInstallationState(WorkTask task)
        {
            if ((task.Process != null) && task.Process.HasExited)
            {
                int exitCode = task.Process.ExitCode;
                if (exitCode == 0)
                {
                    task.Item.Status = WorkStatus.Installed;
                }
                else if (exitCode == 1602)
                {
                    // Loaded with no item Installing means the next poll runs this installer
                    // again.
                    task.Item.Status = WorkStatus.Loaded;
                }
                else
                {
                    string message = string.Format("Installer returned {0}",
                        exitCode);
                    m_errorInfo = new ProcessorErrorInfo(task.Item, new Exception(message), ProcessorTask.CheckInstallationState, exitCode);
                }
            }
        }

        /// <summary>
        /// Deletes the item's update file, its resource files and then its now-empty folder. The
        /// first failure stops the remaining deletions and sets m_errorInfo with the
        /// FinalizeInstallation step.
        /// </summary>
        public void DeleteInstallationFiles(WorkItem item)
        {
            try
            {
                string path = System.IO.Path.Combine(m_baseDirectory,
                    item.Guid.ToString());
                string file = GetItemFilePath(path,
                    item.UpdateFile.FileName);
                // File paths go through GetItemFilePath, so a name pointing outside the item
                // folder throws and is reported like any other failure.
                System.IO.File.Delete(file);
                foreach (UpdateFileInfo info in item.UpdateResourceFiles)
                {
                    file = GetItemFilePath(path, info.FileName);
                    System.IO.File.Delete(file);
                }
                // The non-recursive delete throws when the folder still holds other files, which
                // is reported as an error.
                System.IO.Directory.Delete(path);
            }
            catch (Exception e)
            {
                m_errorInfo = new ProcessorErrorInfo(item, e, ProcessorTask.FinalizeInstallation);
            }
        }

        private static string GetItemFilePath(string folder, string fileName)
        {
            string path = System.IO.Path.Combine(folder, fileName);
            string root = System.IO.Path.GetFullPath(folder).TrimEnd(
                System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            // Compared without case, matching how Windows paths treat letter case.
            if (!System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("File name is outside of the update folder: " + fileName);
            }
            return path;
        }

        /// <summary>
        /// Pairs a WorkItem with the installer process started for it; the process is null until
        /// BeginInstallation runs.
        /// </summary>
        protected class WorkTask
        {
            protected Process m_process;
            protected WorkItem m_item;

            public WorkTask(WorkItem item)
            {
                m_item = item;
            }

            public WorkItem Item
            {
                get
                {
                    return m_item;
                }
            }

            public Process Process
            {
                get
                {
                    return m_process;
                }
            }

            /// <summary>
            /// Runs the item's update file with the item folder as working directory and blocks
            /// until it exits, returning its exit code. The process is kept so
            /// CheckInstallationState can read HasExited and ExitCode later.
            /// </summary>
            public int BeginInstallation(string baseDir)
            {
                string workingDirectory = System.IO.Path.Combine(baseDir,
                    m_item.Guid.ToString());
                string fileName = GetItemFilePath(workingDirectory, m_item.UpdateFile.FileName);
                m_process = new Process();
                m_process.StartInfo.WorkingDirectory = workingDirectory;
                m_process.StartInfo.FileName = fileName;
                m_process.Start();
                // The caller's thread is blocked until the installer exits.
                m_process.WaitForExit();
                return m_process.ExitCode;
            }
        }
    }

    /// <summary>
    /// A snapshot of a BITS job's state and progress, filled by BITSHelper.GetJobState.
    /// </summary>
    internal class JobState
    {
        public Bits.BG_JOB_STATE State;
        public Bits._BG_JOB_PROGRESS Progress;
    }

    /// <summary>
    /// Static wrappers over the BITS COM API. Each call creates its own BackgroundCopyManager,
    /// finds the job by GUID and releases both COM objects in finally, so no BITS object outlives a
    /// call. Only the job GUID stored in UpdateFileInfo links calls together.
    /// </summary>
    internal class BITSHelper
    {
        /// <summary>
        /// Creates a download job for one URL and destination and starts it, returning the new
        /// job's GUID. On any failure the partly created job is cancelled, jobId is set to
        /// Guid.Empty and the exception is rethrown.
        /// </summary>
        public static void BeginDownload(string downloadUrl, string destPath, out Guid jobId)
        {
            Trace.WriteLine("BITSHelper.BeginDownload");
            Bits.IBackgroundCopyManager bitsManager = null;
            Bits.IBackgroundCopyJob job = null;
            try
            {
                bitsManager = (Bits.IBackgroundCopyManager)new Bits.BackgroundCopyManager();
                bitsManager.CreateJob("Update download",
                    Bits.BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD,
                    out jobId,
                    out job);
                job.SetDescription("Quarinix update download job.");
                job.AddFile(downloadUrl, destPath);
                // BITS creates jobs suspended, so no transfer happens until Resume is called.
                job.Resume();
            }
            catch (COMException e)
            {
                jobId = Guid.Empty;
                if (job != null)
                {
                    job.Cancel();
                }
                throw e;
            }
            catch (Exception e)
            {
                jobId = Guid.Empty;
                if (job != null)
                {
                    job.Cancel();
                }
                throw e;
            }
            finally
            {
                if (job != null && Marshal.IsComObject(job))
                {
                    Marshal.ReleaseComObject(job);
                }
                if (bitsManager != null && Marshal.IsComObject(bitsManager))
                {
                    Marshal.ReleaseComObject(bitsManager);
                }
            }
        }

        /// <summary>
        /// Returns true and fills state when the job exists and could be queried. A missing job or
        /// any exception returns false with state left at its default values, so callers treat both
        /// as job gone.
        /// </summary>
        public static bool GetJobState(ref Guid jobId, out JobState state)
        {
            Trace.WriteLine("BITSHelper.GetJobState");
            bool found = false;
            state = new JobState();
            Bits.IBackgroundCopyManager bitsManager = null;
            Bits.IBackgroundCopyJob job = null;
            Bits.BG_JOB_STATE pState = Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR;
            _BG_JOB_PROGRESS pProgress;
            try
            {
                bitsManager = (Bits.IBackgroundCopyManager)new Bits.BackgroundCopyManager();
                job = GetJob(bitsManager, ref jobId);
                if (job != null)
                {
                    job.GetState(out pState);
                    job.GetProgress(out pProgress);
                    state.State = pState;
                    state.Progress = pProgress;
                    found = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (job != null && Marshal.IsComObject(job))
                {
                    Marshal.ReleaseComObject(job);
                }
                if (bitsManager != null && Marshal.IsComObject(bitsManager))
                {
                    Marshal.ReleaseComObject(bitsManager);
                }
            }
            return found;
        }

        /// <summary>
        /// Completes the job only when BITS reports TRANSFERRED and returns whether it did; other
        /// states return false. Exceptions are rethrown to the caller.
        /// </summary>
        public static bool CompleteJob(ref Guid jobId)
        {
            Trace.WriteLine("BITSHelper.CompleteJob");
            bool completed = false;
            Bits.IBackgroundCopyManager bitsManager = null;
            Bits.IBackgroundCopyJob job = null;
            Bits.BG_JOB_STATE pState = Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR;
            try
            {
                bitsManager = (Bits.IBackgroundCopyManager)new Bits.BackgroundCopyManager();
                job = GetJob(bitsManager, ref jobId);
                if (job != null)
                {
                    job.GetState(out pState);
                    if (pState == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                    {
                        completed = true;
                        job.Complete();
                    }
                }
            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (job != null && Marshal.IsComObject(job))
                {
                    Marshal.ReleaseComObject(job);
                }
                if (bitsManager != null && Marshal.IsComObject(bitsManager))
                {
                    Marshal.ReleaseComObject(bitsManager);
                }
            }
            return completed;
        }

        /// <summary>
        /// Cancels the job unless it is already cancelled and returns whether a cancel was issued.
        /// A missing job returns false; exceptions are rethrown, which is why callers wrap it in an
        /// empty catch.
        /// </summary>
        public static bool CancelJob(ref Guid jobId)
        {
            Trace.WriteLine("BITSHelper.CancelJob");
            bool cancelled = false;
            Bits.IBackgroundCopyManager bitsManager = null;
            Bits.IBackgroundCopyJob job = null;
            Bits.BG_JOB_STATE pState = Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR;
            try
            {
                bitsManager = (Bits.IBackgroundCopyManager)new Bits.BackgroundCopyManager();
                job = GetJob(bitsManager, ref jobId);
                if (job != null)
                {
                    job.GetState(out pState);
                    if (pState != Bits.BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    {
                        cancelled = true;
                        job.Cancel();
                    }
                }
            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (job != null && Marshal.IsComObject(job))
                {
                    Marshal.ReleaseComObject(job);
                }
                if (bitsManager != null && Marshal.IsComObject(bitsManager))
                {
                    Marshal.ReleaseComObject(bitsManager);
                }
            }
            return cancelled;
        }

        /// <summary>
        /// Suspends only jobs that are queued, connecting, transferring or in a transient error.
        /// Any other state, a missing job or an exception returns false.
        /// </summary>
        public static bool SuspendJob(ref Guid jobId)
        {
            Trace.WriteLine("BITSHelper.SuspendJob");
            bool suspended = false;
            Bits.IBackgroundCopyManager bitsManager = null;
            Bits.IBackgroundCopyJob job = null;
            Bits.BG_JOB_STATE pState = Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR;
            try
            {
                bitsManager = (Bits.IBackgroundCopyManager)new Bits.BackgroundCopyManager();
                job = GetJob(bitsManager, ref jobId);
                if (job != null)
                {
                    job.GetState(out pState);
                    if ((pState == Bits.BG_JOB_STATE.BG_JOB_STATE_QUEUED) ||
                        (pState == Bits.BG_JOB_STATE.BG_JOB_STATE_CONNECTING) ||
                        (pState == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING) ||
                        (pState == Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR))
                    {
                        job.Suspend();
                        suspended = true;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (job != null && Marshal.IsComObject(job))
                {
                    Marshal.ReleaseComObject(job);
                }
                if (bitsManager != null && Marshal.IsComObject(bitsManager))
                {
                    Marshal.ReleaseComObject(bitsManager);
                }
            }
            return suspended;
        }

        /// <summary>
        /// Resumes the job only when BITS reports it suspended; other states, a missing job or an
        /// exception return false.
        /// </summary>
        public static bool ResumeJob(ref Guid jobId)
        {
            Trace.WriteLine("BITSHelper.ResumeJob");
            bool resumed = false;
            Bits.IBackgroundCopyManager bitsManager = null;
            Bits.IBackgroundCopyJob job = null;
            Bits.BG_JOB_STATE pState = Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR;
            try
            {
                bitsManager = (Bits.IBackgroundCopyManager)new Bits.BackgroundCopyManager();
                job = GetJob(bitsManager, ref jobId);
                if (job != null)
                {
                    job.GetState(out pState);
                    if (pState == Bits.BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
                    {
                        resumed = true;
                        job.Resume();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (job != null && Marshal.IsComObject(job))
                {
                    Marshal.ReleaseComObject(job);
                }
                if (bitsManager != null && Marshal.IsComObject(bitsManager))
                {
                    Marshal.ReleaseComObject(bitsManager);
                }
            }
            return resumed;
        }

        /// <summary>
        /// Returns null when the manager cannot find the GUID or throws, which the callers read as
        /// a missing job.
        /// </summary>
        private static Bits.IBackgroundCopyJob GetJob(Bits.IBackgroundCopyManager bitsManager, ref Guid jobId)
        {
            Bits.IBackgroundCopyJob job = null;
            try
            {
                bitsManager.GetJob(ref jobId, out job);
            }
            catch
            {
            }
            return job;
        }
    }

    /// <summary>
    /// Per-file download record; its status, GUID and byte counts are what the processor reads and
    /// updates on every poll.
    /// </summary>
    internal class UpdateFileInfo
    {
        public WorkStatus Status;
        /// <summary>
        /// Guid.Empty means no BITS job is tracked for the file; the processor compares against it
        /// before touching BITS.
        /// </summary>
        public Guid JobGuid = Guid.Empty;
        public string Url = string.Empty;
        public string FileName = string.Empty;
        /// <summary>
        /// Copied from BITS progress while the job is transferring or transferred; reset to 0 when
        /// the job is lost or fails.
        /// </summary>
        public ulong BytesTotal;
        public ulong BytesTransferred;

        public UpdateFileInfo()
        {
        }

        public UpdateFileInfo(string url, string fileName)
        {
            Url = url;
            FileName = fileName;
        }
    }

    /// <summary>
    /// One update of one application: the update file, which is also the installer that gets run,
    /// plus resource files downloaded into the same folder. Status is the item-level state derived
    /// from the files during download and set directly during installation.
    /// </summary>
    internal class WorkItem
    {
        private UpdateFileInfo m_updateExeFile = new UpdateFileInfo();
        private List<UpdateFileInfo> m_resources = new List<UpdateFileInfo>();
        public System.Guid Guid { get; set; }
        public string ApplicationName { get; set; }
        public System.Guid ApplicationGuid { get; set; }
        public string FromVersion { get; set; }
        public string ToVersion { get; set; }
        public WorkStatus Status { get; set; }

        public UpdateFileInfo UpdateFile
        {
            get
            {
                return m_updateExeFile;
            }
            set
            {
                m_updateExeFile = value;
            }
        }

        public List<UpdateFileInfo> UpdateResourceFiles
        {
            get
            {
                return m_resources;
            }
            set
            {
                m_resources = value;
            }
        }

        /// <summary>
        /// Returns a 0 to 100 estimate that mixes byte progress with completed files. Each fully
        /// Loaded file adds 100 / file count. Byte progress adds ratio * 100 / file count, but is
        /// dropped when the ratio is exactly 1. The update file is always in the list, so the count
        /// is never zero.
        /// </summary>
        public int GetProgress()
        {
            double bytesTotal = 0.0;
            double bytesTransferred = 0.0;
            double filesLoaded = 0.0;
            List<UpdateFileInfo> files = new List<UpdateFileInfo>(UpdateResourceFiles);
            files.Insert(0, UpdateFile);
            foreach (UpdateFileInfo info in files)
            {
                bytesTotal += info.BytesTotal;
                bytesTransferred += info.BytesTransferred;
                if (info.Status == WorkStatus.Loaded)
                {
                    filesLoaded += 1.0;
                }
            }
            // Example: update file 50 of 100 bytes, one resource 0 of 100, none Loaded: 50 / 200 =
            // 0.25, scaled by 100 / 2 gives 12.5. No byte total at all gives 0.
            double progress = (bytesTotal == 0.0) ? 0.0 : (bytesTransferred / bytesTotal);
            // When every byte has arrived the byte share is dropped, leaving only file credit.
            // Example: two Loaded files with all bytes give 0 + 2 * 100 / 2 = 100.
            if (progress != 1.0)
            {
                progress *= 100.0 / files.Count;
            }
            else
            {
                progress = 0.0;
            }
            // Example: update file Loaded at 100 of 100 and a resource at 0 of 100: byte share 0.5
            // * 50 = 25 plus one loaded file 50 gives 75.
            progress += (filesLoaded * 100.0) / files.Count;
            // Convert.ToInt32 rounds to the nearest integer with ties going to the even one, so
            // 12.5 becomes 12.
            return Convert.ToInt32(progress);
        }
    }
}
