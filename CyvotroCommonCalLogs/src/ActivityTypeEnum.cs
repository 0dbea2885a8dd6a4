/*
 * Kinds of activity; CalibrationAttempt and DriftTest are aliases with the same values as Cal and
 * Drift.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum ActivityTypeEnum
    {
        Seed,
        Cal,
        PreCal,
        Drift,
        Diagnostic,
        CalibrationAttempt = Cal,
        DriftTest = Drift
    }
}
