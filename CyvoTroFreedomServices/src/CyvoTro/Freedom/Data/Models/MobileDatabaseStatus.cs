using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// The server's state of a mobile database prepared for a technician.
    /// </summary>
    public class MobileDatabaseStatus
    {
        /// <summary>
        /// The server's id of the database: what status, check-out and download are called with.
        /// </summary>
        public Guid MobileDatabaseId { get; set; }

        /// <summary>
        /// The id of this check-out, kept as LocalDatabase.CheckedOutId and sent with the upload.
        /// </summary>
        public Guid MobileDatabaseDetailsId { get; set; }
    }
}
