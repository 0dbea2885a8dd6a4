namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// User name and password, sent to list the databases a user may sign in to.
    /// </summary>
    public class Credentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
