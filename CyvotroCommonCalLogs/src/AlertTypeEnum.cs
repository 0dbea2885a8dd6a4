/*
 * Two alert severities: Warning is zero, and so the default, and Error is one.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum AlertTypeEnum
    {
        Warning,
        Error,
    }
}
