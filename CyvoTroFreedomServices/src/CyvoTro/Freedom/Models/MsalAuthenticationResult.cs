/*
 * Holds a username, an access token and the time that token expires.
 */
using System;

namespace CyvoTro.Freedom.Models
{
    public class MsalAuthenticationResult
    {
        public string Username { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset Expires { get; set; }
    }
}
