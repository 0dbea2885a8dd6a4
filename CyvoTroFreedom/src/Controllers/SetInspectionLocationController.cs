/*
 * Fills an inspection's coordinates from the location service before the inspection starts, and
 * prompts the tech when the fix is missing, poor or stale. It prefers the averaged location over
 * the last single fix. An accuracy above 50 feet counts as poor, and a last fix older than one
 * minute counts as stale; for either, the tech can use the fix, drop it or cancel. Prompts are
 * limited to one per 10 minutes through notify times kept in the shared FreedomContext, and the
 * Freedom DisableGPSPrompt setting turns them off. Returning false cancels the inspection;
 * otherwise the target gets the chosen location or all zeros.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Controllers.PreInspection;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers
{
    internal class SetInspectionLocationController : IPreInspectionController
    {
        private readonly ILocationService _locationService;
        private readonly FreedomContext _freedomContext;
        private readonly IDialogService _dialogService;
        private readonly ILoggingService _loggingService;
        private readonly IDatabaseProvider _databaseProvider;

        public string Name => "SetInspectionLocationController";
        public decimal Priority => 20;

        public SetInspectionLocationController(ILocationService locationService, FreedomContext freedomContext, IDialogService dialogService, ILoggingService loggingService, IDatabaseProvider databaseProvider)
        {
            _locationService = locationService;
            _freedomContext = freedomContext;
            _dialogService = dialogService;
            _loggingService = loggingService;
            _databaseProvider = databaseProvider;
        }

        public async Task<bool> SetInspectionLocation(IHasCoordinates target)
        {
            // When true, no prompt is shown and no notify time is updated, so the flow goes on
            // without asking.
            var disableGps = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("Freedom", "DisableGPSPrompt");

            var location = _locationService.AverageLocation ?? _locationService.LastLocation;
            if (location == null)
            {               
                _loggingService.Warn("Could not record location for inspection because there is no last location");
                // Prompts only if there has been no earlier prompt or at least 10 minutes have
                // passed; the time is stamped before the dialog, so answering No still counts as a
                // prompt.
                if (_freedomContext.LastNoLocationNotifyTime == null || DateTime.UtcNow - _freedomContext.LastNoLocationNotifyTime >= TimeSpan.FromMinutes(10))
                {
                    if (!disableGps)
                    {
                        _freedomContext.LastNoLocationNotifyTime = DateTime.UtcNow;
                        // Answering No cancels the inspection; any other answer continues with no
                        // location, so zeros are written below.
                        if (await _dialogService.ShowYesNoAsync(AppResources.NoGPSLocation, AppResources.ThereIsCurrentlyNotEnoughGPS2) == DialogResult.No)
                            return false;
                    }
                }
            }
            else
            {
                // Converts Accuracy with the metres-to-feet factor. Example: 20 gives about 65.6
                // ft, which is poor, while 15 gives 49.2 ft, which is not.
                var feet = location.Accuracy * 3.28084f;
                if (feet > 50)
                {
                    // The poor-accuracy and stale-location branches share
                    // LastPoorLocationNotifyTime, so a prompt in either one silences both for 10
                    // minutes.
                    if (_freedomContext.LastPoorLocationNotifyTime == null || DateTime.UtcNow - _freedomContext.LastPoorLocationNotifyTime >= TimeSpan.FromMinutes(10))
                    {
                        if (!disableGps)
                        {
                            _freedomContext.LastPoorLocationNotifyTime = DateTime.UtcNow;
                            {
                                if (_locationService.AverageLocation != null)
                                    _loggingService.Warn($"Poor location accuracy for inspection using average location: ({location.Latitude}, {location.Longitude}, {feet:F1} ft)");
                                else
                                    _loggingService.Warn(
                                        $"Poor location accuracy for inspection using last location: ({location.Latitude}, {location.Longitude}, {location.Altitude:F0}, {location.Accuracy * 3.28084f:F1} ft, {(DateTime.UtcNow - location.LocationRetrievedDateTime).TotalSeconds:F3} s ago)");

                                var choices = new[] { "Use this location", "Continue with no location", "Cancel Inspection" };
                                var result = await _dialogService.ShowChoiceAsync("Poor Location Accuracy", "You currently have poor GPS Signal, it is not recommend to proceed with the inspection. How do you want to proceed?", choices.ToList());
                                // Only the second and third choices are matched; any other result,
                                // including the first choice, accepts the poor location and sets
                                // PoorLocationUsed.
                                if (result == choices[1])
                                {
                                    _freedomContext.PoorLocationUsed = false;
                                    location = null;
                                }
                                else if (result == choices[2])
                                {
                                    _freedomContext.PoorLocationUsed = false;
                                    return false;
                                }
                                else
                                    _freedomContext.PoorLocationUsed = true;
                            }
                        }
                    }
                    // Between prompts the last answer stored in PoorLocationUsed is reused, so a
                    // poor fix is kept only if the tech last chose to use one.
                    if (!_freedomContext.PoorLocationUsed)
                        location = null;
                }
                else if ((DateTime.UtcNow - _locationService.LastLocation.LocationRetrievedDateTime).TotalMinutes > 1)
                {
                    if (_freedomContext.LastPoorLocationNotifyTime == null || DateTime.UtcNow - _freedomContext.LastPoorLocationNotifyTime >= TimeSpan.FromMinutes(10))
                    {
                        if (!disableGps)
                        {

                            {
                                if (_locationService.AverageLocation != null)
                                    _loggingService.Warn($"Old location for inspection using average location: ({location.Latitude}, {location.Longitude}, {feet:F1} ft)");
                                else
                                    _loggingService.Warn($"Old location for inspection using last location: ({location.Latitude}, {location.Longitude}, {location.Altitude:F0}, {location.Accuracy * 3.28084f:F1} ft, {(DateTime.UtcNow - location.LocationRetrievedDateTime).TotalSeconds:F3} s ago)");
                            }

                            _freedomContext.LastPoorLocationNotifyTime = DateTime.UtcNow;
                            // Same three choices and handling as the poor-accuracy prompt, with
                            // the location's age in minutes shown in the message.
                            var choices = new[] {"Use this location", "Continue with no location", "Cancel Inspection"};
                            var result = await _dialogService.ShowChoiceAsync("No Current GPS Signal", $"You are about to perform an inspection with no current GPS signal." +
                                                                                                       $"\nLocation information will be recorded that is {(DateTime.UtcNow - _locationService.LastLocation.LocationRetrievedDateTime).TotalMinutes:F1} minutes old." +
                                                                                                       "\nIt's not recommended... but do you want to use this location anyway?", choices.ToList());
                            if (result == choices[1])
                            {
                                _freedomContext.PoorLocationUsed = false;
                                location = null;
                            }
                            else if (result == choices[2])
                            {
                                _freedomContext.PoorLocationUsed = false;
                                return false;
                            }
                            else
                                _freedomContext.PoorLocationUsed = true;
                        }
                    }
                    // As above, a stale fix is kept on a call without a prompt only if
                    // PoorLocationUsed is still true.
                    if (!_freedomContext.PoorLocationUsed)
                        location = null;
                }
            }
            
            // Location is null here after a missing fix, after a declined poor or stale fix, or
            // after a call without a prompt when no earlier answer accepted the fix.
            if (location != null)
            {
                target.Accuracy = location.Accuracy;
                target.Longitude = location.Longitude;
                target.Latitude = location.Latitude;
                target.Altitude = location.Altitude;
            }
            else
            {
                // A missing location is recorded as zero accuracy and zero coordinates.
                target.Accuracy = 0;
                target.Longitude = 0;
                target.Latitude = 0;
                target.Altitude = 0;
            }

            return true;
        }


        public async Task<bool> PerformAction(IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection)
        {
            // The ComponentInspection is used when it is not null, otherwise the AVOInspection; a
            // false result stops the pre-inspection flow.
            return await SetInspectionLocation((IHasCoordinates)m21Inspection ?? avoInspection);
        }
    }
}
