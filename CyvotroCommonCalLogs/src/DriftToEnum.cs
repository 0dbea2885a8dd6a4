/*
 * Three drift targets; Both is its own value, not a combination of flags.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum DriftToEnum
    {
        CylinderPpm,
        CalibrationPpm,
        Both
    }
}
