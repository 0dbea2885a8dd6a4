/*
 * Drives a page that lists landmarks for a chosen lookup item and shows live distance and bearing
 * to the selected landmark. Choosing an entry in LUnits loads its landmarks from the mobile
 * database, and choosing a landmark recalculates distance and bearing at once through the location
 * service. While the page is shown, the view model listens to the service's location and bearing
 * events, subscribing in OnNavigatedTo and unsubscribing in OnNavigatedFrom. Add and edit both
 * check GPS quality first, open the same dialog, then reload the list and reselect the landmark it
 * returns.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.ViewModels
{
    internal class LandmarksPageViewModel : ViewModels.Core.ViewModelBase
    {
        private readonly ILocationService _locationService;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IDialogService _dialogService;

        private List<Landmark> _landmarks;
        private ILookupItem _selectedLUnit;
        private Landmark _selectedLandmark;
        private ILookupItem[] _lUnits;
        /// <summary>
        /// Bearing and Distance are meant to be read only while HasBearing and HasDistance are
        /// true; changing the lookup item or the landmark list sets both flags back to false.
        /// </summary>
        private double _bearing;
        private double _distance;
        private bool _hasDistance;
        private bool _hasBearing;
        public DelegateCommand EditCommand { get; }
        public DelegateCommand AddCommand { get; }

        public ILookupItem[] LUnits
        {
            get => _lUnits;
            protected set => SetProperty(ref _lUnits, value);
        }
        public ILookupItem SelectedLUnit
        {
            get => _selectedLUnit;
            set
            {
                SetProperty(ref _selectedLUnit, value);
                // The flags are cleared before the null check, so clearing the selection also
                // hides any stale distance and bearing.
                HasBearing = false;
                HasDistance = false;
                if (_selectedLUnit == null) return;
                GetLandmarks();
            }
        }

        /// <summary>
        /// Reads SelectedLUnit.Id, so it needs a selected lookup item. Setting SelectedLandmark to
        /// null afterwards runs the location handler, which finds no coordinates and clears the
        /// flags again.
        /// </summary>
        void GetLandmarks()
        {
            Landmarks = _databaseProvider.GetMobileDatabase().Landmarks.GetByParentId(SelectedLUnit.Id);
            SelectedLandmark = null;
        }
        public List<Landmark> Landmarks
        {
            get => _landmarks;
            protected set
            {
                SetProperty(ref _landmarks, value);
                HasBearing = false;
                HasDistance = false;
            }
        }
        
        public Landmark SelectedLandmark
        {
            get => _selectedLandmark;
            set
            {
                SetProperty(ref _selectedLandmark, value);
                RaisePropertyChanged(nameof(HasCoordinates));
                // Runs the location handler directly, with null sender and arguments, which it
                // does not read. Distance and bearing are recomputed at once instead of on the
                // next location event.
                LocationService_LocationChanged(null, null);
            }
        } 
        
        /// <summary>
        /// The lifted comparison is false when no landmark is selected or the landmark has no
        /// GpsData.
        /// </summary>
        public bool HasCoordinates => SelectedLandmark?.GpsData?.Latitude != default;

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

        private string _bearingFromNorth;

        public string BearingFromNorth
        {
            get => _bearingFromNorth;
            set => SetProperty(ref _bearingFromNorth, value);
        }

        public string DistanceString
        {
            get
            {
                // Distance is shown with one decimal, so 12.345 becomes "12.3". It goes with the
                // north-relative text into BearingInX, and the result is wrapped by
                // DistanceToLandmark.
                var bearingIn = string.Format(AppResources.BearingInX, $"{Distance:0.0}", BearingFromNorth);
                return string.Format(AppResources.DistanceToLandmark, bearingIn);
            }
        }

        public LandmarksPageViewModel(
            INavigationService navigationService,
            ILoggingService loggingService,
            ILocationService locationService,
            IDatabaseProvider databaseProvider,
            IDialogService dialogService)
            : base(navigationService, loggingService)
        {
            _locationService = locationService;
            _databaseProvider = databaseProvider;
            _dialogService = dialogService;
            // Edit is enabled only when both a landmark and a lookup item are selected.
            // ObservesProperty re-evaluates CanExecute whenever either property changes.
            EditCommand = new DelegateCommand(ExecuteEditCommand, () => SelectedLandmark != null && SelectedLUnit != null).ObservesProperty(() => SelectedLandmark).ObservesProperty(() => SelectedLUnit);
            AddCommand = new DelegateCommand(ExecuteAddCommand);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            
            HasBearing = false;
            HasDistance = false;

            // The "<None>" entry is dropped, whatever its case, so it cannot be picked as a lookup
            // item.
            var lUnits = 
                _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.LUnit)
                .Where(l => !"<None>".Equals(l.DisplayValue, StringComparison.InvariantCultureIgnoreCase)).ToArray();
            LUnits = lUnits;
            // Each navigation to the page adds one handler of each kind, and OnNavigatedFrom
            // removes them. Without that, events would keep updating a page that is no longer
            // shown.
            _locationService.LocationChanged += LocationService_LocationChanged;
           _locationService.BearingChanged += LocationServiceOnBearingChanged;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            _locationService.LocationChanged -= LocationService_LocationChanged;
           _locationService.BearingChanged -= LocationServiceOnBearingChanged;
        }
        private void LocationServiceOnBearingChanged(object sender, double e)
        {
            // Unlike the location handler, this returns without clearing HasBearing. The bearing
            // is computed from the service and the landmark's coordinates.
            if (SelectedLandmark?.GpsData?.Latitude == default)
                return;
            HasBearing = true;
            Bearing = _locationService.BearingTo(SelectedLandmark.GpsData.Latitude, SelectedLandmark.GpsData.Longitude);
        }

        private void LocationService_LocationChanged(object sender, LocationInfo e)
        {
            // Clears both flags and returns when there are no coordinates, so the flags stay
            // false until a landmark with coordinates is selected.
            if (SelectedLandmark?.GpsData?.Latitude == default)
            {
                HasDistance = false;
                HasBearing = false;
                return;
            }
            HasDistance = true;
            // Distance is refreshed on every location event, but Bearing only when the service
            // reports one. HasBearing is not touched here, so it stays as the bearing handler or
            // an earlier reset left it.
            Distance = _locationService.DistanceTo(SelectedLandmark.GpsData.Latitude, SelectedLandmark.GpsData.Longitude);
            if (_locationService.HasBearing)
            {
                Bearing = _locationService.BearingTo(SelectedLandmark.GpsData.Latitude, SelectedLandmark.GpsData.Longitude);
            }
            BearingFromNorth = _locationService.GetBearingFromNorthText(SelectedLandmark.GpsData.Latitude, SelectedLandmark.GpsData.Longitude);
            // DistanceString has no backing field, so its change is raised by hand after Distance
            // and BearingFromNorth are updated.
            RaisePropertyChanged(nameof(DistanceString));
        }
        private async Task<bool> CheckGPS()
        {
            // Prefers the averaged location and falls back to the last fix.
            var mostAccurate = _locationService.AverageLocation ?? _locationService.LastLocation;
            // if there is no GPS signal, confirm that the user wants to continue anyway
            if (mostAccurate == null)
            {
                // Any answer other than Yes cancels the command.
                if (await _dialogService.ShowYesNoAsync(AppResources.NoGPSSignal, AppResources.NoGPSSignal) != DialogResult.Yes)
                {
                    return false;
                }
            }
            else if (mostAccurate.Accuracy * 3.2808399 > 50) // meters to feet
            {
                // Accuracy is converted from meters to feet and compared against 50 feet. For
                // example, 20 m × 3.2808399 ≈ 65.6 ft, which prompts the user, while 15 m ≈ 49.2
                // ft passes without a prompt.
                if (await _dialogService.ShowYesNoAsync(AppResources.PoorLocationAccuracy, string.Format(AppResources.PoorLocationAccuracy, mostAccurate.Accuracy * 3.2808399)) != DialogResult.Yes)
                {
                    return false;
                }
            }

            return true;
        }
        private async void ExecuteAddCommand()
        {
            if (!await CheckGPS()) return;
        
            // Add opens the dialog without parameters. A landmark comes back only if the dialog
            // result carries one under the "Landmark" key.
            var result = await _dialogService.ShowDialogAsync("EditLandmarkDialog");
            result.Parameters.TryGetValue("Landmark", out Landmark l);

            if(l != null)
            {
                // Selecting the parent lookup item loads its landmarks. GetLandmarks then reads
                // the list again, and the returned landmark is found by Id rather than by
                // reference.
                SelectedLUnit = LUnits.FirstOrDefault(lunit => lunit.Id == l.Parent);
                GetLandmarks();
                SelectedLandmark = Landmarks.FirstOrDefault(landmark => landmark.Id == l.Id);
            }
        }
        private async void ExecuteEditCommand()
        {
            if (!await CheckGPS()) return;
            
            // Edit passes the current landmark under the same "Landmark" key and reselects the
            // returned landmark in the same way as Add.
            var result = await _dialogService.ShowDialogAsync("EditLandmarkDialog", new Prism.Services.Dialogs.DialogParameters() { { "Landmark", SelectedLandmark } });
            result.Parameters.TryGetValue("Landmark", out Landmark l);

            if (l != null)
            {
                SelectedLUnit = LUnits.FirstOrDefault(lunit => lunit.Id == l.Parent);
                GetLandmarks();
                SelectedLandmark = Landmarks.FirstOrDefault(landmark => landmark.Id == l.Id);
            }
        }
    }
}
