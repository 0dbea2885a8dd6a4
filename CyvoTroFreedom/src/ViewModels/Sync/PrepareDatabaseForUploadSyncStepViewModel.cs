/*
 * Removes unmodified parts from the mobile database as one child step of the sync, and reports
 * progress through Status and State. The base Run calls DoRun on a worker thread. On success DoRun
 * returns true. On any exception it marks the step Error, logs it, shows the message as Status and
 * returns false.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Resources;
using Prism.Commands;
using CyvoTro.Freedom.Data;
using Cyvotro.Common.Services;

#endregion

namespace CyvoTro.Freedom.ViewModels.Sync
{
    /// <summary>
    /// Removes parts that were not modified from the mobile database before upload.
    /// </summary>
    class PrepareDatabaseForUploadSyncStepViewModel : AbstractSyncStepViewModel
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly ILoggingService _loggingService;

        public PrepareDatabaseForUploadSyncStepViewModel(IDatabaseProvider databaseProvider, ILoggingService loggingService) : base(AppResources.PreparingDbForUpload, true)
        {
            _databaseProvider = databaseProvider;
            _loggingService = loggingService;

        }

        protected override async Task<bool> DoRun(CancellationToken token)
        {
            try
            {
                State = SyncStepState.Running;
                Status = AppResources.RemovingUnmodifiedPartsFromDatabase;
                // Status and State change to Complete and Done only after the cleanup task has
                // finished.
                await _databaseProvider.GetMobileDatabase().CleanupDatabaseForSyncUp();
                Status = AppResources.Complete;
                State = SyncStepState.Done;
                return true;
            }
            catch (Exception ex)
            {
                State = SyncStepState.Error;
                _loggingService.Error(ex);
                Status = ex.Message;
            }

            // Reached only through the catch block, because the success path has already returned.
            return false;
        }
    }
}
