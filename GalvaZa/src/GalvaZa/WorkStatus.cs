namespace GalvaZa
{
    /// <summary>
    /// State of a work item or of one of its files. NotLoaded is the default value; the others
    /// are distinct bits.
    /// </summary>
    enum WorkStatus
    {
        NotLoaded = 0,
        Loading = 1,
        Loaded = 2,
        Suspended = 4,
        Installing = 8,
        Installed = 16,
        Finished = 32
    }

    /// <summary>
    /// The processor step that was running when an error occurred.
    /// </summary>
    enum ProcessorTask
    {
        BeginDownload,
        CheckTaskState,
        BeginInstallation,
        CheckInstallationState,
        FinalizeInstallation
    }
}
