/*
 * Plain data holder for a device's name, port number, and the date and id of its last calibration.
 * It has no serialization attributes.
 */
using System;

namespace Cyvotro.Common.CalLogs
{
    public class PhxCalInfo : IPhxCalInfo
    {
        #region Implementation of IPhxCalInfo

        public string PhxName { get; set; }
        public DateTime LastCalDate { get; set; }
        public int PortNumber { get; set; }

        public int LastCalId { get; set; }

        #endregion
    }
}
