/*
 * Technician record with a nullable retirement time; any implementing class's inherited
 * object.ToString satisfies the declared ToString, even without an override.
 */
using System;
using System.ComponentModel;

namespace Cyvotro.Common.CalLogs
{
    public interface ITechnician
    {
        int TechnicianId { get; set; }
        string TechnicianName { get; set; }
        DateTime TechnicianCreatedDateTime { get; set; }
        DateTime? TechnicianRetiredDateTime { get; set; }

        string ToString();

        event PropertyChangedEventHandler PropertyChanged;
    }
}
