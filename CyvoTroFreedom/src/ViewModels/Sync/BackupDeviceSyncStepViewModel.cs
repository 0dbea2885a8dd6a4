/*
 * Sync step that triggers a device backup through the backup service and always finishes as Done
 * with a true result.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Resources;
using Prism.Commands;

#endregion

namespace CyvoTro.Freedom.ViewModels.Sync
{
    class BackupDeviceSyncStepViewModel : AbstractSyncStepViewModel
    {
        private readonly IBackupService _backupService;

        public BackupDeviceSyncStepViewModel(IBackupService backupService) : base(AppResources.BackingUpDevice, true)
        {
            _backupService = backupService;
        }

        protected override async Task<bool> DoRun(CancellationToken token)
        {
            try
            {
                Status = AppResources.BackingUpDevice;
                await _backupService.SyncBackupAsync();
            }
            catch (Exception e)
            {
                // We just don't back up in case of an error
            }

            // Reached after success and after any caught exception alike, so this step never fails
            // the sync run.
            Status = AppResources.Complete;
            State = SyncStepState.Done;

            return true;
        }
    }
}
