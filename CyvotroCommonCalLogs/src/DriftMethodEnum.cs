/*
 * Two drift methods; Standard is zero and so is the default value.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum DriftMethodEnum
    {
        Standard,
        VVa
    }
}
