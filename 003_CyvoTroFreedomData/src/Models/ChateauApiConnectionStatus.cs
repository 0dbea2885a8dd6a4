namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Outcome of checking a connection to the API.
    /// </summary>
    public enum ChateauApiConnectionStatus
    {
        Valid,
        Invalid,
        Unauthorized,
    }
}
