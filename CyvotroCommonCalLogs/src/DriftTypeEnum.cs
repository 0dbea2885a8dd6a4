/*
 * Two drift kinds, Noon (zero) and EndOfDay (one), with no flags attribute.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum DriftTypeEnum
    {
        Noon,
        EndOfDay
    }
}
