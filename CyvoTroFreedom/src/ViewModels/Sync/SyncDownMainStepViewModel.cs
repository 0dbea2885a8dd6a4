/*
 * Each server call takes its database id from the answer before it: the technician request gives
 * the id whose status is read, and the status gives the id checked out and downloaded. The token
 * is checked between calls, so a cancellation ends the step with false and sets no error state.
 * Success sets Status and State after the completion event is published, while any exception is
 * logged and shown as the status. The finally block runs on every path, cancellations included.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using Prism.Events;

#endregion

namespace CyvoTro.Freedom.ViewModels.Sync
{
    /// <summary>
    /// Check-out: requests the selected database for the current technician, reads its status,
    /// checks it out and downloads it over the local copy, which is then reopened.
    /// </summary>
    class SyncDownMainStepViewModel : AbstractSyncStepViewModel
    {
        private readonly IChateauWebApiClient _client;
        private readonly IConnectionManager _connectionManager;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly FreedomContext _freedomContext;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggingService _loggingService;

        public SyncDownMainStepViewModel(IChateauWebApiClient client, IConnectionManager connectionManager, IDatabaseProvider databaseProvider,
            FreedomContext freedomContext, IEventAggregator eventAggregator, ILoggingService loggingService) : base(AppResources.CheckOut, false)
        {
            _client = client;
            _connectionManager = connectionManager;
            _databaseProvider = databaseProvider;
            _freedomContext = freedomContext;
            _eventAggregator = eventAggregator;
            _loggingService = loggingService;
        }

        /// <summary>
        /// The check-out the server granted; its details id is kept as the database's CheckedOutId.
        /// </summary>
        public MobileDatabaseStatus MobileDatabaseStatus { get; private set; }

        protected override async Task<bool> DoRun(CancellationToken token)
        {
            try
            {
                Status = AppResources.Pending;
                var requested = await _client.RequestDatabaseForTechAsync(_freedomContext.CurrentTech.Id);
                if (token.IsCancellationRequested) return false;
                var status = await _client.GetDatabaseStatusAsync(requested.MobileDatabaseId);
                if (token.IsCancellationRequested) return false;
                MobileDatabaseStatus = await _client.CheckoutDatabase(status.MobileDatabaseId);
                // A cancellation here comes after the server has granted the check-out, and
                // MobileDatabaseStatus keeps it.
                if (token.IsCancellationRequested) return false;

                Status = AppResources.Loading3Dot;
                // A false result is raised as an exception so that it takes the same catch path as
                // a failed call: logged, Failed as the status and Error as the state.
                if (!await _client.DownloadDatabaseAsync(MobileDatabaseStatus.MobileDatabaseId))
                {
                    throw new InvalidOperationException(AppResources.Failed);
                }

                // Reopens the downloaded file, adds the tables it lacks and tells the app.
                await _connectionManager.SetCurrentConnection(_connectionManager.CurrentConnectionSetting, true);
                // The event is published only after the reopen has been awaited.
                _eventAggregator.GetEvent<SyncDownCompleteEvent>().Publish();
                Status = AppResources.Complete;
                State = SyncStepState.Done;
                return true;
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
                // The exception's own message becomes the step's visible status.
                Status = ex.Message;
                State = SyncStepState.Error;
            }
            finally
            {
                // A failed download leaves the local database closed.
                if (_databaseProvider.GetMobileDatabase() == null)
                {
                    // This runs after success as well, but then a database is normally open and
                    // nothing is done.
                    _connectionManager.Reconnect();
                }
            }

            // Reached only through the catch block.
            return false;
        }
    }
}
