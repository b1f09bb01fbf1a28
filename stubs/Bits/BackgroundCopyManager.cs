// Stand-in for the Windows BITS service (Background Intelligent Transfer Service), which can't be
// had here. After Resume a job downloads its one file from an http(s) URL or a local path on a
// thread of its own into a temporary file beside the destination; Suspend pauses it, Resume goes
// on from where it stopped, Cancel drops it with its partial file, and Complete puts the finished
// file at its destination.
// As the service's jobs do, a job outlives the process that made it: it is kept in a file of its
// own (URL, local name, state) in the BITS folder under the common application data folder until
// it is cancelled or completed, and GetJob in another process reads it from there. A job whose
// process ended while it was queued or transferring comes back suspended, at the bytes its
// partial file holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Bits
{
	class BackgroundCopyManager : IBackgroundCopyManager
	{
		private static readonly Dictionary<Guid, BackgroundCopyJob> s_jobs = new Dictionary<Guid, BackgroundCopyJob>();

		public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob)
		{
			pJobId = Guid.NewGuid();
			BackgroundCopyJob job = new BackgroundCopyJob(pJobId);
			lock (s_jobs)
			{
				s_jobs[pJobId] = job;
			}
			ppJob = job;
		}

		public void GetJob(ref Guid jobID, out IBackgroundCopyJob ppJob)
		{
			BackgroundCopyJob job;
			lock (s_jobs)
			{
				if (!s_jobs.TryGetValue(jobID, out job))
				{
					job = BackgroundCopyJob.Load(jobID);
					if (job == null)
					{
						// BG_E_NOT_FOUND
						throw new COMException("The requested job was not found.", unchecked((int)0x80200001));
					}
					s_jobs[jobID] = job;
				}
			}
			ppJob = job;
		}
	}

	class BackgroundCopyJob : IBackgroundCopyJob
	{
		private static readonly string s_folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BITS");
		private readonly object m_lock = new object();
		private readonly string m_file;
		private string m_remote;
		private string m_local;
		private BG_JOB_STATE m_state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
		private ulong m_total = ulong.MaxValue;
		private ulong m_transferred;
		// Each Resume, Suspend and Cancel starts a new generation; a transfer thread of an older
		// one writes nothing more and ends at its next block.
		private int m_generation;
		// The temporary file that the transfer of the current generation writes.
		private FileStream m_target;

		public BackgroundCopyJob(Guid id)
		{
			m_file = Path.Combine(s_folder, id.ToString() + ".job");
		}

		/// <summary>
		/// Reads the job that an earlier process kept; null when there is none.
		/// </summary>
		public static BackgroundCopyJob Load(Guid id)
		{
			BackgroundCopyJob job = new BackgroundCopyJob(id);
			if (!File.Exists(job.m_file))
			{
				return null;
			}
			string[] lines = File.ReadAllLines(job.m_file);
			job.m_remote = lines[0];
			job.m_local = lines[1];
			job.m_state = (BG_JOB_STATE)Enum.Parse(typeof(BG_JOB_STATE), lines[2]);
			if (job.m_state <= BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
			{
				job.m_state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
			}
			if (File.Exists(job.TempName))
			{
				job.m_transferred = (ulong)new FileInfo(job.TempName).Length;
			}
			if (job.m_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
			{
				job.m_total = job.m_transferred;
			}
			return job;
		}

		/// <summary>
		/// Keeps the job, in its state now, for another process.
		/// </summary>
		private void Save()
		{
			Directory.CreateDirectory(s_folder);
			File.WriteAllLines(m_file, new string[] { m_remote, m_local, m_state.ToString() });
		}

		private string TempName
		{
			get { return m_local + ".bits.tmp"; }
		}

		public void AddFile(string RemoteUrl, string LocalName)
		{
			m_remote = RemoteUrl;
			m_local = LocalName;
			Save();
		}

		public void SetDescription(string Val)
		{
		}

		public void GetState(out BG_JOB_STATE pVal)
		{
			lock (m_lock)
			{
				pVal = m_state;
			}
		}

		public void GetProgress(out _BG_JOB_PROGRESS pVal)
		{
			lock (m_lock)
			{
				pVal.BytesTotal = m_total;
				pVal.BytesTransferred = m_transferred;
				pVal.FilesTotal = 1;
				pVal.FilesTransferred = (m_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || m_state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED) ? 1u : 0u;
			}
		}

		public void Resume()
		{
			lock (m_lock)
			{
				if (m_state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED && m_state != BG_JOB_STATE.BG_JOB_STATE_ERROR)
				{
					return;
				}
				m_state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
				Save();
				int generation = ++m_generation;
				Thread thread = new Thread(delegate() { Transfer(generation); });
				thread.IsBackground = true;
				thread.Start();
			}
		}

		public void Suspend()
		{
			lock (m_lock)
			{
				++m_generation;
				CloseTarget();
				m_state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
				Save();
			}
		}

		public void Cancel()
		{
			lock (m_lock)
			{
				++m_generation;
				CloseTarget();
				m_state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
				File.Delete(m_file);
				if (File.Exists(TempName))
				{
					File.Delete(TempName);
				}
			}
		}

		public void Complete()
		{
			lock (m_lock)
			{
				if (m_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
				{
					throw new COMException("The job is not transferred.", unchecked((int)0x80200007));
				}
				File.Delete(m_local);
				File.Move(TempName, m_local);
				m_state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
				File.Delete(m_file);
			}
		}

		private void Transfer(int generation)
		{
			try
			{
				ulong offset;
				lock (m_lock)
				{
					// Not saved: it is read back as suspended, as the queued state that Resume saved.
					if (generation == m_generation)
					{
						m_state = BG_JOB_STATE.BG_JOB_STATE_CONNECTING;
					}
					offset = m_transferred;
				}
				long length;
				using (Stream source = OpenSource(ref offset, out length))
				{
					lock (m_lock)
					{
						if (generation != m_generation)
						{
							return;
						}
						m_target = new FileStream(TempName, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write);
						m_transferred = offset;
						m_total = length < 0 ? ulong.MaxValue : offset + (ulong)length;
						m_state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
					}
					byte[] buffer = new byte[65536];
					int count;
					while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
					{
						lock (m_lock)
						{
							if (generation != m_generation)
							{
								return;
							}
							m_target.Write(buffer, 0, count);
							m_transferred += (ulong)count;
						}
					}
				}
				SetState(generation, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
			}
			catch (Exception)
			{
				SetState(generation, BG_JOB_STATE.BG_JOB_STATE_ERROR);
			}
		}

		/// <summary>
		/// Opens the remote file at offset; offset falls back to 0 when the server sends the whole
		/// file. length is what remains, or -1 when unknown.
		/// </summary>
		private Stream OpenSource(ref ulong offset, out long length)
		{
			Uri uri;
			if (Uri.TryCreate(m_remote, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
				if (offset > 0)
				{
					request.AddRange((long)offset);
				}
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				if (response.StatusCode != HttpStatusCode.PartialContent)
				{
					offset = 0;
				}
				length = response.ContentLength;
				return response.GetResponseStream();
			}
			FileStream file = File.OpenRead(uri != null && uri.IsFile ? uri.LocalPath : m_remote);
			file.Seek((long)offset, SeekOrigin.Begin);
			length = file.Length - (long)offset;
			return file;
		}

		/// <summary>
		/// Ends the transfer of the current generation with state; the temporary file is closed.
		/// </summary>
		private void SetState(int generation, BG_JOB_STATE state)
		{
			lock (m_lock)
			{
				if (generation == m_generation)
				{
					if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
					{
						m_total = m_transferred;
					}
					m_state = state;
					CloseTarget();
					Save();
				}
			}
		}

		private void CloseTarget()
		{
			if (m_target != null)
			{
				m_target.Dispose();
				m_target = null;
			}
		}
	}
}
