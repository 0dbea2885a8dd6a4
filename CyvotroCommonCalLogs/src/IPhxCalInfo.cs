/*
 * Settable record of a Phx unit's last calibration: name, date, port and id.
 */
using System;

namespace Cyvotro.Common.CalLogs
{
    public interface IPhxCalInfo
    {
        string PhxName { get; set; }
        DateTime LastCalDate { get; set; }
        int PortNumber { get; set; }
        int LastCalId { get; set; }
    }
}
