/*
 * Diagnostic alert contract that inherits INotifyPropertyChanged, unlike IActivity, which declares
 * PropertyChanged directly. It carries an area, a severity, a message and an Acknowledged flag.
 */
using System.ComponentModel;

namespace Cyvotro.Common.CalLogs
{
    public interface IPhxDiagnosticAlert : INotifyPropertyChanged
    {
        DiagnosticAreaEnum DiagnosticArea { get; set; }

        string PhxId { get; set; }

        System.DateTime CreatedAt { get; set; }

        AlertTypeEnum AlertType { get; set; }

        string Message { get; set; }

        bool Acknowledged { get; set; }

        int? DiagnosticAlertId { get; set; }

        System.DateTime? DiagnosticAlertTime { get; set; }

    }
}
