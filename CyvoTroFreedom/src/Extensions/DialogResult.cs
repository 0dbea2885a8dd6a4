/*
 * Enumerates the answers a dialog can return, from yes/no to positive/negative.
 */
namespace CyvoTro.Freedom.Extensions
{
    public enum DialogResult
    {
        Yes,
        No,
        Ok,
        Cancel,
        Positive,
        Negative
    }
}
