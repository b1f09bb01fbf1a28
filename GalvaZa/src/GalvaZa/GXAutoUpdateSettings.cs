namespace GalvaZa
{
    /// <summary>
    /// The fields start empty, but GetSettings can set them to null when a registry value is
    /// missing.
    /// </summary>
    class GXAutoUpdateSettings
    {
        /// <summary>
        /// Update url.
        /// </summary>
        public string UpdateUrl = string.Empty;
        /// <summary>
        /// Update list name.
        /// </summary>
        public string UpdateListName = string.Empty;
    }
}
