/*
 * Holds one update entry: the GUIDs of the entry and its application, the version range it
 * upgrades from and to, the update's URL and a list of resource URLs.
 */
using System;
using System.Collections.Generic;

namespace GalvaZa
{
    class UpdateItem
    {
        public Guid Guid
        {
            get;
            set;
        }

        public string UpdateUrl
        {
            get;
            set;
        }

        public List<string> UpdateResourceUrls
        {
            get
            {
                return m_resourcesUrls;
            }
            set
            {
                m_resourcesUrls = value;
            }
        }

        public string FromVersion
        {
            get;
            set;
        }

        public string ToVersion
        {
            get;
            set;
        }

        public string ApplicationName
        {
            get;
            set;
        }

        public Guid ApplicationGuid
        {
            get;
            set;
        }

        #region Private fields
        /// <summary>
        /// Starting with an empty list means UpdateResourceUrls is never null unless a caller
        /// assigns null through the setter.
        /// </summary>
        private List<string> m_resourcesUrls = new List<string>();
        #endregion
    }
}
