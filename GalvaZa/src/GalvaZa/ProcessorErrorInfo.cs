/*
 * Bundles the details of one processing failure: the exception, the task it occurred in, and
 * either the work item or the update file involved.
 */
using System;

namespace GalvaZa
{
    class ProcessorErrorInfo
    {
        public WorkItem Item;
        public UpdateFileInfo File;
        public Exception Error;
        public ProcessorTask Task;
        /// <summary>
        /// Stays 0 unless the four-argument constructor sets it.
        /// </summary>
        public int ProcessExitCode;

        public ProcessorErrorInfo(WorkItem item, Exception err, ProcessorTask task)
        {
            Item = item;
            Error = err;
            Task = task;
        }

        public ProcessorErrorInfo(UpdateFileInfo file, Exception err, ProcessorTask task)
        {
            File = file;
            Error = err;
            Task = task;
        }

        public ProcessorErrorInfo(WorkItem item, Exception err, ProcessorTask task, int exitCode)
        {
            Item = item;
            Error = err;
            Task = task;
            ProcessExitCode = exitCode;
        }
    }
}
