/*
 * Keeps an ordered list of update work items and persists it as XML. The file has a WorkItems root
 * with an updated timestamp, WorkItem elements, and Resource children for each item's extra files.
 * A list is built from an UpdateList or loaded from disk, pruned by the filter methods and written
 * back with SaveWorkList. m_path and m_updated track the file the list was last loaded from or
 * saved to.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

using Bits;

namespace GalvaZa
{
	class WorkList
	{
		public List<WorkItem> List { get { return m_list; } }
		public DateTime LastUpdated { get { return m_updated; } }
		public string Path { get { return m_path; } }

		/// <summary>
		/// An empty list counts as finished; the loop stops at the first item not Finished.
		/// </summary>
		public bool IsFinished()
		{
			bool bFinished = true;
			foreach(WorkItem item in m_list)
			{
				if (item.Status!=WorkStatus.Finished)
				{
					bFinished = false;
					break;
				}
			}
			return bFinished;
		}

		/// <summary>
		/// Returns false when there is no path, the file is missing or deletion throws. The
		/// in-memory state is reset only after the file is gone.
		/// </summary>
		public bool Delete()
		{
			bool bResult = false;
			if ((!String.IsNullOrEmpty(m_path))&&(File.Exists(m_path)))
			{
				try
				{
					File.Delete(m_path);
					m_list.Clear();
					m_updated = DateTime.MinValue;
					m_path = String.Empty;
					bResult = true;
				}
				catch
				{
					bResult = false;
				}
			}
			return bResult;
		}

		/// <summary>
		/// Removes every item before the first one with the same Guid and keeps the match. For
		/// [A,B,C] and C, the list becomes [C]. With no match it returns false and the list is
		/// unchanged.
		/// </summary>
		public bool DeletePreviousWorkItems(WorkItem item)
		{
			bool bResult = false;
			for (int i = 0;i <m_list.Count ; i++)
			{
				WorkItem workitem = m_list[i];
				if (workitem.Guid.CompareTo(item.Guid)==0)
				{
					if (i>0)
					    m_list.RemoveRange(0,i);
					bResult = true;
					break;
				}
			}
			return bResult;
		}

		/// <summary>
		/// Path and state are reset before reading, so m_path keeps the file name even when the
		/// file is missing. After a failure the list may hold the items read before the error. Any
		/// exception makes the result false.
		/// </summary>
		public bool LoadWorkList(string file)
		{
			bool bResult = true;
			m_path = file;
			m_updated = DateTime.MinValue;
			m_list.Clear();
			XmlReader reader = null;
			try
			{
				if (!File.Exists(file))
				{
					return false;
				}

				reader = XmlReader.Create(file);

				while (reader.Read())
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "WorkItems":
								{
									if (reader.HasAttributes)
									{
										while (reader.MoveToNextAttribute())
										{
											if (reader.Name == "updated")
											{
												// Parsed with the invariant format that SaveWorkList
												// writes.
												m_updated = DateTime.Parse(reader.Value,DateTimeFormatInfo.InvariantInfo);
											}
										}
									}
									else
									{
										// Root and item elements without attributes are rejected;
										// the exception is caught below and yields false.
										throw new Exception("Invalid format");
									}
								}
								break;
							case "WorkItem":
								{
									WorkItem wi = new WorkItem();
									// Attributes missing from the element keep WorkItem's
									// defaults. An unknown status name makes Enum.Parse throw and
									// fails the whole load.
									if (reader.HasAttributes)
									{
										while (reader.MoveToNextAttribute())
										{
											if (reader.Name == "guid")
											{
												wi.Guid = new Guid(reader.Value);
											}
											else if (reader.Name == "applicationName")
											{
												wi.ApplicationName = reader.Value;
											}
											else if (reader.Name == "applicationGuid")
											{
												wi.ApplicationGuid = new Guid(reader.Value);
											}
											else if (reader.Name == "fromVersion")
											{
												wi.FromVersion = reader.Value;
											}
											else if (reader.Name == "toVersion")
											{
												wi.ToVersion = reader.Value;
											}
											else if (reader.Name == "status")
											{
												wi.Status = (WorkStatus)Enum.Parse(typeof(WorkStatus),reader.Value);
											}
											else if (reader.Name == "url")
											{
												wi.UpdateFile.Url = reader.Value;
											}
											else if (reader.Name == "file")
											{
												wi.UpdateFile.FileName = reader.Value;
											}
											else if (reader.Name == "jobGuid")
											{
												// SaveWorkList writes Guid.Empty as an empty string;
												// new Guid("") would throw, hence the special case.
												if (String.IsNullOrEmpty(reader.Value))
												{
													wi.UpdateFile.JobGuid = Guid.Empty;
												}
												else
												{
													wi.UpdateFile.JobGuid = new Guid(reader.Value);
												}
											}
											else if (reader.Name == "updateStatus")
											{
												wi.UpdateFile.Status = (WorkStatus)Enum.Parse(typeof(WorkStatus), reader.Value);
											}
										}
										m_list.Add(wi);
									}
									else
									{
										throw new Exception("Invalid format");
									}
								}
								break;
							case "Resource":
								{
									UpdateFileInfo fileInfo = new UpdateFileInfo();
									if (reader.HasAttributes)
									{
										while (reader.MoveToNextAttribute())
										{
											if (reader.Name == "url")
											{
												fileInfo.Url = reader.Value;
											}
											else if (reader.Name == "file")
											{
												fileInfo.FileName = reader.Value;
											}
											else if (reader.Name == "jobGuid")
											{
												if (String.IsNullOrEmpty(reader.Value))
												{
													fileInfo.JobGuid = Guid.Empty;
												}
												else
												{
													fileInfo.JobGuid = new Guid(reader.Value);
												}
											}
											else if (reader.Name == "status")
											{
												fileInfo.Status = (WorkStatus)Enum.Parse(typeof(WorkStatus), reader.Value);
											}
										}
										// A Resource attaches to the most recently read WorkItem,
										// so element order matters. A Resource before any WorkItem
										// indexes -1, throws and fails the load.
										m_list[m_list.Count - 1].UpdateResourceFiles.Add(fileInfo);
									}
									else
									{
										throw new Exception("Invalid format");
									}
								}
								break;
						}
					}
				}
			}
			catch
			{
				bResult = false;
			}
			finally
			{
				// reader is still null when the method returns early for a missing file.
				if (reader!=null)
				    reader.Close();
			}
			return bResult;
		}

		/// <summary>
		/// Writes the same schema LoadWorkList reads and stamps m_updated with the current time.
		/// Writer exceptions propagate to the caller. m_path changes only after writing completes.
		/// </summary>
		public bool SaveWorkList(string file)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			XmlWriter writer = XmlWriter.Create(file,settings);
			try
			{
				writer.WriteStartElement("WorkItems");
				m_updated = DateTime.Now;
				writer.WriteAttributeString("updated",m_updated.ToString(DateTimeFormatInfo.InvariantInfo));
				foreach(WorkItem item in m_list)
				{
					writer.WriteStartElement("WorkItem");
					writer.WriteAttributeString("guid",item.Guid.ToString());
					writer.WriteAttributeString("applicationName", item.ApplicationName);
					writer.WriteAttributeString("applicationGuid", item.ApplicationGuid.ToString());
					writer.WriteAttributeString("fromVersion", item.FromVersion);
					writer.WriteAttributeString("toVersion", item.ToVersion);
					writer.WriteAttributeString("status", item.Status.ToString());
					writer.WriteAttributeString("url", item.UpdateFile.Url);
					writer.WriteAttributeString("file", item.UpdateFile.FileName);
					if (item.UpdateFile.JobGuid.CompareTo(Guid.Empty) == 0)
					{
						writer.WriteAttributeString("jobGuid", "");
					}
					else
					{
						writer.WriteAttributeString("jobGuid", item.UpdateFile.JobGuid.ToString());
					}
					writer.WriteAttributeString("updateStatus", item.UpdateFile.Status.ToString());
					foreach (UpdateFileInfo fileInfo in item.UpdateResourceFiles)
					{
						writer.WriteStartElement("Resource");
						writer.WriteAttributeString("url", fileInfo.Url);
						writer.WriteAttributeString("file", fileInfo.FileName);
						if (fileInfo.JobGuid.CompareTo(Guid.Empty) == 0)
						{
							writer.WriteAttributeString("jobGuid", "");
						}
						else
						{
							writer.WriteAttributeString("jobGuid", fileInfo.JobGuid.ToString());
						}
						writer.WriteAttributeString("status", fileInfo.Status.ToString());
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			finally
			{
				writer.Close();
			}
			m_path = file;
			return true;
		}

		/// <summary>
		/// Items are looked up by their own Guid. An item is removed if it is absent or its
		/// ToVersion differs from the descriptor's Version by exact string comparison. i-- makes
		/// the index that now holds the next item get checked.
		/// </summary>
		public void FilterByAppGuidAndVersion(Dictionary<Guid,GXSoftwareDescriptor> installedApps)
		{
			for (int i = 0; i < m_list.Count; i++)
			{
				WorkItem item = m_list[i];
				GXSoftwareDescriptor softw = null;
				if (installedApps.TryGetValue(item.Guid,out softw))
				{
					if (item.ToVersion!=softw.Version)
					{
						m_list.RemoveAt(i--);
					}
				}
				else
				{
					m_list.RemoveAt(i--);
				}
			}
		}

		/// <summary>
		/// Groups items by ApplicationGuid and keeps at most one per application. It first drops
		/// items whose non-empty FromVersion differs from the installed version, then keeps the
		/// highest ToVersion. The rebuilt list follows the dictionary's enumeration order, and
		/// groups left empty disappear.
		/// </summary>
		public void FilterObsoleVersions()
		{
			InstallerHelper hlp = new InstallerHelper();

			Dictionary<Guid, List<WorkItem>> indexedItems = new Dictionary<Guid, List<WorkItem>>();
			List<WorkItem> workitems = null;
			foreach(WorkItem item in m_list)
			{
				if (indexedItems.TryGetValue(item.ApplicationGuid, out workitems))
				{
					workitems.Add(item);
				}
				else
				{
					workitems = new List<WorkItem>();
					workitems.Add(item);
					indexedItems.Add(item.ApplicationGuid, workitems);
				}
			}
			m_list.Clear();

			foreach (Guid guid in indexedItems.Keys)
			{
				workitems = indexedItems[guid];
				string currentVersion = hlp.GetCurrentVersion(guid);
				for (int i = 0; i < workitems.Count; i++)
				{
					WorkItem item = workitems[i];
					if ((item.FromVersion!=String.Empty)&&(currentVersion != item.FromVersion))
					{
						workitems.RemoveAt(i--);
					}
				}
				if (workitems.Count>=2)
				{
					// Sorts ascending by up to four numeric ToVersion parts, reading only as many
					// parts as the shorter version has; unread or non-numeric parts count as 0.
					// "2.1" vs "2.0.5" gives [2,1,0,0] vs [2,0,0,0], so w1 is greater. On a tie,
					// an item with a FromVersion sorts after one without.
					workitems.Sort(delegate(WorkItem w1, WorkItem w2)
					{
						string[] v1 = w1.ToVersion.Split(new char[] { '.', ',' });
						string[] v2 = w2.ToVersion.Split(new char[] { '.', ',' });
						int[] iv1 = new int[4] { 0, 0, 0, 0 };
						int[] iv2 = new int[4] { 0, 0, 0, 0 };
						int num;
						for (int i = 0; i < ((v1.Length > v2.Length) ? v2.Length : v1.Length); i++)
						{
							if (((!String.IsNullOrEmpty(v1[i])) && (Int32.TryParse(v1[i], out num))) && (i < 4)) iv1[i] = num;
							if ((!String.IsNullOrEmpty(v2[i])) && (Int32.TryParse(v2[i], out num)) && (i < 4)) iv2[i] = num;
						}
						for (int i = 0; i < 4; i++)
						{
							if (iv1[i] != iv2[i])
							{
								return Comparer<int>.Default.Compare(iv1[i], iv2[i]);
							}
						}
						if ((w1.FromVersion != String.Empty) && (w2.FromVersion == String.Empty))
						{
							return 1;
						}
						else if ((w2.FromVersion != String.Empty) && (w1.FromVersion == String.Empty))
						{
							return -1;
						}
						else
						{
							return 0;
						}
					});
					// After the ascending sort, only the last item survives. List.Sort is not
					// stable, so which of several equal items is kept is unspecified.
					workitems.RemoveRange(0, workitems.Count - 1);
					m_list.AddRange(workitems);
				}
				else if (workitems.Count == 1)
				{
					m_list.AddRange(workitems);
				}
			}
			return;
		}
		/// <summary>
		/// MinValue means the list has not been loaded or saved since creation or Delete.
		/// </summary>
		private DateTime m_updated = DateTime.MinValue;
		private List<WorkItem> m_list = new List<WorkItem>();
		/// <summary>
		/// Null until a load or save, and empty after Delete.
		/// </summary>
		private string m_path;

		/// <summary>
		/// New items start as NotLoaded. Each local file name is the last segment of its URL, so
		/// ".../pkg/setup.msi" gives "setup.msi".
		/// </summary>
		public static WorkItem CreateWorkItemFromUpdateItem(UpdateItem update)
		{
			WorkItem wi = new WorkItem();
			wi.Status = WorkStatus.NotLoaded;
			wi.ApplicationName = update.ApplicationName;
			wi.ApplicationGuid = update.ApplicationGuid;
			wi.Guid = update.Guid;
			wi.FromVersion = update.FromVersion;
			wi.ToVersion = update.ToVersion;
			wi.UpdateFile.Url = update.UpdateUrl;
			wi.UpdateFile.FileName = System.IO.Path.GetFileName(update.UpdateUrl);
			foreach (String url in update.UpdateResourceUrls)
			{
				wi.UpdateResourceFiles.Add(new UpdateFileInfo(url, System.IO.Path.GetFileName(url)));
			}
			return wi;
		}

		/// <summary>
		/// Builds one work item per update in list order. The result has no path until it is saved.
		/// </summary>
		public static WorkList CreateFromUpdateList(UpdateList updates)
		{
			WorkList wl = new WorkList();
			WorkItem item;
			foreach(UpdateItem update in updates.List)
			{
				item = CreateWorkItemFromUpdateItem(update);
				wl.List.Add(item);
			}
			return wl;
		}
	
	}
}
