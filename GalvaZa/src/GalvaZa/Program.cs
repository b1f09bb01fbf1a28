/*
 * Runs the updater as a single instance guarded by a machine-wide named mutex. Main parses
 * command-line switches into flags on DownloaderForm, runs the form and releases the mutex. If
 * SetNeedElevatedRestart was called while the form ran, Main relaunches the executable elevated
 * with /restart and the install list. The process exit code then reports the outcome.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace GalvaZa
{
	static class Program
	{
		/// <summary>
		/// Non-null only while this process holds the instance mutex; Main proceeds only in that
		/// case.
		/// </summary>
		private static Mutex m_Mutex = null;
		/// <summary>
		/// Set through SetNeedElevatedRestart while the form runs; read only after Application.Run
		/// returns.
		/// </summary>
		private static bool m_NeedElevatedRestart = false;

		/// <summary>
		/// Joins the arguments after the executable path and splits them on '/' and '-'. Each
		/// piece becomes a key up to its first space and a lowercased value after it. A value
		/// containing '/' or '-' is split as well, and a repeated key makes Hashtable.Add
		/// throw.
		/// </summary>
		private static Hashtable GetCommandLineParams()
		{
			Hashtable htRes = new Hashtable();
			string key = null;
			string sValue = null;
			string[] argsArray = Environment.GetCommandLineArgs();
			// argv[0] is skipped. For "/check /install a;b" the pieces are "", "check " and
			// "install a;b", which give check→"" and install→"a;b". A piece without a space
			// becomes a key as it is, without trimming or lowercasing.
			sValue = String.Join(" ", argsArray, 1, argsArray.Length - 1);
			char[] arrSep = new char[2] { '/', '-' };
			argsArray = sValue.Split(arrSep);
			foreach (string s in argsArray)
			{
				if (s.Length == 0) continue;
				int index;
				index = s.IndexOf(' ');
				key = s;
				sValue = "";
				if (index != -1)
				{
					key = s.Substring(0, index).Trim().ToLower();
					sValue = s.Substring(index).Trim().ToLower();
				}
				htRes.Add(key, sValue);
			}
			return htRes;
		}

		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				AcquireMutex();
				if (m_Mutex != null)
				{
					Trace.WriteLine("GalvaZa is starting");
					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);
					DownloaderForm dlg = new DownloaderForm();
					Hashtable cmdArgs = GetCommandLineParams();
					foreach (DictionaryEntry argument in cmdArgs)
					{
						// Keys are compared ignoring case and unknown keys are ignored. The
						// install value was already lowercased by GetCommandLineParams, then split
						// on ';'.
						if (String.Compare(Convert.ToString(argument.Key),"restart",true) == 0)
							dlg.m_bRestarted = true;
						else if (String.Compare(Convert.ToString(argument.Key), "check", true) == 0)
							dlg.CheckAvailableUpdates = true;
						else if (String.Compare(Convert.ToString(argument.Key), "wait", true) == 0)
							dlg.WaitForEnd = true;
						else if (String.Compare(Convert.ToString(argument.Key), "checkQuiet", true) == 0)
							dlg.CheckAvailableUpdatesQuiet = true;
						else if (String.Compare(Convert.ToString(argument.Key), "install", true) == 0)
							dlg.InstalledApps = Convert.ToString(argument.Value).Split(new char[]{';'});
					}
					Application.Run(dlg);
					// The mutex must be released before the relaunch, or the new process's
					// AcquireMutex would fail and it would exit at once.
					ReleaseMutex();
					if (m_NeedElevatedRestart)
					{
						Trace.WriteLine("GalvaZa is restarting...");
						ProcessStartInfo startInfo = new ProcessStartInfo();
						Assembly assemb = Assembly.GetExecutingAssembly();
						startInfo.UseShellExecute = true;
						startInfo.FileName = assemb.Location;
						// With UseShellExecute, the "runas" verb asks Windows to start the process
						// elevated.
						startInfo.Verb = "runas";
						startInfo.ErrorDialog = true;
						startInfo.Arguments = "/restart ";
						if (dlg.InstalledApps!=null)
						{
							// Rejoining with ';' reproduces the /install format that
							// GetCommandLineParams and the loop above parse.
							startInfo.Arguments += "/install " + String.Join(";", dlg.InstalledApps);
						}
						try
						{
							Process prc = Process.Start(startInfo);
							// With WaitForEnd, this process blocks and exits with the child's exit
							// code. Otherwise it falls through to the exit checks below.
							if (dlg.WaitForEnd)
							{
								prc.WaitForExit();
								Trace.WriteLine("GalvaZa is restarting done.");
								Environment.Exit(prc.ExitCode);
							}
							else
							{
								Trace.WriteLine("GalvaZa is restarting done.");
							}
						}
						catch (Exception e)
						{
							Trace.WriteLine(e.Message);
							// Any failure to start the child, such as a declined elevation prompt,
							// ends the process with -1.
							Environment.Exit(-1);
						}
					}
					// Exit codes are checked in this order: 1 when updates are available, then the
					// processor's error code, else 0.
					if (dlg.IsAvailableUpdates)
					{
						Environment.Exit(1);
					}
					if (dlg.m_processor != null)
					{
						if (dlg.m_processor.ErrorInfo!=null)
						   Environment.Exit(dlg.m_processor.ErrorInfo.ProcessExitCode);
					}
					Environment.Exit(0);
				}
				else
				{
					Trace.WriteLine("GalvaZa cannot start, other instance is running.");
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("An error has occurred: " + ex.Message);
			}
		}

		private static void AcquireMutex()
		{
			try
			{
				// The "Global\" prefix makes the name shared across sessions. Creating it with
				// initial ownership and then waiting zero milliseconds succeeds only when no other
				// process holds it.
				m_Mutex = new Mutex(true, "Global\\GalvaZa");
				if (!m_Mutex.WaitOne(0, false))
				{
					m_Mutex.Close();
					m_Mutex = null;
				}
			}
			catch
			{
				// Any exception while creating or waiting leaves m_Mutex null, so Main treats it
				// as another instance running.
				m_Mutex = null;
			}
		}

		private static void ReleaseMutex()
		{
			if (m_Mutex != null)
			{
				m_Mutex.Close();
				// Clearing the field makes a second call do nothing.
				m_Mutex = null;
			}
		}

		public static void SetNeedElevatedRestart()
		{
			m_NeedElevatedRestart = true;
		}
	}
}
