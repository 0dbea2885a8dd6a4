/*
 * Backup contract with manual and sync backups that also implements IInstantiateOnStart.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IBackupService : IInstantiateOnStart
    {
        Task ManualBackupAsync();
        Task SyncBackupAsync();
    }
}
