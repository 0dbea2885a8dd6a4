/*
 * Records the current tech's GPS position to the mobile database every 120 seconds, on a
 * background loop started when the controller is constructed. Each pass checks, in order, that a
 * database is checked out, that the CMM TrackingDataEnabled setting is on, that a tech is
 * selected, and that a last location exists and is no more than 30 seconds old. The first failing
 * check skips the pass. Each check has a flag, so its message is logged once when the check starts
 * failing; the flag is reset when the check next passes, so a long pause yields one log line, not
 * one per pass.
 */
using System;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Interfaces;

namespace CyvoTro.Freedom.Controllers
{
    internal class TrackingController : IInstantiateOnStart
    {
        private readonly ILocationService _locationService;
        private readonly ILoggingService _loggingService;
        private readonly IConnectionManager _connectionManager;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly FreedomContext _freedomContext;
        /// <summary>
        /// Each flag is true while its pause reason has already been logged.
        /// </summary>
        private bool _notCheckedOutStatused;
        private bool _notEnabledStatused;
        private bool _noTechStatused;
        private bool _noLastLocationStatused;
        private bool _oldLocationStatused;

        public TrackingController(ILocationService locationService, ILoggingService loggingService,
            IConnectionManager connectionManager, IDatabaseProvider databaseProvider, FreedomContext freedomContext)
        {
            _locationService = locationService;
            _loggingService = loggingService;
            _connectionManager = connectionManager;
            _databaseProvider = databaseProvider;
            _freedomContext = freedomContext;

            // Started without being awaited; the loop has no exit condition, so tracking goes on
            // as long as the process runs.
            Task.Run(RecordLocationLoop);
        }

        private async void RecordLocationLoop()
        {
            _loggingService.Info("Tracking location every 120 seconds (when enabled)");
            while (true)
            {
                try
                {
                    // The delay comes first, so the first record is attempted about 120 seconds
                    // after construction, and each failed check waits a full interval before
                    // trying again.
                    await Task.Delay(TimeSpan.FromSeconds(120));

                    // A null connection setting or a null selected database counts as not checked
                    // out.
                    if (_connectionManager.CurrentConnectionSetting?.SelectedDatabase?.CheckedOut != true)
                    {
                        if (!_notCheckedOutStatused)
                        {
                            _notCheckedOutStatused = true;
                            _loggingService.Info("Location Tracking paused since a database is not checked out");
                        }
                        continue;
                    }
                    _notCheckedOutStatused = false;

                    if (!await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("CMM", "TrackingDataEnabled"))
                    {
                        if (!_notEnabledStatused)
                        {
                            _notEnabledStatused = true;
                            _loggingService.Info("Location Tracking paused since it is not enabled");
                        }
                        continue;
                    }
                    _notEnabledStatused = false;

                    if (_freedomContext.CurrentTech == null)
                    {
                        if (!_noTechStatused)
                        {
                            _noTechStatused = true;
                            _loggingService.Info("Location Tracking paused since no tech has been selected");
                        }
                        continue;
                    }
                    _noTechStatused = false;
                    
                    if (_locationService.LastLocation == null)
                    {
                        if (!_noLastLocationStatused)
                        {
                            _noLastLocationStatused = true;
                            _loggingService.Warn("Last location is null so can't record tech location");
                        }
                        continue;
                    }
                    _noLastLocationStatused = false;
                    
                    // Example: a fix retrieved 45 seconds ago is skipped, while one from 20
                    // seconds ago is recorded.
                    if ((DateTime.UtcNow - _locationService.LastLocation.LocationRetrievedDateTime).TotalSeconds > 30)
                    {
                        if (!_oldLocationStatused)
                        {
                            _oldLocationStatused = true;
                            _loggingService.Warn("Last location was retrieved over 30 seconds ago so can't record tech location");
                        }
                        continue;
                    }
                    _oldLocationStatused = false;

                    var location = _locationService.LastLocation;
                    // Timestamp is the insert time, not the fix's retrieval time, which may be up
                    // to 30 seconds earlier.
                    await _databaseProvider.GetMobileDatabase().TrackingData.InsertAsync(new TrackingData
                    {
                        Id = Guid.NewGuid(),
                        Latitude = location.Latitude,
                        Longitude = location.Longitude,
                        Accuracy = location.Accuracy,
                        TechId = _freedomContext.CurrentTech.Id,
                        Type = TrackingDataType.Normal,
                        Timestamp = DateTime.UtcNow
                    });

                    _loggingService.Info($"Location recorded: {location.Latitude} {location.Longitude} {location.Accuracy}");
                }
                catch (Exception ex)
                {
                    // Any exception, including a failed insert, is logged and the loop carries on
                    // with the next delay.
                    _loggingService.Error($"Problem in location tracking loop: {ex.Message}", ex);
                }
            }
        }
    }
}
