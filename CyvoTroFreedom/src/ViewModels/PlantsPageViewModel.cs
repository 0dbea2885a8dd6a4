/*
 * Lists the plant lookup items, loads the stored GPS fix for the plant the user picks, and keeps
 * distance and bearing to it current from the location service. Location and bearing events are
 * subscribed in OnNavigatedTo and removed in OnNavigatedFrom, so the readouts only change while
 * the page is shown. UpdateGpsCommand saves the device's current position as the selected plant's
 * GPS record after an accuracy check. CurrentGpsData is the shared state: both event handlers do
 * nothing while it or its Latitude is null.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using Xamarin.Essentials;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;

namespace CyvoTro.Freedom.ViewModels
{
    class PlantsPageViewModel : ViewModelBase
    {
        readonly ILocationService _locationService;
        readonly IToastService _toastService;
        readonly ILoggingService _loggingService;
        readonly IDialogService _dialogService;
        readonly IDatabaseProvider _databaseProvider;

        ILookupItem _selectedPlant;
        double _bearing, _distance;
        bool _hasDistance, _hasBearing;

        ILookupItem[] _plants;
        GpsData _currentGpsData;
        string _bearingFromNorth;

        public GpsData CurrentGpsData
        {
            get => _currentGpsData;
            protected set => SetProperty(ref _currentGpsData, value);
        }

        public DelegateCommand UpdateGpsCommand { get; }

        public ILookupItem[] Plants
        {
            get => _plants;
            protected set => SetProperty(ref _plants, value);
        }

        public ILookupItem SelectedPlant
        {
            get => _selectedPlant;
            set
            {
                try
                {
                    // The selection is stored before the lookup, so a failed database read is
                    // logged but still leaves the new plant selected, with no GPS data and both
                    // flags cleared.
                    SetProperty(ref _selectedPlant, value);
                    HasBearing = false;
                    HasDistance = false;
                    CurrentGpsData = null;
                    if (_selectedPlant != null)
                    {
                        CurrentGpsData = _databaseProvider.GetMobileDatabase().GpsData.GetById(_selectedPlant.Id);
                    }

                    // Runs the location handler at once, so distance and direction text appear for
                    // the new plant without waiting for the next location event. The handler
                    // ignores its sender and arguments.
                    LocationService_LocationChanged(null, null);
                }
                catch (Exception ex)
                {
                    _loggingService.Error(ex);
                }
            }
        }

        public bool HasDistance
        {
            get => _hasDistance;
            set => SetProperty(ref _hasDistance, value);
        }

        public bool HasBearing
        {
            get => _hasBearing;
            set => SetProperty(ref _hasBearing, value);
        }

        public double Bearing
        {
            get => _bearing;
            protected set => SetProperty(ref _bearing, value);
        }

        public double Distance
        {
            get => _distance;
            protected set => SetProperty(ref _distance, value);
        }

        public string BearingFromNorth
        {
            get => _bearingFromNorth;
            set => SetProperty(ref _bearingFromNorth, value);
        }

        /// <summary>
        /// This value has no backing field, so the location handler raises its change notice by
        /// hand. For example, a Distance of 12.34 is formatted as "12.3" and passed with the
        /// direction text into BearingInX. That result is then wrapped by DistanceToPlant.
        /// </summary>
        public string DistanceString
        {
            get
            {
                var str = string.Format(AppResources.BearingInX, $"{Distance:0.0}", BearingFromNorth);
                return string.Format(AppResources.DistanceToPlant, str);
            }
        }

        public PlantsPageViewModel(INavigationService navigationService,
            ILoggingService loggingService,
            ILocationService locationService,
            IToastService toastService,
            IDialogService dialogService,
            IDatabaseProvider databaseProvider) : base(navigationService, loggingService)
        {
            _locationService = locationService;
            _toastService = toastService;
            _loggingService = loggingService;
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;

            // The command can run only when a plant is selected. ObservesProperty re-checks this
            // whenever SelectedPlant raises a change.
            UpdateGpsCommand = new DelegateCommand(ExecuteUpdateGps, () => SelectedPlant != null).ObservesProperty(() => SelectedPlant);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // The "<None>" placeholder entry is dropped, ignoring case, so it cannot be chosen as
            // a plant.
            Plants = _databaseProvider.GetMobileDatabase().Lookups
                .GetAll(KnownPicklist.Plant)
                .Where(p => !"<None>".Equals(p.DisplayValue, StringComparison.InvariantCultureIgnoreCase))
                .Cast<ILookupItem>()
                .ToArray();

            // This subscription is paired with the one in OnNavigatedFrom so handlers do not pile
            // up across repeated visits.
            _locationService.LocationChanged += LocationService_LocationChanged;
            _locationService.BearingChanged += LocationServiceOnBearingChanged;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            _locationService.LocationChanged -= LocationService_LocationChanged;
            _locationService.BearingChanged -= LocationServiceOnBearingChanged;
        }

        /// <summary>
        /// The bearing value passed in is not used; the bearing is worked out again toward the
        /// stored plant position.
        /// </summary>
        void LocationServiceOnBearingChanged(object sender, double e)
        {
            if (CurrentGpsData?.Latitude == null)
            {
                return;
            }

            HasBearing = true;
            Bearing = _locationService.BearingTo(CurrentGpsData.Latitude, CurrentGpsData.Longitude);
        }

        void LocationService_LocationChanged(object sender, LocationInfo e)
        {
            if (CurrentGpsData?.Latitude == null) return;

            HasDistance = true;
            Distance = _locationService.DistanceTo(CurrentGpsData.Latitude, CurrentGpsData.Longitude);

            // Bearing is refreshed here only when the service reports it has one. HasBearing
            // itself is set only by the bearing handler.
            if (_locationService.HasBearing)
            {
                Bearing = _locationService.BearingTo(CurrentGpsData.Latitude, CurrentGpsData.Longitude);
            }

            BearingFromNorth = _locationService.GetBearingFromNorthText(CurrentGpsData.Latitude, CurrentGpsData.Longitude);
            RaisePropertyChanged(nameof(DistanceString));
        }

        /// <summary>
        /// Because this is async void, every exception is caught inside the method, logged and
        /// shown in a dialog.
        /// </summary>
        private async void ExecuteUpdateGps()
        {
            try
            {
                var gpsData = await _databaseProvider.GetMobileDatabase().GpsData.GetByIdAsync(_selectedPlant.Id);
                if (gpsData == null)
                {
                    gpsData = new GpsData { Id = SelectedPlant.Id };
                }

                // The averaged fix is preferred, and the last single fix is used only when there
                // is no average.
                var location = _locationService.AverageLocation ?? _locationService.LastLocation;
                if (location == null)
                {
                    _dialogService.ShowOk(AppResources.NoGPSSignal, AppResources.LocationInformationCannotBeDetermined);
                    return;
                }

                // Converts the reported accuracy from meters to feet. For example, 20 m gives
                // about 65.6 ft, which is over the limit, while 15 m gives about 49.2 ft, which
                // saves without asking.
                var feet = location.Accuracy * 3.2808399;
                if (feet > 50)
                {
                    var result = await _dialogService.ShowYesNoAsync(AppResources.PoorLocationAccuracy, string.Format(AppResources.LocationAccuracyIsNotRecommended, feet));
                    // The save goes ahead only if the dialog returns No. Any other result ends the
                    // method without storing anything.
                    if (result != DialogResult.No)
                        return;
                }

                gpsData.Altitude = location.Altitude;
                gpsData.Latitude = location.Latitude;
                gpsData.Longitude = location.Longitude;
                await _databaseProvider.GetMobileDatabase().GpsData.InsertAsync(gpsData);

                // This replaces the plant's position used by the handlers, but distance and
                // bearing are only recalculated at the next location or bearing event.
                CurrentGpsData = gpsData;

                _toastService.Toast(string.Format(AppResources.UpdatedGPSForPlant, SelectedPlant.Code));
            }
            catch (Exception ex)
            {
                _loggingService.Error(AppResources.ErrorUpdatingTheGPSForPlant, ex);
                _dialogService.ShowOk(AppResources.Error, AppResources.ErrorUpdatingGPSForPlantSeeLogsForMoreDetails);
            }

        }
    }
}
