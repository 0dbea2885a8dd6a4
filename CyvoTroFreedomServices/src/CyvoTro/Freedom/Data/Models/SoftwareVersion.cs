using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// A version as the server reports it.
    /// </summary>
    public class SoftwareVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }

        public Version ToVersion()
        {
            return new Version(Major, Minor, Build, Revision);
        }
    }
}
