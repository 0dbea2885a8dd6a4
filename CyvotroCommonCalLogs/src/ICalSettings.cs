/*
 * Declares the calibration settings record as an interface whose members are all read-write
 * properties, so anything that implements it must let callers both read and change every value.
 * Most of the values are whole numbers. The drift delta, the flow range bounds and the pre-purge
 * time are doubles, hunting is a bool and the site is a string. The drift mode, drift method,
 * drift target and logging verbosity each use their own enum type. No units or ranges are declared
 * here.
 */
namespace Cyvotro.Common.CalLogs
{
    /// <summary>
    /// Calibration settings kept on an analyzer (see <see cref="CalSettings"/>).
    /// </summary>
    public interface ICalSettings
    {
        int SettingsId { get; set; }

        double DriftDelta { get; set; }

        int TimeForStabilization { get; set; }

        bool EnableHunting { get; set; }

        double FlowRangeMax { get; set; }

        double FlowRangeMin { get; set; }

        int HydrogenPressure { get; set; }

        int WarmUpTime { get; set; }

        int DelayBeforeCal { get; set; }

        int PostCalPurge { get; set; }

        int GasTimeOut { get; set; }

        int ConfirmationPos { get; set; }

        int ConfirmationNeg { get; set; }

        double PrePurgeTime { get; set; }

        int MaxResponseTimeDaily { get; set; }

        int MaxResponseTimePrecision { get; set; }

        DriftEnabledEnum DriftEnabled { get; set; }

        int DriftPos { get; set; }

        int DriftNeg { get; set; }

        DriftMethodEnum DriftMethod { get; set; }

        string SiteId { get; set; }

        DriftToEnum DriftTo { get; set; }

        VerbosityLevelFlags LoggingVerbosityLevel { get; set; }
    }
}
