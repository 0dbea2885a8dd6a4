/*
 * Contract for one activity of an ActivityTypeEnum kind, holding its IActivityResult entries and
 * IPhxDiagnosticAlert items, with nullable ids and a nullable Pass flag; it declares
 * PropertyChanged itself rather than inheriting INotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Cyvotro.Common.CalLogs
{
    public interface IActivity
    {
        int? ActivityId { get; set; }
        int? SettingsId { get; set; }
        ActivityTypeEnum ActivityType { get; set; }
        DateTime ActivityTime { get; set; }
        int? DeviceId { get; set; }
        float? H2 { get; set; }
        int? DevicePort { get; set; }
        int? DriftParentActivityId { get; set; }
        bool? Pass { get; set; }
        IList<IActivityResult> ActivityResults { get; set; }
        IList<IPhxDiagnosticAlert> DiagnosticAlerts { get; set; }

        event PropertyChangedEventHandler PropertyChanged;
    }
}
