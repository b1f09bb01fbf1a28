using System;

namespace GalvaZa
{
    /// <summary>
    /// Summary description for Descriptor.
    /// </summary>
    class GXSoftwareDescriptor
    {
        // Software name.
        public string Name = "";
        // Software version.
        public string Version = "";
        /// <summary>
        /// GetInstalledSoftware passes the product code parsed without its braces.
        /// </summary>
        public Guid Guid = Guid.Empty;

        /// <summary>
        /// name may be null when the entry has no DisplayName.
        /// </summary>
        public GXSoftwareDescriptor(string name, string version, Guid guid)
        {
            Name = name;
            Version = version;
            Guid = guid;
        }
    }
}
