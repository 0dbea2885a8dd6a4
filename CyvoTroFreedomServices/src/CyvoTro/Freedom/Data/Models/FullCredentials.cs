namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Password sign-in to one database.
    /// </summary>
    public class FullCredentials
    {
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
