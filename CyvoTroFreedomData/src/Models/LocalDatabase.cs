using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table LocalDatabase: a local copy of one of a connection's databases; Path is its
    /// file, which a check-out downloads over.
    /// </summary>
    public class LocalDatabase
    {
        public Guid Id { get; set; }
        public Guid ConnectionId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public Guid? CheckedOutId { get; set; }
        public bool CheckedOut { get; set; }
        public DateTime CheckOutDate { get; set; }
        public string AccessToken { get; set; }
        public DateTime? AccessTokenExpiration { get; set; }
        public string RefreshToken { get; set; }
    }
}
