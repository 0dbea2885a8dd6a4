/*
 * Areas that an alert's DiagnosticArea can name, numbered from zero in the order listed.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum DiagnosticAreaEnum
    {
        H2,
        Battery,
        Lph2,
        Ppl,
        ProbeFlow,
        Ignition,
        Hunt,
        H2Usage,
    }
}
