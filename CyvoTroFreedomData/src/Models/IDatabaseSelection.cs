/*
 * Holds the name of a selected database as a string.
 */
namespace CyvoTro.Freedom.Data.Models
{
    public interface IDatabaseSelection
    {
        string Database { get; set; }
    }
}
