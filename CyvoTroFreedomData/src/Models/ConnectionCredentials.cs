using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ConnectionCredentials: how a connection signs in to the service. Password is
    /// plain here; the table keeps it encrypted, in column EncryptedPassword.
    /// </summary>
    public class ConnectionCredentials
    {
        public Guid Id { get; set; }
        public Guid ConnectionId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string MsalToken { get; set; }
        public DateTime? MsalTokenExpiration { get; set; }
    }
}
