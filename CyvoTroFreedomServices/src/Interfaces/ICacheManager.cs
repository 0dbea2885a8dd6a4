/*
 * Lets callers start an asynchronous cache refresh and see whether one is running.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface ICacheManager
    {
        bool IsRefreshing { get; }
        Task RefreshCacheAsync();
    }
}
