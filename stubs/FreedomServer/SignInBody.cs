// Stands in for the back-office server's sign-in request bodies (Credentials, FullCredentials, MsalJwtCredentials, RefreshRequest).
namespace FreedomServer
{
    /// <summary>
    /// The JSON bodies of the v1/login calls; each call reads the fields it needs.
    /// </summary>
    public sealed class SignInBody
    {
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
    }
}
