/*
 * Contract that asynchronously supplies the version as a string.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IVersionService
    {
        Task<string> GetVersionAsync();
    }
}
