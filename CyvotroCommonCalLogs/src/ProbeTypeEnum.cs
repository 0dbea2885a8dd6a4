/*
 * Two probe types; Standard is zero and therefore the default value.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum ProbeTypeEnum
    {
        Standard,
        Extension
    }
}
