/*
 * Shows the components of the tours passed in on navigation as grid rows, and supports cell edits,
 * "carried" edits that can be re-applied to other rows, copying a component and reconciliation.
 * OnNavigatedToAsync stores the tour ids and LoadData builds the rows, then RestoreState brings
 * back the selected component and carried edits saved in settings. Carried edits come from cell
 * edits and from the component details dialog, and ApplyCarriedEdits writes them onto the selected
 * row using a change reason cached in the shared FreedomContext. After an edit, a row is replaced
 * with a fresh row object rather than mutated, so the grid redraws it. SaveState runs when leaving
 * the page and before reconciliation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyvotro.Common.Extensions.Enumerable;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Controllers.FixTag;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.ViewModels.Core;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;

namespace CyvoTro.Freedom.ViewModels
{
    internal class FixTagPageViewModel : ViewModelBase
    {
        private readonly EditComponentController _editController;
        private readonly IDialogService _dialogService;
        private readonly FixTagDoneController _fixTagDoneController;
        private readonly CopyComponentController _copyComponentController;
        /// <summary>
        /// Shared context whose LastChangeReasonId, once it has a value, lets ApplyCarriedEdits
        /// skip the change-reason prompt.
        /// </summary>
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;
        public DelegateCommand<DataGridCellInfo> EditCellCommand { get; }
        public ICommand ApplyCarriedEditsCommand { get; }
        public ICommand ViewComponentCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand ReconcileCommand { get; }
        public ICommand ClearCarriedCommand { get; }
        /// <summary>
        /// Rows in display order: ReRenderRow swaps entries in place and a copied component is
        /// inserted directly after its source row.
        /// </summary>
        public ObservableCollection<FixTagComponentRowViewModel> Components { get; } = new ObservableCollection<FixTagComponentRowViewModel>();
        /// <summary>
        /// The methods that add to this list match on PropertyDef.Id, so each property definition
        /// gets one entry.
        /// </summary>
        public ObservableCollection<CarriedEditViewModel> CarriedEdits { get; } = new ObservableCollection<CarriedEditViewModel>();

        /// <summary>
        /// This is computed, so no notification fires on its own; each method here that changes
        /// CarriedEdits raises PropertyChanged for it so the commands observing it re-check
        /// CanExecute.
        /// </summary>
        public bool HasCarriedEdits => CarriedEdits.Any();

        public FixTagPageViewModel(INavigationService navigationService, Cyvotro.Common.Services.ILoggingService loggingService,
            EditComponentController editController,
            IDialogService dialogService, FixTagDoneController fixTagDoneController, CopyComponentController copyComponentController,
            FreedomContext freedomContext, IDatabaseProvider databaseProvider) : base(navigationService, loggingService)
        {
            _editController = editController;
            _dialogService = dialogService;
            _fixTagDoneController = fixTagDoneController;
            _copyComponentController = copyComponentController;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
            EditCellCommand = new DelegateCommand<DataGridCellInfo>(ExecuteEditCell);
            // ObservesProperty re-evaluates the CanExecute lambda whenever HasCarriedEdits or
            // SelectedRow raises a change, enabling or disabling the button.
            ApplyCarriedEditsCommand = new DelegateCommand(ApplyCarriedEdits, () => HasCarriedEdits && SelectedRow != null).ObservesProperty(() => HasCarriedEdits).ObservesProperty(() => SelectedRow);
            CopyCommand = new DelegateCommand(ExecuteCopyCommand, () => SelectedRow != null).ObservesProperty(() => SelectedRow);
            // No CanExecute, so reconciliation is available even with no selection.
            ReconcileCommand = new DelegateCommand(ExecuteReconcileCommand);
            ClearCarriedCommand = new DelegateCommand(ExecuteClearCarriedCommand, () => HasCarriedEdits).ObservesProperty(() => HasCarriedEdits);
            ViewComponentCommand = new DelegateCommand(ExecuteViewComponentCommand, () => SelectedRow != null).ObservesProperty(() => SelectedRow);
        }

        /// <summary>
        /// Opens the details dialog for the selected row, refreshes the row afterwards, then merges
        /// any carried edits the dialog returns into CarriedEdits.
        /// </summary>
        private async void ExecuteViewComponentCommand()
        {
            var rowViewModel = SelectedRow as FixTagComponentRowViewModel;
            if (rowViewModel == null)
            {
                Log.Error("Selected row should not be empty.");
                return;
            }
            var nav = new ComponentDetailsDialogNavigationParameters() { Component = rowViewModel.Component };
            var result = await _dialogService.ShowDialogAsync("ComponentDetailsDialog",
                nav);
            if (result.Exception != null)
            {
                Log.Error(result.Exception);
                return;
            }

            // A null Parameters result leaves the row untouched and adds no carried edits.
            if (result.Parameters == null) return;

            //Need to refresh everything

            rowViewModel.UpdateProperties();
            // After this, SelectedRow is a new row object, but rowViewModel still shares the same
            // Component, so the lookup below reads current values.
            ReRenderRow(rowViewModel);

            if (!(result.Parameters is ComponentDetailsDialogNavigationParameters returnedParams) || returnedParams.CarriedEdits == null) return; //No need to go any further.

            foreach (var carriedEditKv in returnedParams.CarriedEdits)
            {
                // Matching is by definition Id: an existing entry keeps its Apply flag and only
                // its value changes, while a new entry starts with Apply ticked.
                var existingCE = CarriedEdits.FirstOrDefault(ce => ce.PropertyDef.Id == carriedEditKv.Key.Id);

                //Update the existing CE or add a new CE
                if (existingCE == null)
                {
                    existingCE = new CarriedEditViewModel(carriedEditKv.Key) { Apply = true };
                    CarriedEdits.Add(existingCE);
                }
                existingCE.Value = carriedEditKv.Value;

                // The display text is taken from the row's component, not from the returned value,
                // and falls back to the raw value only when the helper returns null.
                existingCE.DisplayValue = GetLookupDisplayValue(carriedEditKv.Key.Name) ?? carriedEditKv.Value;
            }
            RaisePropertyChanged(nameof(HasCarriedEdits));

            // Gives the lookup Code when the property holds a Guid, an empty string for a
            // guid-typed property with a null value or one holding Guid.Empty, and null otherwise.
            // For example, a value of "12" is not a Guid, so it returns null and the carried value
            // itself is displayed.
            string GetLookupDisplayValue(string propertyName)
            {
                if (!rowViewModel.Component.ComponentProperties.TryGetValue(propertyName, out var property))
                    return null;

                // If no lookup has that Id, the null-conditional yields null and the caller falls
                // back to the raw value.
                if (!string.IsNullOrWhiteSpace(property.Value) && Guid.TryParse(property.Value, out var lookupId))
                    return _databaseProvider.GetMobileDatabase().Lookups.Get(lookupId)?.Code;

                if ((property.Type.Contains("guid", StringComparison.OrdinalIgnoreCase) && property.Value == null) || property.Value == Guid.Empty.ToString())
                    return string.Empty;

                return null;
            }
        }

        /// <summary>
        /// Clears every carried edit, but only after the user answers Yes.
        /// </summary>
        private async void ExecuteClearCarriedCommand()
        {
            var result = await _dialogService.ShowYesNoAsync("Confirm Clearing Carried Edits", "Are you sure you want to clear the carried edits?");
            if (result != DialogResult.Yes)
                return;

            CarriedEdits.Clear();
            RaisePropertyChanged(nameof(HasCarriedEdits));
        }

        private void ExecuteReconcileCommand()
        {
            // Settings are saved first because LoadData ends with RestoreState, which reads them
            // to restore the selection and carried edits after the reload.
            SaveState();
            // The dialog receives a copy of the row list, and the rows are rebuilt from the
            // database once it closes, so changes made during reconciliation show up in the grid.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await _dialogService.ShowDialogAsync("FixTagReconciliationDialog", new DialogParameters { { "Components", Components.ToList() } });
                LoadData();
            });
        }

        /// <summary>
        /// Asks for an "Active Why" reason, copies the selected component with it and inserts the
        /// new row right after the source row; any failure is logged and reported in a dialog.
        /// </summary>
        private async void ExecuteCopyCommand()
        {
            try
            {
                var row = SelectedRow as FixTagComponentRowViewModel;

                if (row == null)
                    return;

                // Only display values are offered, with blank entries and the "<None>" placeholder
                // removed.
                var activeWhys = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy))
                    .Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && l.DisplayValue != "<None>").Select(l=>l.DisplayValue).ToList();

                var result = await _dialogService.ShowChoiceAsync("Select Active Why", "Select a reason why you are adding a new component.", activeWhys);

                if (string.IsNullOrWhiteSpace(result))
                    return;

                // The choice is matched back by DisplayValue against a fresh read of the picklist;
                // if nothing matches, First throws and the catch below reports the error.
                var activeWhy = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy)).First(l => l.DisplayValue == result);

                var copied = await _copyComponentController.CopyToAdd(row.Component, activeWhy);

                // A null copy means the controller produced nothing, so the list is left
                // unchanged.
                if (copied == null)
                    return;

                // If the row is no longer in the list, IndexOf returns -1 and the copy is inserted
                // at position 0.
                var idx = Components.IndexOf(row);
                Components.Insert(idx + 1, new FixTagComponentRowViewModel(copied, _databaseProvider, _fixTagDoneController));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await _dialogService.ShowOkAsync("Error", "An error occurred while copying the component");
                return;
            }
        }

        /// <summary>
        /// Writes every ticked carried edit onto the selected row's component, asking once for a
        /// change reason, then saves the component and redraws the row.
        /// </summary>
        private async void ApplyCarriedEdits()
        {
            var row = SelectedRow as FixTagComponentRowViewModel;

            if (row == null)
                return;

            // Having carried edits is not enough: at least one of them must be ticked.
            if (!CarriedEdits.Any(ce => ce.Apply))
            {
                await _dialogService.ShowOkAsync("No carried edits to apply", "You must have at least one carried edit selected to apply");
                return;
            }

            // The change reason is prompted for only when none is cached. Choices are shown and
            // matched by Code, and the chosen Id is stored in the shared context, so later applies
            // reuse it without asking.
            if (!_freedomContext.LastChangeReasonId.HasValue)
            {
                var changeWhys = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
                var changeWhyResult = await _dialogService.ShowChoiceAsync("Select Change Why", "Select the reason the property values have changed.", changeWhys.Select(l=>l.Code).ToList());

                if (string.IsNullOrWhiteSpace(changeWhyResult))
                    return;

                var newId = changeWhys.First(cw => cw.Code == changeWhyResult).Id;
                _freedomContext.LastChangeReasonId = newId;
            }

            //We need to clear the SubSubType if the Type or SubType are going to be changed and the SubSubType is not being carried. If this is not done Freedom lite will grab the first SubSubType where the type and SubType match which will cause the row to change.
            //Note, we don't have to check for the type here because if the type is changed we will have already used the autoSelect=false parameter and started carrying both type and subsubtype.

            if (!CarriedEdits.Any(ce => ce.Apply && ce.PropertyDef.Name.Equals("subsubtype", StringComparison.OrdinalIgnoreCase)))
            {
                // These clears run before the loop below, so a carried SubType or Type is written
                // after its dependent fields are cleared and is not overwritten.
                if (CarriedEdits.Any(ce => ce.Apply && ce.PropertyDef.Name.Equals("subtype", StringComparison.OrdinalIgnoreCase)))
                {
                    _editController.ApplyPropertyEdit(row.Component, "SubSubType", null, _freedomContext.LastChangeReasonId.Value);
                }
                else if (CarriedEdits.Any(ce => ce.Apply && ce.PropertyDef.Name.Equals("type", StringComparison.OrdinalIgnoreCase)))
                {
                    // Carrying Type without SubType or SubSubType clears both dependent fields.
                    _editController.ApplyPropertyEdit(row.Component, "SubType", null, _freedomContext.LastChangeReasonId.Value);
                    _editController.ApplyPropertyEdit(row.Component, "SubSubType", null, _freedomContext.LastChangeReasonId.Value);
                }
            }
            // Edits are applied in list order, and each one refreshes only its own property on the
            // row.
            foreach (var edit in CarriedEdits.Where(ce => ce.Apply))
            {
                // LastChangeReasonId has a value here, either cached earlier or set by the prompt
                // above.
                _editController.ApplyPropertyEdit(row.Component, edit.PropertyDef.Name, edit.Value, _freedomContext.LastChangeReasonId.Value);
                row.UpdateProperties(edit.PropertyDef.Name);
            }

            // The component is stored once, after all edits have been applied in memory.
            await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)row.Component);
            ReRenderRow(row);
        }

        /// <summary>
        /// Builds a new row object over the same Component and swaps it in, so every cell re-reads
        /// its values. SelectedRow moves to the new instance so it still points at an item in
        /// Components.
        /// </summary>
        private void ReRenderRow(FixTagComponentRowViewModel row)
        {
            var newRow = new FixTagComponentRowViewModel(row.Component, _databaseProvider, _fixTagDoneController);
            Components.Replace(row, newRow);
            SelectedRow = newRow;
        }

        private object _selectedRow;
        public object SelectedRow
        {
            get { return _selectedRow; }
            // SetProperty raises the change that the ObservesProperty commands listen for.
            set { SetProperty(ref _selectedRow, value); }
        }

        /// <summary>
        /// Edits one grid cell through the controller, refreshes the affected row properties and,
        /// when the user asks to carry the edit, records it in CarriedEdits.
        /// </summary>
        private async void ExecuteEditCell(DataGridCellInfo cell)
        {
            var row = cell.Item as FixTagComponentRowViewModel;
            var column = cell.Column as DataGridTypedColumn;

            // Ignores non-row items, untyped columns, and the LastMonitored and Done columns.
            if (row == null || column == null || column.PropertyName == nameof(row.LastMonitored) || column.PropertyName == nameof(row.Done))
                return;

            //Verify we can edit it first:

            var componentDefinitionProperties = await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync();

            // The column name must match a property definition, ignoring case, before any editing
            // is allowed.
            if (componentDefinitionProperties.FirstOrDefault(def => def.Name.Equals(column.PropertyName, StringComparison.InvariantCultureIgnoreCase)) == null)
            {
                await _dialogService.ShowOkAsync($"{column.PropertyName} is not configured as a Freedom property", $"{column.PropertyName} is not configured as a Freedom property. Please ensure that {column.PropertyName} is selected in the Freedom settings in Chateau and re-sync in order to edit this property.");
                return;
            }

            //edit the value:
            var result = await _editController.EditComponentProperty(row.Component, column.PropertyName, EditComponentController.EditComponentPropertyDialogOptions.CarriedEdits | EditComponentController.EditComponentPropertyDialogOptions.AllowLocationDescriptionEditor); //This should also save the edit

            // The result evaluates to false when nothing changed, and then nothing is refreshed or
            // carried.
            if (!result)
                return; //nothing changed.

            // Type, SubType and SubSubType are handled as a group: editing any one refreshes all
            // three and carries all three, so applying them later reproduces the whole
            // combination.
            switch (column.PropertyName)
            {
                case "Type":
                case "SubType":
                case "SubSubType":
                    row.UpdateProperties(nameof(row.Type));
                    row.UpdateProperties(nameof(row.SubType));
                    row.UpdateProperties(nameof(row.SubSubType));

                    if (result.CarryEdit)
                    {
                        AddCarriedEdit(componentDefinitionProperties, row, "Type");
                        AddCarriedEdit(componentDefinitionProperties, row, "SubType");
                        AddCarriedEdit(componentDefinitionProperties, row, "SubSubType");
                        RaisePropertyChanged(nameof(HasCarriedEdits));
                    }
                    break;
                default:
                    row.UpdateProperties(column.PropertyName);
                    if (result.CarryEdit)
                    {
                        AddCarriedEdit(componentDefinitionProperties, row, column.PropertyName);
                        RaisePropertyChanged(nameof(HasCarriedEdits));
                    }
                    break;
            }
            ReRenderRow(row);
        }

        /// <summary>
        /// Builds a carried edit from the row's current value for a property name. It skips
        /// properties that have no definition and turns blank values into null.
        /// </summary>
        private void AddCarriedEdit(IEnumerable<ComponentDefinitionProperty> componentDefinitionProperties, FixTagComponentRowViewModel row, string propertyName)
        {
            var propertyDef = componentDefinitionProperties.FirstOrDefault(def => def.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase));
            if (propertyDef == null)
                return;
            var value = row.Component.GetPropertyValueOrEmpty(propertyName);
            if (string.IsNullOrWhiteSpace(value)) value = null; //NOTE: This is so that we don't repeatedly clear carried edits when adding carried edits.
            var displayValue = row.GetLookupValue(propertyName); //Note, lookups didn't have their display values hydrated from the database, so we have to manually look up the display values here and in GetLookupValue();
            AddCarriedEdit(propertyDef, value, displayValue);
        }

        /// <summary>
        /// Replaces any entry with the same definition Id, so carrying a property again ticks Apply
        /// and moves the entry to the end of the list.
        /// </summary>
        private void AddCarriedEdit(ComponentDefinitionProperty propertyDef, string value, string displayValue)
        {
            //Remove the existing carried edit if it exists.
            var cePresent = CarriedEdits.FirstOrDefault(ce => ce.PropertyDef.Id == propertyDef.Id);
            if (cePresent != null)
                CarriedEdits.Remove(cePresent);

            cePresent = new CarriedEditViewModel(propertyDef)
            {
                Apply = true,
                Value = value,
                DisplayValue = displayValue ?? value //If it's a lookup then display value will contain the value passed to GetLookupValue, otherwise it's blank and you must use value.
            };

            CarriedEdits.Add(cePresent);
        }

        /// <summary>
        /// The tour ids are kept in a field so that LoadData can reload the same components after
        /// reconciliation.
        /// </summary>
        protected override async Task OnNavigatedToAsync(INavigationParameters parameters)
        {
            _toursIds = parameters.GetValue<List<TourExt>>("Tours")
                      .Select(t => t.Id).ToList();

            await LoadData();
        }

        private async Task LoadData()
        {
            // The projection is lazy, so the row objects are created when AddRange enumerates it
            // after Clear.
            var vms = (await _databaseProvider.GetMobileDatabase().Components.GetForToursAsync(_toursIds)).OrderBy(c => c.Tag, new Cyvotro.Common.Util.NaturalComparer()).Select(c => new FixTagComponentRowViewModel(c, _databaseProvider, _fixTagDoneController));
            Components.Clear();
            Components.AddRange(vms);
            // Must run after the rows are added, because the saved component Id is looked up among
            // Components.
            RestoreState();
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            SaveState();
        }

        /// <summary>
        /// Restores the selection by component Id (null if that component is no longer listed) and
        /// replaces the carried edits only when saved JSON is present; otherwise the current edits
        /// stay.
        /// </summary>
        private void RestoreState()
        {
            var savedComponentId = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("FixTag", "LastComponentId");

            if (!string.IsNullOrWhiteSpace(savedComponentId))
            {
                if (Guid.TryParse(savedComponentId, out var componentId))
                {
                    SelectedRow = Components.FirstOrDefault(c => c.Component.ComponentId == componentId);
                }
            }

            var savedEdits = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("FixTag", "CarriedEdits");

            if (!string.IsNullOrWhiteSpace(savedEdits))
            {
                // Deserialises the JSON written by SaveState into new CarriedEditViewModel
                // objects.
                var edits = JsonConvert.DeserializeObject<List<CarriedEditViewModel>>(savedEdits);
                CarriedEdits.Clear();
                CarriedEdits.AddRange(edits);
                RaisePropertyChanged(nameof(HasCarriedEdits));
            }
        }

        /// <summary>
        /// Stores the carried edits as JSON and the selected component Id as two "FixTag" settings;
        /// with no selection the Id is an empty string, which RestoreState skips.
        /// </summary>
        private void SaveState()
        {
            var carriedEditJson = JsonConvert.SerializeObject(CarriedEdits);
            var carriedEditSetting = new SimpleSetting() { PrimaryName = "FixTag", SecondaryName = "CarriedEdits", Type = "String", Value = carriedEditJson };
            _databaseProvider.GetMobileDatabase().SimpleSettings.InsertOrUpdate(carriedEditSetting);

            var savedComponentId = (SelectedRow as FixTagComponentRowViewModel)?.Component?.ComponentId.ToString() ?? string.Empty;
            var lastComponenetSetting = new SimpleSetting() { PrimaryName = "FixTag", SecondaryName = "LastComponentId", Type = "String", Value = savedComponentId };
            _databaseProvider.GetMobileDatabase().SimpleSettings.InsertOrUpdate(lastComponenetSetting);
        }

        /// <summary>
        /// Set in OnNavigatedToAsync and read by every LoadData call.
        /// </summary>
        private List<Guid> _toursIds;
    }
}
