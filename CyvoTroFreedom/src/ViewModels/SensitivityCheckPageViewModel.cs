/*
 * Collects a camera sensitivity check, pre-fills it from the last saved check, validates it live,
 * and saves it to the mobile database. On navigation, the five pick lists are loaded from the
 * database's Lookups, and then InitializeFields copies the last check's selections and checklist
 * answers. Every bound setter calls Validate, which refreshes ErrorMessage and the
 * _passedValidation flag that gates SaveCommand. SaveCommand may show a wind warning, then writes
 * a new OgiSensitivityCheck record and returns to the home page. The tag commands record UTC start
 * and end times around a dialog, and the add-serial flow can insert a new serial lookup and reload
 * that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Util;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.Views.Dialog;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels
{
    /// <summary>
    /// Bound to the SensitivityCheckPage.
    /// </summary>
    public class SensitivityCheckPageViewModel : ViewModelBase
    {
        #region Private fields

        // Services.
        private readonly IToastService _toastService;

        // Context.
        private readonly FreedomContext _freedomContext;

        // This VM logger.
        private readonly ILoggingService _loggingService;

        // Database.
        private readonly IDatabaseProvider _databaseProvider;

        // Dialog service.
        private readonly IDialogService _dialogService;

        // Time stamps for image tag.
        private DateTime? _imageTagStart;
        /// <summary>
        /// Tag times stay null until a tag command runs; a cancelled dialog clears the start again
        /// so no half-open window is saved.
        /// </summary>
        private DateTime? _imageTagEnd;

        // Time stamps for video tag.
        private DateTime? _videoTagStart;
        private DateTime? _videoTagEnd;

        /// <summary>
        /// Lookup selections start out null, and each must be non-null before GetValidationMessage
        /// lets the form pass.
        /// </summary>
        private ILookupItem _selectedCylinderId;
        private ILookupItem _selectedGasMixture;
        private ILookupItem _selectedCameraMake;
        private ILookupItem _selectedCameraModel;
        private ILookupItem _selectedCameraSerial;
        /// <summary>
        /// Numeric readings default to 0, and InitializeFields resets them to 0 on every visit
        /// rather than copying the last check.
        /// </summary>
        private double _temperature;
        private double _windSpeed;
        private string _windDirection;
        private double _pressure;
        private string _selectedCloudCover;
        private string _selectedMoisture;
        private double _distance;
        /// <summary>
        /// Checklist answers are tri-state; both null and false fail validation, so each one must
        /// be explicitly true.
        /// </summary>
        private bool? _cameraOn;
        private bool? _liveIrInViewfinder;
        private bool? _noErrors;
        private bool? _focusProperly;
        private bool? _highSensitivityWorks;
        private bool? _enhancedWorks;
        private bool? _irWorks;
        /// <summary>
        /// Only a protected setter exists, so within this class the value stays at its default
        /// unless a derived class sets it; it is still copied into the saved record.
        /// </summary>
        private long _cameraDeltaInSeconds;
        private string _errorMessage;
        /// <summary>
        /// Written only by Validate and read by SaveCommand's can-execute delegate, so it is false
        /// until the first Validate call finds no error.
        /// </summary>
        private bool _passedValidation;

        #endregion

        #region Private Properties

        // Backing fields.
        private List<ILookupItem> _cylinderIds;
        /// <summary>
        /// Backing lists are only ever replaced whole (in OnNavigatedTo, or for serials in
        /// AddNewLookUpItem), so each change raises one property notification for the picker.
        /// </summary>
        private List<ILookupItem> _cameraMakes;
        private List<ILookupItem> _cameraModels;
        private List<ILookupItem> _cameraSerialNumbers;
        private List<ILookupItem> _gasMixtures;

        #endregion

        #region Public Properties

        /// <summary>
        /// List of cylinder IDs.
        /// </summary>
        public List<ILookupItem> CylinderIds
        {
            get => _cylinderIds;
            // The private setter means these lists come only from the database load in
            // OnNavigatedTo.
            private
                set => SetProperty(ref _cylinderIds, value);
        }

        /// <summary>
        /// Selected cylinder ID.
        /// </summary>
        public ILookupItem SelectedCylinderId
        {
            get => _selectedCylinderId;
            set
            {
                // Every edit re-runs the whole validation, so the Save button and message follow
                // each change immediately; the same setter pattern repeats for every input below.
                SetProperty(ref _selectedCylinderId, value);
                Validate();
            }
        }

        /// <summary>
        /// List of available gas mixtures.
        /// </summary>
        public List<ILookupItem> GasMixtures
        {
            get => _gasMixtures;
            private
                set => SetProperty(ref _gasMixtures, value);
        }

        /// <summary>
        /// Chosen gas mixture.
        /// </summary>
        public ILookupItem SelectedGasMixture
        {
            get => _selectedGasMixture;
            set
            {
                SetProperty(ref _selectedGasMixture, value);
                Validate();
            }
        }

        /// <summary>
        /// List of available camera makes.
        /// </summary>
        public List<ILookupItem> CameraMakes
        {
            get => _cameraMakes;
            private
                set => SetProperty(ref _cameraMakes, value);
        }

        /// <summary>
        /// Selected camera make.
        /// </summary>
        public ILookupItem SelectedCameraMake
        {
            get => _selectedCameraMake;
            set
            {
                SetProperty(ref _selectedCameraMake, value);
                Validate();
            }
        }

        /// <summary>
        /// List of available camera models.
        /// </summary>
        public List<ILookupItem> CameraModels
        {
            get => _cameraModels;
            private
                set => SetProperty(ref _cameraModels, value);
        }

        /// <summary>
        /// Selected camera model.
        /// </summary>
        public ILookupItem SelectedCameraModel
        {
            get => _selectedCameraModel;
            set
            {
                SetProperty(ref _selectedCameraModel, value);
                Validate();
            }
        }

        /// <summary>
        /// List of available camera serial numbers.
        /// </summary>
        public List<ILookupItem> CameraSerialNumbers
        {
            get => _cameraSerialNumbers;
            // Unlike the other lists, this setter is public, and AddNewLookUpItem also uses it to
            // swap in the reloaded serial list.
            set => SetProperty(ref _cameraSerialNumbers, value);
        }

        /// <summary>
        /// Prompts for free text and turns it into a camera serial lookup. An existing serial is
        /// reused when its display text matches case-insensitively, and a new one is inserted only
        /// when the setting allows it. The list is then reloaded from the database and the matching
        /// entry selected. The new value goes only into CameraSerialNumbers and the database.
        /// </summary>
        private async void AddNewLookUpItem(List<ILookupItem> lookupList)
        {
            // AllowEmptyText lets the dialog close with nothing typed; that case is caught by the
            // empty-text check below rather than by the dialog.
            var package = new TextEntryDialogPackage
            {
                Title = AppResources.NewCameraSerial,
                Message = AppResources.NewCameraSerial,
                AllowEmptyText = true
            };

            // The package travels both ways under the same key: it is sent in with the prompt and
            // read back with the entered text.
            var result = await _dialogService.ShowDialogAsync(nameof(TextEntryDialog), new DialogParameters
            {
                { TextEntryDialogPackage.Key, package }
            });

            // A dismissed dialog may return no parameters or no package, and both cases end
            // quietly with no change.
            if (result.Parameters == null || !result.Parameters.ContainsKey(TextEntryDialogPackage.Key))
                return;

            package = result.Parameters.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);

            // Empty text (or a missing package) is dropped here, so no blank serial ever reaches
            // the duplicate check or the database.
            if (string.IsNullOrEmpty(package?.Text))
                return;

            var targetSource = package.Text;

            // The typed text fills SysCode, Code, Description and DisplayValue alike. Code is what
            // SaveInspection stores and InitializeFields matches on, and DisplayValue is what the
            // duplicate checks compare.
            var item = new LookupItem
            {
                Id = Guid.NewGuid(),
                SysCode = targetSource,
                Code = targetSource,
                Description = targetSource,
                Rank = 0,
                Type = KnownPicklist.OGICameraSerial.Source,
                ParentId = null,
                IsDeleted = false,
                IsNew = true,
                DisplayValue = targetSource
            };

            //
            // Check to see if we already have this item in our list.
            //
            var found = CameraSerialNumbers.FirstOrDefault(x =>
                string.Equals(x.DisplayValue, item.DisplayValue, StringComparison.CurrentCultureIgnoreCase));

            // A case-insensitive match (for example, typing "ab12" when "AB12" exists) selects the
            // existing entry, and nothing is inserted.
            if (found != null)
            {
                //
                // We found a match so just set this as our selection.
                //
                SelectedCameraSerial = found;
                return;
            }

            //
            // See if we are allowed to add new ones, if not perform no further processing.
            //
            if (!NewCameraSerialsAllowed)
                return;

            //
            // Add this to the database.
            //
            _databaseProvider.GetMobileDatabase().Lookups.Insert(item);

            //
            // Now pul the list from the DB again so its updated.
            //
            var updatedList = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.OGICameraSerial);
            // The reloaded list goes through the same LocalizeNone step as the lists loaded in
            // OnNavigatedTo, so the new list matches how the picker shows them.
            updatedList.LocalizeNone();

            // Assigning a new list raises the change notification, so the picker refreshes with
            // the inserted serial in rank order.
            CameraSerialNumbers = updatedList.OrderByRank().Cast<ILookupItem>().ToList();

            //
            // Lastly see if we can apply this as the selected item.
            //
            found = CameraSerialNumbers.FirstOrDefault(x =>
                string.Equals(x.DisplayValue, item.DisplayValue, StringComparison.CurrentCultureIgnoreCase));

            // The search compares against the reloaded entries, so the selection is the instance
            // now held in the list. If nothing matches, the previous selection stays.
            if (found != null)
                SelectedCameraSerial = found;
        }

        /// <summary>
        /// Camera serial number.
        /// </summary>
        public ILookupItem SelectedCameraSerial
        {
            get => _selectedCameraSerial;
            set
            {
                SetProperty(ref _selectedCameraSerial, value);
                Validate();
            }
        }

        /// <summary>
        /// List of available wind directions.
        /// </summary>
        public string[] WindDirectionChoices { get; } =
        {
            AppResources.None.ToUpper(), "N", "S", "E", "W", "NE", "NW", "SE", "SW"
        };

        /// <summary>
        /// Cloud cover.
        /// </summary>
        public string[] CloudCoverChoices { get; } =
        {
            AppResources.Clear, AppResources.Overcast, AppResources.PartlyCloudy, AppResources.Sunny
        };

        /// <summary>
        /// List of available moisture choices.
        /// </summary>
        public string[] MoistureChoices { get; } =
        {
            AppResources.Fog, AppResources.Mist, AppResources.Rain, AppResources.None.ToUpper(), AppResources.Snow
        };

        /// <summary>
        /// Temperature.
        /// </summary>
        public double Temperature
        {
            get => _temperature;
            set
            {
                SetProperty(ref _temperature, value);
                // FlowRate is computed from Temperature and Pressure, so it needs its own
                // notification whenever either one changes.
                RaisePropertyChanged(nameof(FlowRate));
                Validate();
            }
        }

        /// <summary>
        /// Wind speed.
        /// </summary>
        public double WindSpeed
        {
            get => _windSpeed;
            set
            {
                SetProperty(ref _windSpeed, value);
                Validate();
            }
        }

        /// <summary>
        /// Wind direction.
        /// </summary>
        public string SelectedWindDirection
        {
            get => _windDirection;
            set
            {
                SetProperty(ref _windDirection, value);
                Validate();
            }
        }

        /// <summary>
        /// Pressure.
        /// </summary>
        public double Pressure
        {
            get => _pressure;
            set
            {
                SetProperty(ref _pressure, value);
                RaisePropertyChanged(nameof(FlowRate));
                Validate();
            }
        }

        /// <summary>
        /// Cloud cover.
        /// </summary>
        public string SelectedCloudCover
        {
            get => _selectedCloudCover;
            set
            {
                SetProperty(ref _selectedCloudCover, value);
                Validate();
            }
        }

        /// <summary>
        /// Moisture.
        /// </summary>
        public string SelectedMoisture
        {
            get => _selectedMoisture;
            set
            {
                SetProperty(ref _selectedMoisture, value);
                Validate();
            }
        }

        /// <summary>
        /// Distance.
        /// </summary>
        public double Distance
        {
            get => _distance;
            set
            {
                SetProperty(ref _distance, value);
                Validate();
            }
        }

        #region Camera Check Group

        public bool? CameraOn
        {
            get => _cameraOn;
            set
            {
                SetProperty(ref _cameraOn, value);
                Validate();
            }
        }

        public bool? LiveIRInViewfinder
        {
            get => _liveIrInViewfinder;
            set
            {
                SetProperty(ref _liveIrInViewfinder, value);
                Validate();
            }
        }

        public bool? NoErrors
        {
            get => _noErrors;
            set
            {
                SetProperty(ref _noErrors, value);
                Validate();
            }
        }

        public bool? FocusProperly
        {
            get => _focusProperly;
            set
            {
                SetProperty(ref _focusProperly, value);
                Validate();
            }
        }

        public bool? HighSensitivityWorks
        {
            get => _highSensitivityWorks;
            set
            {
                SetProperty(ref _highSensitivityWorks, value);
                Validate();
            }
        }

        public bool? EnhancedWorks
        {
            get => _enhancedWorks;
            set
            {
                SetProperty(ref _enhancedWorks, value);
                Validate();
            }
        }

        public bool? IRWorks
        {
            get => _irWorks;
            set
            {
                SetProperty(ref _irWorks, value);
                Validate();
            }
        }

        /// <summary>
        /// Gets the camera delta time in seconds.
        /// </summary>
        public long CameraDeltaInSeconds
        {
            get => _cameraDeltaInSeconds;
            // Only a derived class can set this value, and each change still runs validation like
            // the user inputs do.
            protected set
            {
                SetProperty(ref _cameraDeltaInSeconds, value);
                Validate();
            }
        }

        #endregion

        /// <summary>
        /// Flow rate read-only property.
        /// </summary>
        public double FlowRate
        {
            get
            {
                // When pressure is zero the result is 0 instead of dividing by zero. Example:
                // Temperature 40 and Pressure 1 give 22.035 × 499.67 / 491.67 ≈ 22.39. The value
                // is recomputed on each read, and SaveInspection stores whatever it gives at save
                // time.
                if (Pressure != 0)
                    return 22.035 * (459.67 + Temperature) / (Pressure * 491.67);

                return 0;
            }
        }

        /// <summary>
        /// Error messages for display.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Performs validation checks on required fields before enabling the Save button.
        /// </summary>
        private void Validate()
        {
            // The first failing rule becomes the visible message, so the user fixes fields one at
            // a time in the order GetValidationMessage checks them.
            ErrorMessage = GetValidationMessage();

            // Handle enabling / disabling of Save button
            if (string.IsNullOrWhiteSpace(ErrorMessage))
            {
                _passedValidation = true;
                // On success the empty result is replaced with a completion prompt, so after any
                // Validate call ErrorMessage is never empty; _passedValidation is the real pass
                // flag.
                ErrorMessage = AppResources.AllFieldsAreCompleteAddImageOrVideo;
            }
            else
            {
                _passedValidation = false;
            }

            // This relies on SaveCommand already existing. The constructor creates it before any
            // setter can run.
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Perform validation.
        /// </summary>
        /// <returns>The first validation error message, or an empty string.</returns>
        private string GetValidationMessage()
        {
            // Checks run in a fixed order and the first failure is returned: lookups, then
            // weather, distance, and the camera checklist last.
            if (SelectedCylinderId == null)
            {
                return AppResources.PleaseEnterTheCylinderID;
            }

            if (SelectedGasMixture == null)
            {
                return AppResources.PleaseEnterTheGasMixture;
            }

            if (SelectedCameraMake == null)
            {
                return AppResources.PleaseEnterTheCameraMake;
            }

            if (SelectedCameraModel == null)
            {
                return AppResources.PleaseEnterTheCameraModel;
            }

            if (SelectedCameraSerial == null)
            {
                return AppResources.PleaseEnterTheCameraSerial;
            }

            // Zero wind speed passes; only negative values fail.
            if (WindSpeed < 0.0)
            {
                return AppResources.PleaseEnterANonNegativeWindDirection;
            }

            // InitializeFields clears cloud cover, moisture and wind direction, so a pre-filled
            // form still stops here until the user picks them.
            if (string.IsNullOrEmpty(SelectedCloudCover))
            {
                return AppResources.PleaseSelectTheCloudCover;
            }

            if (string.IsNullOrEmpty(SelectedMoisture))
            {
                return AppResources.PleaseSelectTheMoisture;
            }

            if (string.IsNullOrEmpty(SelectedWindDirection))
            {
                return AppResources.PleaseSelectTheWindDirection;
            }

            // Distance must be strictly positive. The 0 that InitializeFields sets always fails
            // here.
            if (Distance <= 0.0)
            {
                return AppResources.PleaseEnterADistanceGreaterThan0;
            }

            // Null and false both fail, so an answer left unset blocks saving just like a "no".
            if (!CameraOn.HasValue || !CameraOn.Value)
            {
                return AppResources.PleaseVerifyTheCameraIsOn;
            }

            if (!LiveIRInViewfinder.HasValue || !LiveIRInViewfinder.Value)
            {
                return AppResources.PleaseVerifyThereIsLiveIRInTheViewFinder;
            }

            if (!NoErrors.HasValue || !NoErrors.Value)
            {
                return AppResources.PleaseVerifyThereAreNoErrorsOnTheCamera;
            }

            if (!FocusProperly.HasValue || !FocusProperly.Value)
            {
                return AppResources.PleaseVerifyTheCameraFocusesProperly;
            }

            if (!HighSensitivityWorks.HasValue || !HighSensitivityWorks.Value)
            {
                return AppResources.PleaseVerifyTheHighSensitivityCheckWorks;
            }

            if (!EnhancedWorks.HasValue || !EnhancedWorks.Value)
            {
                return AppResources.PleaseVerifyTheEnhancedImagingWorks;
            }

            if (!IRWorks.HasValue || !IRWorks.Value)
            {
                return AppResources.PleaseVerifyTheIRWorks;
            }

            // An empty string means every rule passed; Validate checks for exactly this.
            return "";
        }

        #region Tagging

        /// <summary>
        /// Gets the start time for image tag event.
        /// </summary>
        public DateTime? ImageTagStart
        {
            get => _imageTagStart;
            protected set => SetProperty(ref _imageTagStart, value);
        }

        /// <summary>
        /// Gets the end time for image tag event.
        /// </summary>
        public DateTime? ImageTagEnd
        {
            get => _imageTagEnd;
            protected set => SetProperty(ref _imageTagEnd, value);
        }

        /// <summary>
        /// Gets the start time for video tag event.
        /// </summary>
        public DateTime? VideoTagStart
        {
            get => _videoTagStart;
            protected set => SetProperty(ref _videoTagStart, value);
        }

        /// <summary>
        /// Gets the end time for video tag event.
        /// </summary>
        public DateTime? VideoTagEnd
        {
            get => _videoTagEnd;
            protected set => SetProperty(ref _videoTagEnd, value);
        }

        #endregion

        #endregion

        #region Public commands

        /// <summary>
        /// Saves inspection data and navigates to the next page.
        /// </summary>
        public DelegateCommand SaveCommand { get; protected set; }

        /// <summary>
        /// Navigates to the previous page.
        /// </summary>
        public ICommand Cancel { get; protected set; }

        /// <summary>
        /// Tags a file as an image.
        /// </summary>
        public ICommand TagImage { get; protected set; }

        /// <summary>
        /// Tags a file as a video.
        /// </summary>
        public ICommand TagVideo { get; protected set; }

        /// <summary>
        /// Command that will trigger the UI to allow for a new camera serial to be entered manually.
        /// </summary>
        public ICommand AddNewCameraSerial { get; protected set; }

        /// <summary>
        /// Determind if we should allow new camera serial numbers to be added.
        /// </summary>
        public bool NewCameraSerialsAllowed
        {
            get
            {
                // Read from the database on every access and not cached, so a changed setting
                // takes effect the next time a serial is added.
                var value = _databaseProvider.GetMobileDatabase().SimpleSettings.Get("AllowCameraSerial", "Enabled");
                // Only the text "true" (in any letter case) enables adding; any other stored value
                // disables it.
                var canEdit = string.Equals(value.Value, "true", StringComparison.CurrentCultureIgnoreCase);
                return canEdit;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor for <see cref="SensitivityCheckPageViewModel"/>.
        /// </summary>
        public SensitivityCheckPageViewModel(INavigationService navigationService, 
            ILoggingService loggingService, IDialogService dialogService, IToastService toastService, 
            FreedomContext freedomContext, IDatabaseProvider databaseProvider) : base(navigationService, loggingService)
        {
            _toastService = toastService;
            _freedomContext = freedomContext;
            _loggingService = loggingService;
            _databaseProvider = databaseProvider;
            _dialogService = dialogService;

            // Saving can only start when _passedValidation is true, so SaveInspection may read the
            // Code of each selection without null checks.
            SaveCommand = new DelegateCommand(
                async () =>
                {
                    #region MSTS-46

                    // A wind speed of 25 or more only shows a warning. After the user dismisses
                    // it, the save and navigation still go ahead.
                    if (WindSpeed >= 25.0)
                    {
                        await _dialogService.ShowOkAsync(AppResources.WarningWindSpeed,
                            AppResources.WarningWindSpeedInExcess25Require);
                    }

                    #endregion
                    // Navigation waits for the insert to finish, so the record is stored before
                    // the page is left.
                    await SaveInspection();
                    await Navigate("HomePage");
                }, () => _passedValidation);

            Cancel = new DelegateCommand(
                async () =>
                {
                    // Nothing is saved on either path. Only a confirmed Ok leaves the page and
                    // discards the entered data.
                    if (await _dialogService.ShowOkCancelAsync(AppResources.AreYouSure,
                            AppResources.AnyInformationEnteredOnThisScreen) == DialogResult.Ok)
                    {
                        await Navigate("HomePage");
                    }
                });

            TagImage = new DelegateCommand(
                async () =>
                {
                    // The start time is stamped before the dialog opens, so the window covers the
                    // whole time the dialog is shown. Example: opened at 10:00:00 and confirmed at
                    // 10:00:30 gives a 30-second window.
                    ImageTagStart = DateTime.UtcNow;
                    if (await _dialogService.ShowOkCancelAsync(AppResources.TagImage,
                            AppResources.YouMayNowTakeAPhotoOfTheApparatus) == DialogResult.Ok)
                    {
                        ImageTagEnd = DateTime.UtcNow;
                    }
                    else
                    {
                        // On cancel only the start is cleared, and ImageTagEnd keeps whatever
                        // value it had.
                        ImageTagStart = null;
                    }
                });

            TagVideo = new DelegateCommand(
                async () =>
                {
                    // Same timing pattern as TagImage, using the video start and end fields.
                    VideoTagStart = DateTime.UtcNow;
                    if (await _dialogService.ShowOkCancelAsync(AppResources.TagVideo,
                            AppResources.YouMayNowTakeAVideoOfTheApparatus) == DialogResult.Ok)
                    {
                        VideoTagEnd = DateTime.UtcNow;
                    }
                    else
                    {
                        VideoTagStart = null;
                    }
                });

            // Adding a serial takes two dialogs in turn: a yes/no confirmation here, then the text
            // entry inside AddNewLookUpItem.
            AddNewCameraSerial = new DelegateCommand(ExecuteAddCameraSerialMethod);
        }

        private async void ExecuteAddCameraSerialMethod()
        {
            try
            {
                // Anything other than Yes, including a dismissed dialog, ends the flow with no
                // change.
                var answer = await _dialogService.ShowYesNoAsync(AppResources.AddNew, AppResources.CameraSerial);

                if (answer != DialogResult.Yes)
                    return;

                // The call is not awaited because AddNewLookUpItem returns void; it runs its
                // dialogs and database work after this method continues.
                AddNewLookUpItem(_cameraSerialNumbers);
            }
            catch (Exception ex)
            {
                // A failure is both logged and shown to the user, so the command itself never
                // surfaces an exception.
                _loggingService.Error($"Problem adding camera serial method: {ex.Message}", ex);
                await _dialogService.ShowUnexpectedException(ex);
            }
        }

        /// <summary>
        /// Initialize the fields with the last set used.
        /// </summary>
        private void InitializeFields()
        {
            // Pre-fills the form from the most recent saved check; if none exists the form stays
            // empty and no validation runs until the first edit. Lookups are matched by exact,
            // case-sensitive Code, so a code that is no longer in a list leaves that selection
            // null. Checklist answers are copied as-is, while cloud cover, moisture and wind
            // direction are cleared and the numbers reset to 0. Each assignment runs Validate, and
            // it depends on OnNavigatedTo having loaded the lists first.
            var lastCheck = _databaseProvider.GetMobileDatabase().OgiSensitivityChecks.GetLast();

            // If no last check return.
            if (lastCheck == null)
                return;

            // Clouds cover we will not assume.
            SelectedCloudCover = null;

            // Camera make.
            SelectedCameraMake = CameraMakes.FirstOrDefault(m => string.Equals(m.Code, lastCheck.CameraMake));

            // Camera model.
            SelectedCameraModel = CameraModels.FirstOrDefault(m => string.Equals(m.Code, lastCheck.CameraModel));

            // Camera serial.
            SelectedCameraSerial =
                CameraSerialNumbers.FirstOrDefault(s => string.Equals(s.Code, lastCheck.CameraSerial));

            // Cylinder ID.
            SelectedCylinderId = CylinderIds.FirstOrDefault(c => string.Equals(c.Code, lastCheck.CylinderID));

            // Gas mixture.
            SelectedGasMixture = GasMixtures.FirstOrDefault(g => string.Equals(g.Code, lastCheck.GasMixture));

            // Moisture we will not assume.
            SelectedMoisture = null;

            // Wind direction we will not assume.
            SelectedWindDirection = null;

            // IR works.
            IRWorks = lastCheck.IRWorks;

            // Live IR.
            LiveIRInViewfinder = lastCheck.LiveIRInViewfinder;

            // No errors.
            NoErrors = lastCheck.NoErrors;

            // Camera on.
            CameraOn = lastCheck.CameraOn;

            // Enhanced works.
            EnhancedWorks = lastCheck.EnhancedWorks;

            // Focus properly.
            FocusProperly = lastCheck.FocusProperly;

            // High sensitivity works.
            HighSensitivityWorks = lastCheck.HighSensitivityWorks;

            // Distance.
            Distance = 0;

            // Pressure.
            Pressure = 0;

            // Temperature.
            Temperature = 0;

            // Wind speed.
            WindSpeed = 0;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Saves the inspection.
        /// </summary>
        /// <returns>Awaitable task.</returns>
        private async Task SaveInspection()
        {
            // Lookups are stored by Code, and InitializeFields later matches on that same Code to
            // restore selections. Each save gets a new Id and a UTC timestamp, so every save adds
            // a record.
            var result = new OgiSensitivityCheck
            {
                Id = Guid.NewGuid(),
                TechId = _freedomContext.CurrentTech.Id,
                TechName = _freedomContext.CurrentTech?.Name,
                Timestamp = DateTime.UtcNow,
                CameraMake = SelectedCameraMake.Code,
                CameraModel = SelectedCameraModel.Code,
                CameraSerial = SelectedCameraSerial.Code,
                CylinderID = SelectedCylinderId.Code,
                Distance = Distance,
                FlowRate = FlowRate,
                GasMixture = SelectedGasMixture.Code,
                ImageTagEnd = _imageTagEnd,
                ImageTagStart = ImageTagStart,
                Pressure = Pressure,
                SelectedCloudCover = SelectedCloudCover,
                SelectedMoisture = SelectedMoisture,
                VideoTagEnd = VideoTagEnd,
                VideoTagStart = VideoTagStart,
                Temperature = Temperature,
                SelectedWindDirection = SelectedWindDirection,
                WindSpeed = WindSpeed,
                CameraOn = CameraOn,
                LiveIRInViewfinder = LiveIRInViewfinder,
                NoErrors = NoErrors,
                FocusProperly = FocusProperly,
                HighSensitivityWorks = HighSensitivityWorks,
                EnhancedWorks = EnhancedWorks,
                IRWorks = IRWorks,
                CameraDeltaInSeconds = CameraDeltaInSeconds
            };

            // Because of the fresh Id, this call inserts a new record, and GetLast in
            // InitializeFields will then return it on the next visit.
            await _databaseProvider.GetMobileDatabase().OgiSensitivityChecks.InsertOrUpdateAsync(result);

            // The toast appears only after the awaited write has completed.
            _toastService.Toast(AppResources.OGISensitivityCheckSaved);
        }

        /// <summary>
        /// Grabs lookup values on navigation.
        /// </summary>
        /// <param name="parameters">Navigation parameters.</param>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // The base handler runs first, and then the lists are loaded before the form is
            // pre-filled.
            base.OnNavigatedTo(parameters);
            try
            {
                // Each list gets the same treatment: load it, localize it, copy it into a new list
                // sorted by rank, and use an empty list if the load returned null.
                var lookups = _databaseProvider.GetMobileDatabase().Lookups;
                var cylinderIds = lookups.GetAll(KnownPicklist.OGICylinderID);
                cylinderIds.LocalizeNone();
                CylinderIds = cylinderIds != null
                    ? new List<ILookupItem>(cylinderIds).SortByRankList()
                    : new List<ILookupItem>();

                var cameraMakes = lookups.GetAll(KnownPicklist.OGICameraMake);
                cameraMakes.LocalizeNone();
                CameraMakes = cameraMakes != null ? new List<ILookupItem>(cameraMakes).SortByRankList() : new List<ILookupItem>();

                var cameraModels = lookups.GetAll(KnownPicklist.OGICameraModel);
                cameraModels.LocalizeNone();
                CameraModels = cameraModels != null
                    ? new List<ILookupItem>(cameraModels).SortByRankList()
                    : new List<ILookupItem>();

                var cameraSerialNumbers = lookups.GetAll(KnownPicklist.OGICameraSerial);
                cameraSerialNumbers.LocalizeNone();
                CameraSerialNumbers = cameraSerialNumbers != null
                    ? new List<ILookupItem>(cameraSerialNumbers).SortByRankList()
                    : new List<ILookupItem>();

                var gasMixtures = lookups.GetAll(KnownPicklist.OGIGasMixture);
                gasMixtures.LocalizeNone();
                GasMixtures = gasMixtures != null ? new List<ILookupItem>(gasMixtures).SortByRankList() : new List<ILookupItem>();
            }
            catch (Exception ex)
            {
                // A load failure is logged and skipped, so the page still opens and
                // InitializeFields still runs with any lists already assigned.
                Log.Error(ex);
            }

            // This must come after the lists are loaded, because it looks up the last check's
            // codes in them.
            InitializeFields();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Pops any dialogs, then navigates to the <see cref="HomePageViewModel"/>.
        /// </summary>
        public void MainPageNavigate()
        {
            // Work is moved to the main thread and not awaited, so the caller returns right away
            // and can be on any thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Popups are cleared first so that the home page is not opened underneath an open
                // dialog.
                await NavigationService.ClearPopupStackAsync();
                await Navigate("HomePage");
            });
        }

        #endregion
    }
}
