namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// An entry of the server's map file list.
    /// </summary>
    public class MapFile
    {
    }
}
