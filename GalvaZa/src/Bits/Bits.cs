using System;
using System.Runtime.InteropServices;

namespace Bits
{
	/// <summary>
	/// Progress of a whole job; BytesTotal is ulong.MaxValue while the size is unknown.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct _BG_JOB_PROGRESS
	{
		public ulong BytesTotal;
		public ulong BytesTransferred;
		public uint FilesTotal;
		public uint FilesTransferred;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct _BG_FILE_PROGRESS
	{
		public ulong BytesTotal;
		public ulong BytesTransferred;
		public int Completed;
	}

	/// <summary>
	/// The BITS manager, with the members the update manager calls.
	/// </summary>
	interface IBackgroundCopyManager
	{
		void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
		void GetJob(ref Guid jobID, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
	}

	/// <summary>
	/// A BITS download job, with the members the update manager calls.
	/// </summary>
	interface IBackgroundCopyJob
	{
		void AddFile([MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl, [MarshalAs(UnmanagedType.LPWStr)] string LocalName);
		void Suspend();
		void Resume();
		void Cancel();
		void Complete();
		void GetProgress(out _BG_JOB_PROGRESS pVal);
		void GetState(out BG_JOB_STATE pVal);
		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);
	}
}
