/*
 * Reads an XML update feed into a list of update entries and then drops the entries the machine
 * does not need. Load walks the elements in document order. Each Application element sets a name
 * and guid that the Update elements after it inherit. Each Resource element attaches a URL to the
 * most recently added update. FilterByAppGuidAndVersion works on what Load produced and reads
 * InstalledApps, which must be set beforehand to keep first-installation updates. The Guid and
 * name properties derive distinct values from whatever entries remain.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace GalvaZa
{
    class UpdateList
    {
        /// <summary>
        /// Holds entries in feed order; Load clears and refills it, and the filter removes from it
        /// in place.
        /// </summary>
        List<UpdateItem> m_list = new List<UpdateItem>();
        /// <summary>
        /// Names are matched case-insensitively after trimming; when this is null, no entry is kept
        /// as a first installation.
        /// </summary>
        internal string[] InstalledApps;

        public List<UpdateItem> List
        {
            get { return m_list; }
        }

        /// <summary>
        /// Distinct guids in first-seen order; for example, entries for apps A, B, A yield [A, B].
        /// </summary>
        public Guid[] ApplicationGuids
        {
            get
            {
                List<Guid> lstGuids = new List<Guid>();
                foreach (UpdateItem item in m_list)
                {
                    if (!lstGuids.Contains(item.ApplicationGuid))
                    {
                        lstGuids.Add(item.ApplicationGuid);
                    }
                }
                return lstGuids.ToArray();
            }
        }

        /// <summary>
        /// Same de-duplication as ApplicationGuids, but names are compared with ordinary
        /// case-sensitive string equality.
        /// </summary>
        public string[] ApplicationNames
        {
            get
            {
                List<string> lstNames = new List<string>();
                foreach (UpdateItem item in m_list)
                {
                    if (!lstNames.Contains(item.ApplicationName))
                    {
                        lstNames.Add(item.ApplicationName);
                    }
                }
                return lstNames.ToArray();
            }
        }

        /// <summary>
        /// A null or empty url returns false without touching the list. Otherwise the list is
        /// cleared first, so a parse error leaves only the entries read before it.
        /// </summary>
        public bool Load(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return false;
            }
            bool bResult = true;
            m_list.Clear();

            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create(url);
                // These persist across elements, so an Update that appears before any Application
                // gets an empty name and Guid.Empty.
                string AppName = String.Empty;
                Guid AppGuid = Guid.Empty;

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        UpdateItem item;
                        switch (reader.Name)
                        {
                            case "Updates":
                                break;

                            case "Application":
                                // Unknown attributes are ignored; a malformed guid value throws
                                // and makes the whole load return false.
                                if (!reader.HasAttributes)
                                    throw new System.Exception("Invalid format");
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "name")
                                    {
                                        AppName = reader.Value;
                                    }
                                    else if (reader.Name == "guid")
                                    {
                                        AppGuid = new Guid(reader.Value);
                                    }
                                }
                                break;

                            case "Update":
                                // Fresh item per Update element; the application fields come from
                                // the nearest preceding Application element.
                                item = new UpdateItem();
                                item.ApplicationName = AppName;
                                item.ApplicationGuid = AppGuid;

                                if (!reader.HasAttributes)
                                    throw new System.Exception("Invalid format");
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "guid")
                                    {
                                        item.Guid = new Guid(reader.Value);
                                    }
                                    else if (reader.Name == "url")
                                    {
                                        item.UpdateUrl = reader.Value;
                                    }
                                    else if (reader.Name == "fromVersion")
                                    {
                                        item.FromVersion = reader.Value;
                                    }
                                    else if (reader.Name == "toVersion")
                                    {
                                        item.ToVersion = reader.Value;
                                    }
                                }
                                // Guid, url and toVersion are required; fromVersion may be absent
                                // and stays at its default.
                                if (item.Guid.CompareTo(Guid.Empty) == 0 || String.IsNullOrEmpty(item.UpdateUrl) || String.IsNullOrEmpty(item.ToVersion))
                                {
                                    throw new System.Exception("Missing data");
                                }
                                m_list.Add(item);
                                break;

                            case "Resource":
                                if (!reader.HasAttributes)
                                    throw new System.Exception("Invalid format");
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "url")
                                    {
                                        if (String.IsNullOrEmpty(reader.Value))
                                        {
                                            throw new System.Exception("Missing data");
                                        }
                                        // A Resource that appears before any Update indexes
                                        // position -1, which throws, and the load returns false.
                                        m_list[m_list.Count - 1].UpdateResourceUrls.Add(reader.Value);
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch
            {
                // Any failure, whether from XML, Guid parsing or the checks above, is reported
                // only as false.
                bResult = false;
            }
            finally
            {
                // Runs on success and failure alike, so the reader is released even when parsing
                // stops early.
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return bResult;
        }

        public void FilterByAppGuidAndVersion()
        {
            InstallerHelper helper = new InstallerHelper();
            // Removing at index i shifts the next entry into i, so the i-- below makes the loop
            // revisit that slot.
            for (int i = 0; i < m_list.Count; i++)
            {
                bool bKeepUpdateBecauseFirstInstallation = false;
                UpdateItem item = m_list[i];
                // Looked up per entry, so the same application guid is queried once for each of
                // its updates.
                string version = helper.GetCurrentVersion(item.ApplicationGuid);

                if (InstalledApps != null)
                {
                    foreach (string installedApp in InstalledApps)
                    {
                        // A trimmed, case-insensitive name match counts only when no current
                        // version was found; then the update is kept regardless of its version
                        // range.
                        if (String.Compare(installedApp.Trim(), item.ApplicationName.Trim(), true) == 0
                           && String.IsNullOrEmpty(version))
                        {
                            bKeepUpdateBecauseFirstInstallation = true;
                            break;
                        }
                    }
                }
                // Otherwise the entry survives only if VersionHelper.IsUpdateNeeded accepts its
                // from and to versions against the current one.
                if (!bKeepUpdateBecauseFirstInstallation
                   && !VersionHelper.IsUpdateNeeded(item.FromVersion, item.ToVersion, version))
                {
                    m_list.RemoveAt(i--);
                }
            }
        }
    }
}
