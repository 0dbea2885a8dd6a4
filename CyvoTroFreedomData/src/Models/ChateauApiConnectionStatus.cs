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
        ConnectionTimeout,
        // Other names the app uses for the same outcomes.
        Successful = Valid,
        Success = Valid,
        InvalidCredentials = Unauthorized,
        BadUserNamePassword = Unauthorized,
        InvalidUrl = Invalid,
    }
}
