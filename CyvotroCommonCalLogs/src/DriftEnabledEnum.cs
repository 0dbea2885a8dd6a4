/*
 * Four drift-enable settings; No is zero, so a default value means No.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum DriftEnabledEnum
    {
        No,
        Noon,
        EOD,
        NoonAndEOD
    }
}
