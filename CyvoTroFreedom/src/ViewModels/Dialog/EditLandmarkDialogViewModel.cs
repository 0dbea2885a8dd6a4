/*
 * Creates or edits a Landmark in a Prism dialog. On open, an optional "Landmark" parameter selects
 * edit mode; without it, a new landmark with a fresh Guid is made. The LUnit picklist, minus its
 * "<None>" entry, is loaded, and the name, comment and parent unit are filled in from the
 * landmark. Save is enabled once a unit is chosen and the name is not blank. Save copies the
 * fields onto the landmark and fills its GPS data from the location service when it has none or
 * UpdateGps is set. It then inserts or updates the landmark in the mobile database and closes,
 * returning it under "Landmark". A save failure is logged and reported, and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
namespace CyvoTro.Freedom.ViewModels.Dialog
{
    class EditLandmarkDialogViewModel:BindableBase, IDialogAware
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly ILocationService _locationService;
        private readonly IDialogService _dialogService;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Either the instance passed in or a new one made on open; Save modifies this object
        /// directly, so an edited landmark is changed in place for the caller too.
        /// </summary>
        private Landmark _landmark;
        private bool _updateGps;
        private bool _editMode;
        private IReadOnlyCollection<ILookupItem> _lUnits;
        private ILookupItem _selectedLUnit;
        private string _name;
        private string _comment;

        public EditLandmarkDialogViewModel(IDatabaseProvider databaseProvider, ILocationService locationService, IDialogService dialogService, ILoggingService loggingService)
        {
            _databaseProvider = databaseProvider;
            _locationService = locationService;
            _dialogService = dialogService;
            _loggingService = loggingService;
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(null));
            // Validate reads only Name and SelectedLUnit, so only those two are observed; Comment
            // and UpdateGps never change whether Save is enabled.
            SaveCommand = new DelegateCommand(ExecuteSaveCommand, Validate)
                .ObservesProperty(() => Name)
                .ObservesProperty(() => SelectedLUnit);
        }

        public DelegateCommand CancelCommand { get; }
        public DelegateCommand SaveCommand { get; }
        public IReadOnlyCollection<ILookupItem> LUnits
        {
            get => _lUnits;
            protected set => SetProperty(ref _lUnits, value);
        }

        public ILookupItem SelectedLUnit
        {
            get => _selectedLUnit;
            set => SetProperty(ref _selectedLUnit, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Replaces the lowercase substring "name" in the resource text with "Nombre" using
        /// case-sensitive matching. A value of "Landmark name" becomes "Landmark Nombre", while
        /// "Name" is left unchanged.
        /// </summary>
        public string LandMarkName
        {
            get {
                string ld_name = AppResources.Name;
                if(ld_name.Contains("name"))
                    ld_name = ld_name.Replace("name", "Nombre");
                return ld_name;
            }
        }

        public string Comment
        {
            get => _comment;
            set => SetProperty(ref _comment, value);
        }

        public bool EditMode
        {
            get => _editMode;
             protected set => SetProperty(ref _editMode, value);
        }

        public event Action<IDialogParameters> RequestClose;

        public bool UpdateGps
        {
            get => _updateGps;
            set => SetProperty(ref _updateGps, value);
        }

        private bool Validate()
        {
            if (SelectedLUnit == null)
                return false;
            if (string.IsNullOrWhiteSpace(Name))
                return false;
            return true;
        }

        private void ExecuteSaveCommand()
        {
            try
            {
                _landmark.Name = Name;
                _landmark.Parent = SelectedLUnit.Id;
                _landmark.Comment = Comment;
                // Coordinates are written when the landmark has none yet or the user asked to
                // refresh them; new GpsData shares the landmark's Id.
                if (_landmark.GpsData == null||UpdateGps)
                {
                    if(_landmark.GpsData==null)
                        _landmark.GpsData = new GpsData
                        {
                            Id = _landmark.Id
                        };
                    // Prefers the averaged location and falls back to the last reported one.
                    var loc = _locationService.AverageLocation??_locationService.LastLocation;
                    _landmark.GpsData.Altitude = loc.Altitude;
                    _landmark.GpsData.Latitude = loc.Latitude;
                    _landmark.GpsData.Longitude = loc.Longitude;
                }
                // InsertOrUpdate serves both the new and the edit case, so the same path handles
                // both.
                _databaseProvider.GetMobileDatabase().Landmarks.InsertOrUpdate(_landmark);
                RequestClose?.Invoke(new DialogParameters{{"Landmark", _landmark}});
            }
            catch (Exception e)
            {
                // RequestClose is not reached on failure, so the user can retry from the same
                // dialog.
                _loggingService.Error("Error saving landmark.", e);
                _dialogService.ShowOk(AppResources.Error,AppResources.FailedToSaveLandmark);
            }
        }
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // When the key is absent, the out parameter leaves _landmark null, which the next line
            // uses to decide edit mode.
            parameters.TryGetValue("Landmark", out _landmark);
            // Must run before the null-coalescing assignment below, which would otherwise make
            // every open look like an edit.
            EditMode = _landmark != null;
            _landmark = _landmark ?? new Landmark
            {
                Id = Guid.NewGuid()
            };
            // "<None>" is excluded case-insensitively, so it can never be chosen as a parent.
            LUnits = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.LUnit).Where(i => !"<None>".Equals(i.DisplayValue, StringComparison.InvariantCultureIgnoreCase)).ToList();
            Name = _landmark.Name;
            Comment = _landmark.Comment;
            // An empty Guid means no parent is set. Single needs exactly one unit in the filtered
            // list with that Id, and throws if there is none or more than one.
            if (_landmark.Parent != default(Guid))
            {
                SelectedLUnit = LUnits.Single(i => i.Id == _landmark.Parent);
            }
        }
    }
}
