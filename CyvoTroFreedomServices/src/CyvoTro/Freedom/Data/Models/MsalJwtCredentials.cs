namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Microsoft sign-in to one database, carrying the MSAL access token.
    /// </summary>
    public class MsalJwtCredentials
    {
        public string Database { get; set; }
        public string AccessToken { get; set; }
    }
}
