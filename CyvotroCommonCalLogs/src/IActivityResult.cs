/*
 * One result within an activity, linked back by ActivityId and naming its cylinder, device and
 * their ports plus a ppm reading. ActivityResultEndTime is nullable while the start time is not.
 * SecondsToAchieveResult and PpmDrift are get-only, so implementers must derive them.
 */
using System;
using System.ComponentModel;

namespace Cyvotro.Common.CalLogs
{
    public interface IActivityResult
    {
        int ActivityResultId { get; set; }
        int ActivityId { get; set; }
        DateTime ActivityResultStartTime { get; set; }
        DateTime? ActivityResultEndTime { get; set; }
        int CylinderId { get; set; }
        int ActivityCylinderPort { get; set; }
        int DeviceId { get; set; }
        int ActivityDevicePort { get; set; }
        decimal ActivityResultPpm { get; set; }
        int? DriftParentResultId { get; set; }
        bool? Pass { get; set; }

        event PropertyChangedEventHandler PropertyChanged;

        decimal? SecondsToAchieveResult { get; }
        decimal? PpmDrift { get; }
    }
}
