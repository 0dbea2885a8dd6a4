namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// A database the server offers.
    /// </summary>
    public class DatabaseInfo
    {
        public string Name { get; set; }
    }
}
