/*
 * Adds a component menu action that records a component's tag as missing. The action is available
 * only when the "Enabled" setting under "MOC - Missing Tags" is true. PerformAction builds a
 * MissingTag stamped with the current tech and the UTC time, adds averaged GPS values when a fix
 * exists and the "StoreGPS" setting allows it, asks for confirmation, and inserts the record only
 * when the user presses OK.
 */
using System;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.Moc
{
    public class MissingTagController : IComponentMenuItemController
    {
        private readonly IDialogService _dialogService;
        private readonly ILocationService _locationService;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;
        private const string SettingLabel = "MOC - Missing Tags";

        public MissingTagController(IDialogService dialogService, ILocationService locationService,
            FreedomContext freedomContext,IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _locationService = locationService;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
        }


        /// <summary>
        /// Read from the settings table on every access, so a changed setting takes effect without
        /// restarting.
        /// </summary>
        public bool IsEnabled
        { 
            get
            {
                return _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "Enabled");
            } 
        }

        public int Priority => 9;

        public string MenuLabel => AppResources.MissingTag;

        /// <summary>
        /// The record, including its GPS values, is built before the confirmation, so the location
        /// reflects the moment the menu item was chosen.
        /// </summary>
        public async void PerformAction(IComponent component)
        {
            var missingTag = new MissingTag
            {
                Id = Guid.NewGuid(),
                ComponentId = component.ComponentId,
                DateReported = DateTime.UtcNow,
                ReportedById = _freedomContext.CurrentTech.Id
            };
            
            // The && short-circuits, so the StoreGPS setting is read only when a location fix
            // exists.
            if (_locationService.HasLocationFix && await
                        _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "StoreGPS"))
            {
                // The averaged location values are cast to decimal for storage.
                missingTag.Latitude = (decimal) _locationService.AverageLocation.Latitude;
                missingTag.Longitude = (decimal) _locationService.AverageLocation.Longitude;
                missingTag.GpsAltitude = (decimal) _locationService.AverageLocation.Altitude;
                missingTag.GpsAccuracy = (decimal) _locationService.AverageLocation.Accuracy;

            }

            // Cancel discards the record, and nothing is written.
            if (await
                    _dialogService.ShowOkCancelAsync(MenuLabel, AppResources.YouAreReportingThisTagAsMissing) ==
                DialogResult.Ok)
            {
                await _databaseProvider.GetMobileDatabase().MissingTags.InsertOrUpdateAsync(missingTag);
            }
        }
    }
}
