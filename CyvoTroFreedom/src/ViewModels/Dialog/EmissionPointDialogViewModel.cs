/*
 * Lets the user pick an emission point for a leaking tag, or add a new one. On open it loads the
 * emission points from the mobile database, keeps one per description and shows them filtered by
 * FilterText. Selecting any non-null item closes the dialog at once with that point in an
 * EmissionPointDialogPackage. When a setting allows adding and the typed text matches no shown
 * description exactly, the add command inserts a point named by that text, reloads the list and
 * selects the new point, which also closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class EmissionPointDialogViewModel : DialogViewModelBase
    {
        private readonly IDialogService          _dialogService;
        private readonly ILoggingService         _loggingService;
        private readonly IDatabaseProvider       _databaseProvider;
        private          EmissionPoint           _selectedEmissionPoint;
        private          string                  _filterText;
        private          List<EmissionPoint>     _allEmissionPoints;
        private          List<EmissionPoint>     _emissionPoints;
        private          bool                    _canAdd;
        private          string                  _message;

        /// <summary>
        /// Read from the optional "Tag" parameter and placed into Message.
        /// </summary>
        public string       Tag            { get; set; }
        public string       Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        } 
        public bool         CanAdd
        {
            get => _canAdd;
            protected set => SetProperty(ref _canAdd, value);
        }

        public List<EmissionPoint> EmissionPoints
        {
            get => _emissionPoints;
            protected set => SetProperty(ref _emissionPoints, value);
        }

        public EmissionPoint SelectedEmissionPoint
        {
            get => _selectedEmissionPoint;
            set
            {
                SetProperty(ref _selectedEmissionPoint, value);
                // Clearing the selection only stores null, while any real item closes the dialog
                // in the lines below.
                if (value == null) return;

                Close(new EmissionPointDialogPackage
                {
                    SelectedEmissionPoint = value
                });
            }
        }
        public string       FilterText
        {
            get => _filterText;
            set
            {
                SetProperty(ref _filterText, value);
                // Blank text shows the full list. Otherwise the match is a case-insensitive
                // substring of Description, so "valve" matches "Gate Valve 2".
                EmissionPoints = string.IsNullOrWhiteSpace(FilterText)
                                     ? _allEmissionPoints
                                     : _allEmissionPoints.Where(a => a.Description.ToLowerInvariant().Contains(FilterText.ToLowerInvariant()))
                                                         .ToList();
            }
        }

        public DelegateCommand AddEmissionPointCommand { get; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                if (parameters.ContainsKey("Tag"))
                {
                    Tag = parameters.GetValue<string>("Tag");
                }
                var emissionPoints = _databaseProvider.GetMobileDatabase().EmissionPoints.GetAll().OrderByRank();
                // Keep one emission point per description, since the data may hold duplicates.
                _allEmissionPoints = emissionPoints
                                          .GroupBy(e => e.Description)
                                          .Select(g => g.First())
                                          .ToList();
                // Going through the setter fills EmissionPoints with the full list.
                FilterText         = "";
                var setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get("Freedom", "EmissionPointIsEditable");
                // Adding is enabled only when the setting's value is "true" in any letter case;
                // any other value disables it.
                CanAdd             = string.Equals(setting.Value, bool.TrueString, StringComparison.InvariantCultureIgnoreCase);

                Message            = string.Format(AppResources.TagIsLeakingPleaseSelectTheEmissionPoint, Tag);
            }
            catch (Exception ex)
            {
                // An error is logged and the dialog stays open with whatever was loaded before the
                // failure.
                _loggingService.Error("Error Opening EmissionPointDialog", ex);
            }
        }

        public EmissionPointDialogViewModel(IDialogService dialogService, ILoggingService loggingService, IDatabaseProvider databaseProvider) : base(loggingService)
        {
            _dialogService     = dialogService;
            _loggingService    = loggingService;
            _databaseProvider  = databaseProvider;

            AddEmissionPointCommand = new DelegateCommand(ExecuteAddEmissionPoint, () => 
            {
                // Enabled only for non-blank text when no shown description equals it exactly, and
                // this comparison is case-sensitive. Example: typing "Flange" while "flange" is
                // listed still enables adding.
                if (string.IsNullOrWhiteSpace(FilterText) || EmissionPoints == null || !EmissionPoints.All(a => a.Description != FilterText))
                {
                    return false;
                }

                return true;
            }).ObservesProperty(() => FilterText).ObservesProperty(() => EmissionPoints);
        }
        /// <summary>
        /// Runs as async void, so every failure must be caught inside this method.
        /// </summary>
        private async void ExecuteAddEmissionPoint()
        {
            try
            {
                var result = await _dialogService.ShowYesNoAsync(AppResources.AddEmissionPoint, AppResources.AddingAnEmissionPointWillMakeItAvailable);
                // Proceeds only when the confirmation returns 0.
                if (result != 0) return;

                // The typed text is used as SysCode, Code and Description, and IsNew marks the
                // point as created on the device.
                var emissionPoint = new EmissionPoint
                {
                    Id          = Guid.NewGuid(),
                    SysCode     = FilterText,
                    Code        = FilterText,
                    Description = FilterText,
                    IsNew       = true
                };
                await _databaseProvider.GetMobileDatabase().EmissionPoints.InsertAllAsync(new[] { emissionPoint });
                var emissionPoints = await _databaseProvider.GetMobileDatabase().EmissionPoints.GetAllAsync();

                // Keep one emission point per description, since the data may hold duplicates.
                _allEmissionPoints = (emissionPoints.GroupBy(e => e.Description)
                                                    .Select(g => g.First())
                                                    .OrderByDescending(e => e.Rank)  // Since there can be multiple EPs with the same description, we order by rank to display the newest EP first. Caution: This fix will display the latest EP, but there's a slight chance this may not be the EP the grid was associated with since multiple EPs' can have the same description/display value.
                                                    .ThenBy(e => e.Description)).ToList();
                
                // Re-assigning the same text reruns the setter, so EmissionPoints is rebuilt from
                // the reloaded list.
                FilterText         = FilterText;

                // Assigning the match closes the dialog with the new point.
                SelectedEmissionPoint = EmissionPoints.FirstOrDefault(a => a.Description == FilterText);
            }
            catch (Exception e)
            {
                _loggingService.Error("Problem adding emission point: " + e.Message, e);
                await _dialogService.ShowUnexpectedException(e);
            }
        }
    }
}
