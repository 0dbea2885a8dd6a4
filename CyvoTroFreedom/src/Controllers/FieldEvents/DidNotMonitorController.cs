/*
 * Records that a component could not be monitored. It builds an UnmonitoredComponent entry, adds
 * averaged GPS values when allowed, asks the user to pick a reason from the UnmonitoredReasons
 * picklist, and saves the entry with that reason. Cancelling the reason choice discards the entry,
 * and every switch comes from the "MOC - Did Not Monitor" settings group.
 */
using System;
using System.Linq;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    public class DidNotMonitorController : IComponentMenuItemController
    {
        private readonly IDialogService _dialogService;
        private readonly ILocationService _locationService;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;

        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings
            .GetSettingValue<bool>(_settingLabel, "Enabled");

        public int Priority => 6;

        public string MenuLabel => AppResources.DidNotMonitor;
        private readonly string _settingLabel = "MOC - Did Not Monitor";
        
        public DidNotMonitorController(IDialogService dialogService, ILocationService locationService,
            FreedomContext freedomContext, IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _locationService = locationService;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Has no confirmation step, so the reason prompt is the only point where the user can back
        /// out.
        /// </summary>
        public async void PerformAction(IComponent component)
        {
            UnmonitoredComponent unmonitoredComponent = new UnmonitoredComponent()
            {
                Id = Guid.NewGuid(),
                ComponentId = component.ComponentId,
                DateReported = DateTime.UtcNow,
                ReportedById = _freedomContext.CurrentTech.Id,
            };

            //handle gps
            bool storeLocation = _locationService.HasLocationFix;
            // Coordinates are kept only when a fix exists and StoreGPS is true. Without a fix, the
            // setting is not read.
            if (storeLocation) storeLocation = await _databaseProvider.GetMobileDatabase().SimpleSettings
                .GetSettingValueAsync<bool>(_settingLabel, "StoreGPS");

            if (storeLocation)
            {
                unmonitoredComponent.Latitude = (decimal?)_locationService.AverageLocation.Latitude;
                unmonitoredComponent.Longitude = (decimal?)_locationService.AverageLocation.Longitude;
                unmonitoredComponent.GpsAltitude = (decimal?)_locationService.AverageLocation.Altitude;
                unmonitoredComponent.GpsAccuracy = (decimal?)_locationService.AverageLocation.Accuracy;
            }

            var lookups = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.UnmonitoredReasons);
            // Drops entries with an empty id and orders the rest by rank. The same sequence is
            // used both for the choice texts and for mapping the answer back.
            var li = lookups.Where(i => i.Id != Guid.Empty).SortByRankIEnumerable();

            var result = await _dialogService.ShowChoiceAsync(AppResources.Why,
                AppResources.PleaseSpecifyWhyUnableToMonitor, li.Select(i => i.DisplayValue).ToList());

            // A null or empty answer means no choice was made, so nothing is saved and no message
            // is shown.
            if (string.IsNullOrEmpty(result)) return;
            // Matches by display text, so when texts repeat, the first ranked entry is used.
            var selectedItem = li.FirstOrDefault(i => i.DisplayValue == result);

            unmonitoredComponent.UnmonitoredReasonId = selectedItem.Id;

            await _databaseProvider.GetMobileDatabase().UnmonitoredComponents.InsertAsync(unmonitoredComponent);
            _dialogService.ShowOk(AppResources.DataSaved, AppResources.AllDataHasBeenSaved);
        }
    }
}
