/*
 * Runs the check-in sync step. It shows its two child steps under itself, runs preparation and
 * then backup, closes the database connection, hashes the closed file and asks the service to
 * upload it for the current technician. It then uploads each log file. A failure of either child
 * or of the upload throws into a single handler that records the error on this step. In every
 * case, the connection is reopened at the end when the provider returns no mobile database.
 */
#region

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;

#endregion

namespace CyvoTro.Freedom.ViewModels.Sync
{
    /// <summary>
    /// Check-in: prepares and backs up the selected database (child steps), uploads it for the
    /// current technician under its check-out id, then uploads the log files.
    /// </summary>
    class SyncUpMainStepViewModel : AbstractSyncStepViewModel
    {
        private readonly PrepareDatabaseForUploadSyncStepViewModel _prepareStep;
        private readonly BackupDeviceSyncStepViewModel _backupStep;
        private readonly IChateauWebApiClient _client;
        private readonly IConnectionManager _connectionManager;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IFileManager _fileManager;
        private readonly FreedomContext _freedomContext;
        private readonly ILoggingService _loggingService;

        public SyncUpMainStepViewModel(PrepareDatabaseForUploadSyncStepViewModel prepareStep, BackupDeviceSyncStepViewModel backupStep,
            IChateauWebApiClient client, IConnectionManager connectionManager, IDatabaseProvider databaseProvider, IFileManager fileManager,
            FreedomContext freedomContext, ILoggingService loggingService) : base(AppResources.CheckIn, false)
        {
            _prepareStep = prepareStep;
            _backupStep = backupStep;
            _client = client;
            _connectionManager = connectionManager;
            _databaseProvider = databaseProvider;
            _fileManager = fileManager;
            _freedomContext = freedomContext;
            _loggingService = loggingService;
        }

        protected override async Task<bool> DoRun(CancellationToken token)
        {
            // Each child goes right below this step, so the later one is inserted first.
            InsertChildAction?.Invoke(this, _backupStep);
            InsertChildAction?.Invoke(this, _prepareStep);
            try
            {
                // Short-circuits: a failed preparation skips the backup, and either failure throws
                // so that the catch marks the step as errored.
                if (!await _prepareStep.Run(token) || !await _backupStep.Run(token))
                {
                    throw new InvalidOperationException(AppResources.Failed);
                }

                // Read before the connection is terminated below.
                var database = _connectionManager.CurrentConnectionSetting.SelectedDatabase;
                Status = AppResources.Sync;
                // The file is hashed closed, as it is uploaded: SHA-1 as 40 hex characters.
                await _connectionManager.TerminateConnectionAsync();
                byte[] hash;
                using (var file = _fileManager.OpenRead(database.Path))
                using (var sha1 = SHA1.Create())
                {
                    // The digest is sent as the ASCII bytes of its lowercase hex text, which is 40
                    // bytes, not the 20 raw digest bytes.
                    hash = Encoding.ASCII.GetBytes(Convert.ToHexString(sha1.ComputeHash(file)).ToLowerInvariant());
                }

                // A database with no check-out id is uploaded under Guid.Empty, and a null reply
                // from the service counts as a failure.
                if (await _client.UploadDatabaseAsync(_freedomContext.CurrentTech.Id, database.CheckedOutId ?? Guid.Empty, hash) == null)
                {
                    throw new InvalidOperationException(AppResources.Failed);
                }

                // The database is checked in once uploaded; a log that does not upload is only logged.
                foreach (var logFile in Directory.GetFiles(_fileManager.LogDirectory))
                {
                    // Only files directly in the log directory are taken; subdirectories are not
                    // searched.
                    try
                    {
                        await _client.UploadLog(database.Name, logFile);
                    }
                    catch (Exception ex)
                    {
                        _loggingService.Error("Problem uploading log " + logFile, ex);
                    }
                }

                Status = AppResources.Complete;
                State = SyncStepState.Done;
                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes the step's status; when a child step fails, this
                // is the localized Failed text.
                _loggingService.Error(ex);
                Status = ex.Message;
                State = SyncStepState.Error;
            }
            finally
            {
                // Runs on success and on failure alike, including a failure that happens before
                // the connection was terminated.
                if (_databaseProvider.GetMobileDatabase() == null)
                {
                    _connectionManager.Reconnect();
                }
            }

            // Reached only through the catch block.
            return false;
        }
    }
}
