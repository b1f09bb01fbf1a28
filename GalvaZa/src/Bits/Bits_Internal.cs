/*
 * Declares COM interop types for the Windows Background Intelligent Transfer Service (BITS), so
 * managed code can read job files and errors and receive job callbacks. The enums carry the
 * service's numeric constants, and the interfaces let the runtime call native methods through
 * their interface IDs. IBackgroundCopyError hands out IBackgroundCopyFile for the failing file,
 * and IBackgroundCopyCallback receives both job and error objects.
 */
using System;
using System.Runtime.InteropServices;

namespace Bits
{
	/// <summary>
	/// Each member's value must equal the native constant, because values cross the COM boundary as
	/// plain integers.
	/// </summary>
	enum BG_JOB_PROXY_USAGE
	{
		BG_JOB_PROXY_USAGE_PRECONFIG = 0,
		BG_JOB_PROXY_USAGE_NO_PROXY  = 1,
		BG_JOB_PROXY_USAGE_OVERRIDE  = 2
	};

	enum BG_JOB_TYPE
	{
		BG_JOB_TYPE_DOWNLOAD       = 0,
		BG_JOB_TYPE_UPLOAD         = 1,
		BG_JOB_TYPE_UPLOAD_REPLY   = 2
	};

	enum BG_JOB_STATE
	{
		BG_JOB_STATE_QUEUED         = 0,
		BG_JOB_STATE_CONNECTING     = 1,
		BG_JOB_STATE_TRANSFERRING   = 2,
		BG_JOB_STATE_SUSPENDED      = 3,
		BG_JOB_STATE_ERROR          = 4,
		BG_JOB_STATE_TRANSIENT_ERROR= 5,
		BG_JOB_STATE_TRANSFERRED    = 6,
		BG_JOB_STATE_ACKNOWLEDGED   = 7,
		BG_JOB_STATE_CANCELLED      = 8
	};

	enum BG_JOB_PRIORITY
	{
		BG_JOB_PRIORITY_FOREGROUND  = 0,
		BG_JOB_PRIORITY_HIGH        = 1,
		BG_JOB_PRIORITY_NORMAL      = 2,
		BG_JOB_PRIORITY_LOW         = 3
	};

	enum BG_ERROR_CONTEXT
	{
		BG_ERROR_CONTEXT_NONE                        = 0,
		BG_ERROR_CONTEXT_UNKNOWN                     = 1,
		BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER       = 2,
		BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION  = 3,
		BG_ERROR_CONTEXT_LOCAL_FILE                  = 4,
		BG_ERROR_CONTEXT_REMOTE_FILE                 = 5,
		BG_ERROR_CONTEXT_GENERAL_TRANSPORT           = 6
	}

	/// <summary>
	/// COM calls methods by slot position, so methods must stay in the native interface's order;
	/// reordering or inserting one would call the wrong native function.
	/// </summary>
	[ComImport, Guid("01B7BD23-FB88-4A77-8490-5891D3E4653A"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IBackgroundCopyFile
	{
		void GetRemoteName([Out, MarshalAs(UnmanagedType.LPWStr)] out string pVal);
		void GetLocalName([Out, MarshalAs(UnmanagedType.LPWStr)] out string pVal);
		void GetProgress(out _BG_FILE_PROGRESS pVal);
	}

	[ComImport, Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81"), 
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	 interface IBackgroundCopyError
	{
        /// <summary>
        /// pCode is marshaled as an HRESULT held in an int, and pContext tells which stage failed
        /// (local file, remote file, transport and so on).
        /// </summary>
        void GetError(out BG_ERROR_CONTEXT pContext, [Out, MarshalAs(UnmanagedType.Error)] out int pCode);
        void GetFile(
			[Out, MarshalAs(UnmanagedType.Interface)] 
			out IBackgroundCopyFile pVal);

        /// <summary>
        /// LanguageId selects the language of the text returned in pErrorDescription.
        /// </summary>
        void GetErrorDescription(
			uint LanguageId, 
			[Out, MarshalAs(UnmanagedType.LPWStr)] 
			out string pErrorDescription);

        void GetErrorContextDescription(
			uint LanguageId, 
			[Out, MarshalAs(UnmanagedType.LPWStr)] 
			out string pContextDescription);

        void GetProtocol(
		  [Out, MarshalAs(UnmanagedType.LPWStr)] 
	      out string pProtocol);
	
	}

	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("97EA99C7-0186-4AD4-8DF9-C5B4E0ED6B22")]
	 interface IBackgroundCopyCallback
	{
		/// <summary>
		/// The service calls this interface on an object supplied by the managed side, once per job
		/// event, passing the affected job.
		/// </summary>
		void JobTransferred(
	 		[MarshalAs(UnmanagedType.Interface)] 
			IBackgroundCopyJob pJob);

        void JobError(
			[MarshalAs(UnmanagedType.Interface)] 
			IBackgroundCopyJob pJob, 
			[MarshalAs(UnmanagedType.Interface)] 
			IBackgroundCopyError pError);

        void JobModification(
			[MarshalAs(UnmanagedType.Interface)] 
			IBackgroundCopyJob pJob, 
			uint dwReserved);
	
	}


}
