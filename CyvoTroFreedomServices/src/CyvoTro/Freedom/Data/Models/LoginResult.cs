using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Answer of the sign-in and refresh calls: the bearer token, when it expires, the refresh
    /// token and the database it is for.
    /// </summary>
    public class LoginResult
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset Expiration { get; set; }
        public DatabaseInfo Database { get; set; }
    }
}
