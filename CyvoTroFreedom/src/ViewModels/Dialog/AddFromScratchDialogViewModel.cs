/*
 * Runs a dialog where the user builds a new component by hand, then hands the finished component
 * back to the caller. When the dialog opens, it reads property definitions and picklists from the
 * mobile database and wraps each visible definition in a property view model chosen by the
 * definition's declared type. It then groups these view models with the Required group first. Each
 * property calls back into Validate, which enables or disables the save command, and changing a
 * lookup value refills the dependent type and subtype lists. Saving refuses a tag already used in
 * the chosen location unit; otherwise it copies every set value into a new component from the
 * factory and closes with it under "NewComponent". Destroy undoes the callbacks and handlers wired
 * up on open.
 */
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Views.Dialog;
using Cyvotro.Common.Extensions.Task;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
	internal class AddFromScratchDialogViewModel : BindableBase, IDialogAware, IDestructible
	{
		#region Private Fields

		private readonly ComponentFactory _componentFactory;
		private readonly ILoggingService _loggingService;
		private readonly FreedomContext _freedomContext;
		private readonly IDialogService _dialogService;
		private readonly ILocationService _locationService;
		private readonly IDatabaseProvider _databaseProvider;
		/// <summary>
		/// Grouped by each property's Group key and assigned near the end of OnDialogOpened, so it
		/// stays null until opening succeeds; Validate, Lookup_PropertyChanged and ExecuteSave all
		/// read it.
		/// </summary>
		private IEnumerable<IGrouping<string, ScratchPropertyViewModel>> _properties;
		private bool _isValid;

		/// <summary>
		/// Definitions whose Name appears here get no editor in the dialog; save writes Latitude
		/// and Longitude from the location service instead.
		/// </summary>
		private readonly List<String> _hiddenProperties = new List<string>{
			"ComponentProfile"
			, "Altitude"
			, "Longitude"
			, "Latitude"
		};

		#endregion Private Fields

		#region Public Constructors

		public AddFromScratchDialogViewModel(ComponentFactory componentFactory, ILoggingService loggingService, FreedomContext freedomContext, IDialogService dialogService, ILocationService locationService, IDatabaseProvider databaseProvider) {
			_componentFactory = componentFactory;
			_loggingService = loggingService;
			_freedomContext = freedomContext;
			_dialogService = dialogService;
			_locationService = locationService;
			_databaseProvider = databaseProvider;

			// Closing with null parameters gives the caller no "NewComponent" entry, which marks a
			// cancelled dialog.
			CancelCommand = new DelegateCommand(() => {
				RequestClose?.Invoke(null);
			});

			// ObservesProperty re-queries CanExecute on every IsValid change, so the save button
			// follows Validate; IsValid starts false, so saving is disabled until Validate first
			// reports every property valid.
			SaveCommand = new DelegateCommand(ExecuteSave, () => this.IsValid)
				.ObservesProperty(() => this.IsValid);

			// The CanExecute guard blocks a second location description editor while one is open;
			// EditLocationDescription also checks the flag in case the command is invoked anyway.
			LocationDescriptionCommand = new DelegateCommand<ScratchPropertyViewModel>(EditLocationDescription, vm => !IsLocationDescriptionEditorOpen)
				.ObservesProperty(() => IsLocationDescriptionEditorOpen);

			// EditField acts only on String and Decimal properties; any other type passed here
			// does nothing.
			EditCommand = new DelegateCommand<ScratchPropertyViewModel>(EditField);
		}

		#endregion Public Constructors

		#region Public Properties

		/// <summary>
		/// Holds every definition, hidden ones included; later code uses it to map a view model's
		/// Name, which is the definition Label, back to the definition Name.
		/// </summary>
		public IReadOnlyCollection<ComponentDefinitionProperty> ComponentDefinitionProperties { get; set; }

		public static String ActiveWhyLabel => AppResources.ActiveWhy;

		public string Title => AppResources.NewComponentFromScratch;

		public event Action<IDialogParameters> RequestClose;

		public IEnumerable<IGrouping<string, ScratchPropertyViewModel>> Properties {
			get => _properties;
			protected set => SetProperty(ref _properties, value);
		}

		public DelegateCommand CancelCommand { get; }

		public DelegateCommand SaveCommand { get; }

		public DelegateCommand<ScratchPropertyViewModel> EditCommand { get; }

		public DelegateCommand<ScratchPropertyViewModel> LocationDescriptionCommand { get; }

		public bool CanCloseDialog() {
			return true;
		}

		public void OnDialogClosed() {
		}

		public void OnDialogOpened(IDialogParameters parameters) {
			try {
				var db = _databaseProvider.GetMobileDatabase();
				ComponentDefinitionProperties = db.ComponentPropertyDefinitions.GetAll();
				// This component is discarded; OnDialogOpened uses it only to look up a property's
				// LookupType when no picklist matches the definition's Source or Name.
				var tmp = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);
				var pList = new List<ScratchPropertyViewModel>();
				// Start with required so that we can use them for searching for existing Components that match our tag and other logic
				var activeWhyL = db.Lookups.GetAll(KnownPicklist.ActiveWhy)
					.Where(a => !a.IsDeleted && a.Id != Guid.Empty).Cast<ILookupItem>().OrderByRank().ToList();
				// Active-why is always required, and DisplayOrder -1 sorts it ahead of other
				// required fields; deleted and Guid.Empty entries were removed above, so the user
				// must pick a real reason.
				pList.Add(new LookupScratchPropertyViewModel {
					Name = ActiveWhyLabel
					, Values = activeWhyL.Select(a => a.DisplayValue).ToList()
					, Lookups = activeWhyL
					, Type = PropertyType.Lookup
					, IsRequired = true
					, Group = AppResources.Required
					, DisplayOrder = -1
					, Value = null
					, ParentValidate = Validate
				});
				// Type strings are compared case-insensitively, and any type not matched below
				// falls through as PropertyType.String; "Guid[]" definitions get no field at all.
				foreach (var p in ComponentDefinitionProperties.Where(p => !_hiddenProperties.Contains(p.Name)).OrderBy(p => p.DisplayOrder)) {
					PropertyType pType = PropertyType.String;
					if (String.Equals(p.Type, "decimal", StringComparison.InvariantCultureIgnoreCase)) {
						pType = PropertyType.Decimal;
					} else if (String.Equals(p.Type, "bool", StringComparison.InvariantCultureIgnoreCase) || String.Equals(p.Type, "boolean", StringComparison.InvariantCultureIgnoreCase)) {
						pType = PropertyType.Boolean;
						// A required boolean starts at No, and an optional one starts at
						// NotSetLabel, which ExecuteSave treats as unset; optional booleans keep
						// the definition's group, unlike plain fields.
						pList.Add(new BooleanScratchPropertyViewModel {
							Name = p.Label
							, Type = pType
							, IsRequired = p.IsRequired
							, Value = (p.IsRequired ? AppResources.No : BooleanScratchPropertyViewModel.NotSetLabel)
							, Group = p.IsRequired ? AppResources.Required : p.Group
							, DisplayOrder = p.DisplayOrder
							, ParentValidate = Validate
						});
						continue;
					} else if (String.Equals(p.Type, "int", StringComparison.InvariantCultureIgnoreCase) || String.Equals(p.Type, "integer", StringComparison.InvariantCultureIgnoreCase)) {
						pType = PropertyType.Integer;
					} else if (String.Equals(p.Type, "Guid", StringComparison.InvariantCultureIgnoreCase)) {
						pType = PropertyType.Lookup;
						var isR = p.IsRequired;
						// Lookup lists are resolved in order: picklist named by Source, then
						// picklist named by Name, then the template component's LookupType keyed
						// by Source and then by Name; if all of these fail, the definition gets no
						// field.
						var lu = _databaseProvider.GetMobileDatabase().Lookups.GetAll(p.Source)?.Where(l => !l.IsDeleted).SortByRankIEnumerable();
						if (lu == null) {
							lu = _databaseProvider.GetMobileDatabase().Lookups.GetAll(p.Name)?.Where(l => !l.IsDeleted).SortByRankIEnumerable();
						}
						IEnumerable<ILookupItem> lookups = lu;
						if (lookups == null) {
							if (tmp.ComponentProperties.ContainsKey(p.Source)) {
								var cp = tmp.ComponentProperties[p.Source];
								lookups = _databaseProvider.GetMobileDatabase().Lookups.GetAll(cp.LookupType).SortByRankIEnumerable();
							} else if (tmp.ComponentProperties.ContainsKey(p.Name)) {
								var cp = tmp.ComponentProperties[p.Name];
								lookups = _databaseProvider.GetMobileDatabase().Lookups.GetAll(cp.LookupType).SortByRankIEnumerable();
							}
						}
						if (lookups == null) {
							continue;
						}
						// Type offers only top-level entries, that is, entries with no parent.
						if (String.Equals(p.Name, "Type", StringComparison.InvariantCultureIgnoreCase)) {
							lookups = lookups.Where(o => !o.ParentId.HasValue);
						}
						// SubType and SubSubType start with only their Guid.Empty entries and are
						// never required here; Lookup_PropertyChanged loads their real choices
						// once the parent level is picked. Other required lookups lose the
						// Guid.Empty entry so a real choice is forced.
						if (String.Equals(p.Name, "SubType", StringComparison.InvariantCultureIgnoreCase) || String.Equals(p.Name, "SubSubType", StringComparison.InvariantCultureIgnoreCase)) {
							isR = false;
							lookups = lookups.Where(o => o.Id == Guid.Empty);
						} else if (isR) {
							lookups = lookups.Where(l => l.Id != Guid.Empty);
						}
						var ls = lookups.ToList();
						pList.Add(new LookupScratchPropertyViewModel {
							Name = p.Label
							, Values = ls.Select(l => l.DisplayValue).ToList()
							, Lookups = ls
							, Type = pType
							, Value = null
							, IsRequired = isR
							, Group = p.IsRequired ? AppResources.Required : p.Group
							, DisplayOrder = p.DisplayOrder
							, ParentValidate = Validate
						});
						continue;
					} else if (String.Equals(p.Type, "Guid[]", StringComparison.InvariantCultureIgnoreCase)) {
						continue;
					}
					// Plain fields go into Required or Other, ignoring the definition's own Group.
					pList.Add(new ScratchPropertyViewModel {
						Name = p.Label
						, Type = pType
						, IsRequired = p.IsRequired
						, Group = p.IsRequired ? AppResources.Required : AppResources.Other
						, DisplayOrder = p.DisplayOrder
						, ParentValidate = Validate
					});
				}
				// Both coordinates stay 0 when the location service is disabled.
				decimal currentLatitude = 0.0M;
				decimal currentLongitude = 0.0M;
				if (_locationService.IsEnabled) {
					currentLatitude = (decimal)_locationService.LastLocation.Latitude;
					currentLongitude = (decimal)_locationService.LastLocation.Longitude;
				}
				try {
					pList.FirstOrDefault(p => p.Name == "Latitude").Value = currentLatitude;
					pList.FirstOrDefault(p => p.Name == "Longitude").Value = currentLongitude;
				} catch (Exception) {
					// Lat/Lng might be missing
				}
				// Sorts properties by required first, then DisplayOrder, then Name, and keeps that
				// order inside each group. Groups are ordered with Required first and the rest
				// alphabetically, so "Other", "Required", "Details" become Required, Details,
				// Other.
				Properties = pList.OrderByDescending(p => p.IsRequired).ThenBy(p => p.DisplayOrder).ThenBy(p => p.Name).GroupBy(p => p.Group).OrderByDescending(v => v.Key == AppResources.Required).ThenBy(v => v.Key).ToList();
				// Handlers are attached only after Properties is set, because the handler searches
				// Properties; Destroy removes them.
				foreach (var lookupProperty in pList.Where(p => p is LookupScratchPropertyViewModel)) {
					lookupProperty.PropertyChanged += Lookup_PropertyChanged;
				}
			} catch (Exception e) {
				// If anything throws before Properties is assigned, the dialog shows no fields and
				// only the log records why.
				_loggingService.Error("Problem initializing new component from scratch: " + e.Message, e);
			}
		}

		/// <summary>
		/// Cascades lookup choices: picking a Type clears SubType and loads the Type's children as
		/// its options; picking a SubType does the same for SubSubType. Any failure, such as a
		/// missing Type definition, is only logged.
		/// </summary>
		private void Lookup_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			try {
				if (e.PropertyName == "Value") {
					var changed = sender as LookupScratchPropertyViewModel;
					// View models are named by definition Label, so the changed property is
					// identified by comparing labels, not definition names.
					if (changed.Name == ComponentDefinitionProperties.First(p => string.Equals(p.Name, "Type", StringComparison.InvariantCultureIgnoreCase)).Label) {
						var subType = Properties.SelectMany(p => p).FirstOrDefault(p => p.Name == ComponentDefinitionProperties.First(d => string.Equals(d.Name, "SubType", StringComparison.InvariantCultureIgnoreCase)).Label) as LookupScratchPropertyViewModel;
						subType.Value = null;
						// When the Type is cleared to an empty value, SubType is cleared, but its
						// option list keeps the previous choices.
						if (!string.IsNullOrEmpty(changed.GetStringValue())) {
							// The selected entry is matched by display value against the field's
							// string value.
							var selectedType = changed.Lookups.First(l => l.DisplayValue == changed.GetStringValue());
							// Children are the ComponentType picklist entries whose ParentId
							// equals the selected entry's Id, in rank order.
							var lookup = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ComponentType)
								.Where(l => !l.IsDeleted).Where(o => o.ParentId == selectedType.Id).OrderByRank();
							var list = lookup.Cast<ILookupItem>().ToList();
							subType.Lookups = list;
							subType.Values = list.Select(l => l.DisplayValue).ToList();
						}// New SubTypes come in as a null Guid which is then replicated into the new Component correctly.
					} else if (changed.Name == ComponentDefinitionProperties.First(p => string.Equals(p.Name, "SubType", StringComparison.InvariantCultureIgnoreCase)).Label) {
						var subType = Properties.SelectMany(p => p).FirstOrDefault(p => p.Name == ComponentDefinitionProperties.First(d => string.Equals(d.Name, "SubSubType", StringComparison.InvariantCultureIgnoreCase)).Label) as LookupScratchPropertyViewModel;
						subType.Value = null;
						if (!string.IsNullOrEmpty(changed.GetStringValue())) {
							var types = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ComponentType)
								.Where(l => !l.IsDeleted).SortByRankIEnumerable();
							// As with Type, the chosen SubType entry is found by matching display
							// value, and its Id selects the SubSubType choices.
							var selectedSubType = changed.Lookups.First(l => l.DisplayValue == changed.GetStringValue());
							types = types.Where(o => o.ParentId == selectedSubType.Id);
							subType.Lookups = types.ToList();
							subType.Values = types.Select(l => l.DisplayValue).ToList();
						}
					}
				}
			} catch (Exception er) {
				_loggingService.Error(er);
			}
		}

		/// <summary>
		/// Async void, so every exception is caught here; otherwise it would escape to the
		/// synchronization context. An empty or cancelled result leaves Value unchanged, so this
		/// dialog cannot clear a field.
		/// </summary>
		private async void EditField(ScratchPropertyViewModel property) {
			try {
				if (property.Type == PropertyType.String) {
					// The editor is seeded only when Value is already a string; any other value
					// opens an empty editor.
					var results = await _dialogService.ShowDialogAsync(nameof(TextEntryDialog), new DialogParameters { { TextEntryDialogPackage.Key, new TextEntryDialogPackage { Title = AppResources.Edit + " " + property.Name, Text = property.Value as String } } });
					var text = results?.Parameters?.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);
					if (String.IsNullOrEmpty(text?.Text)) { return; }
					property.Value = text.Text;
				} else if (property.Type == PropertyType.Decimal) {
					// Decimal fields use the numeric editor, but the result is still stored as
					// text; GetStringValue later passes it through to the component.
					var results = await _dialogService.ShowDialogAsync(nameof(TextEntryDialog), new DialogParameters { { TextEntryDialogPackage.Key, new TextEntryDialogPackage { Title = AppResources.Edit + " " + property.Name, Text = property.Value as String, IsNumeric = true } } });
					var text = results?.Parameters?.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);
					if (String.IsNullOrEmpty(text?.Text)) { return; }
					property.Value = text.Text;
				}
			} catch (Exception er) {
				_loggingService.Error("Problem editing field in add from scratch: " + er.Message, er);
				_dialogService.ShowUnexpectedException(er).DontWait();
			}
		}

		public bool IsValid {
			get => _isValid;
			set => SetProperty(ref _isValid, value);
		}

		/// <summary>
		/// Each property calls this through ParentValidate; IsValid is true only when no property
		/// in any group reports Invalid.
		/// </summary>
		private void Validate() {
			IsValid = Properties.SelectMany(p => p).All(p => !p.Invalid);
		}

		private async void ExecuteSave() {
			try {
				// First throws when the Tag or LocationUnit definition or field is absent; the
				// outer catch logs it and shows an unexpected-exception dialog.
				var tagDef = ComponentDefinitionProperties.First(p => p.Name == "Tag");
				var lunitDef = ComponentDefinitionProperties.First(p => p.Name == "LocationUnit");
				var tagProp = Properties.SelectMany(p => p).First(p => p.Name == tagDef.Label);
				var lunitProp = Properties.SelectMany(p => p).First(p => p.Name == lunitDef.Label) as LookupScratchPropertyViewModel;
				// Finds components that are not deleted and whose tag matches exactly, ignoring
				// case; the location unit check comes next. For example, if "P-1" exists in unit
				// A, saving "p-1" for unit A is refused, but for unit B it is allowed.
				var srchCriteria = new[] { new SearchCriteria() { CaseInsensitive = true, MatchType = MatchType.Exact, Property = "Tag", Value = tagProp.GetStringValue() } };
				var cs = await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.TagAndNotDeleted, srchCriteria);

				// The chosen location unit entry is recovered by matching the field's display
				// value against its lookup list.
				var lunit = lunitProp.Lookups.First(l => l.DisplayValue == lunitProp.GetStringValue());
				if (cs.Any(m => m.GetGuidProperty("LocationUnit") == lunit.Id)) {
					await _dialogService.ShowOkAsync("Tag Already Exists", $"Tag {tagProp.GetStringValue()} already exists in LUnit {lunit.Code}");
					return;
				}
				var newComponent = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);
				foreach (var dt in Properties.SelectMany(p => p)) {
					// Skips blank values, "<None>" and the boolean not-set label, so those
					// properties keep whatever the factory set.
					if (!String.IsNullOrWhiteSpace(dt.Value?.ToString()) && !"<None>".Equals(dt.Value) && !BooleanScratchPropertyViewModel.NotSetLabel.Equals(dt.Value)) {
						if (dt.Name == ActiveWhyLabel) {
							if (dt is LookupScratchPropertyViewModel swlk) {
								// The active-why choice is stored as the Id string of the matching
								// reason under ProfileChangeReasonId, not under a definition name.
								newComponent.ComponentProperties["ProfileChangeReasonId"].OriginalValue = swlk.Lookups.FirstOrDefault(l => l.DisplayValue.Equals(dt.Value))?.Id.ToString();
								newComponent.ComponentProperties["ProfileChangeReasonId"].Value = newComponent.ComponentProperties["ProfileChangeReasonId"].OriginalValue;
								continue;
							}
						}
						// Maps the display label back to its definition; labels that match no
						// definition are skipped.
						var def = ComponentDefinitionProperties.FirstOrDefault(p => p.Label == dt.Name);
						if (def is null) { continue; }
						// If the component already has this property, OriginalValue and Value are
						// both set, with lookup display values turned into Id strings; otherwise a
						// new ComponentProperty is added.
						if (newComponent.IsPropertyValid(def.Name)) {
							if (dt.Type == PropertyType.Lookup) {
								if (dt is LookupScratchPropertyViewModel swlk) {
									newComponent.ComponentProperties[def.Name].OriginalValue = swlk.Lookups.FirstOrDefault(l => l.DisplayValue.Equals(dt.Value))?.Id.ToString();
								} else {
									newComponent.ComponentProperties[def.Name].OriginalValue = dt.GetStringValue();
								}
							} else {
								newComponent.ComponentProperties[def.Name].OriginalValue = dt.GetStringValue();
							}
							newComponent.ComponentProperties[def.Name].Value = newComponent.ComponentProperties[def.Name].OriginalValue;
						} else {
							var orgValue = dt.Value.ToString();
							if (dt.Type == PropertyType.Lookup) {
								if (dt is LookupScratchPropertyViewModel swlk) {
									orgValue = swlk.Lookups.FirstOrDefault(l => l.DisplayValue.Equals(dt.Value))?.Id.ToString();
								}
							}
							// A new property gets a fresh PropertyId, while Id carries the
							// component's own ComponentId.
							newComponent.ComponentProperties.Add(def.Name, new ComponentProperty {
								PropertyId = Guid.NewGuid()
								, Id = newComponent.ComponentId
								, Name = def.Name
								, Type = def.Type
								, OriginalValue = orgValue
								, Value = orgValue
							});
						}
					}
				}
				decimal currentLatitude = 0.0M;
				decimal currentLongitude = 0.0M;
				if (_locationService.IsEnabled) {
					currentLatitude = (decimal)_locationService.LastLocation.Latitude;
					currentLongitude = (decimal)_locationService.LastLocation.Longitude;
				}
				try {
					// Invariant culture keeps the decimal point as "." on every device, so 47.5 is
					// stored as "47.5", never "47,5".
					newComponent.ComponentProperties["Latitude"].Value = currentLatitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
					newComponent.ComponentProperties["Longitude"].Value = currentLongitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
				} catch (Exception) {
					// Lat/Lng might be missing
				}
				// The component is only handed back to the caller; nothing in this method writes
				// it to the database.
				RequestClose?.Invoke(new DialogParameters { { "NewComponent", newComponent } });
			} catch (Exception er) {
				_loggingService.Error("Problem creating new component from scratch: " + er.Message, er);
				_dialogService.ShowUnexpectedException(er).DontWait();
			}
		}

		/// <summary>
		/// Clears ParentValidate and unhooks the lookup handlers so the property view models stop
		/// calling into this dialog after it closes.
		/// </summary>
		public void Destroy() {
			if (Properties != null) {
				foreach (var p in Properties.SelectMany(p => p)) {
					p.ParentValidate = null;
					if (p is LookupScratchPropertyViewModel) {
						p.PropertyChanged -= Lookup_PropertyChanged;
					}
				}
			}
		}

		private bool _isLocationDescriptionEditorOpen = false;

		public bool IsLocationDescriptionEditorOpen {
			get {
				return _isLocationDescriptionEditorOpen;
			}
			set {
				this.SetProperty(ref _isLocationDescriptionEditorOpen, value);
			}
		}

		/// <summary>
		/// The flag is set before the first await and reset in finally, so
		/// LocationDescriptionCommand re-enables after any return or error.
		/// </summary>
		public async void EditLocationDescription(ScratchPropertyViewModel viewModel) {
			if (this.IsLocationDescriptionEditorOpen) {
				return;
			}

			try {
				this.IsLocationDescriptionEditorOpen = true;

				var changeWhys = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync<ILookupItem>(KnownPicklist.ChangeWhy);

				// The last change reason used in this context is preselected when it still exists
				// in the ChangeWhy list.
				var results = await _dialogService.ShowDialogAsync(nameof(LocationDescriptionEditorDialog), new EditLocationDescriptionPropertyPackage {
					CanCarryEdit = false
					, LocationDescription = viewModel.Value?.ToString()
					, ChangeReasons = changeWhys
					, SelectedChangeReason = changeWhys.FirstOrDefault(r => _freedomContext.LastChangeReasonId.HasValue && r.Id == _freedomContext.LastChangeReasonId.Value)
					, SkipChangeReason = true
				});

				// A dialog error is logged and leaves the field's value unchanged.
				if (results.Exception is not null) {
					_loggingService.Error(results.Exception);
					return;
				}

				// The field changes only when the dialog returns an
				// EditLocationDescriptionPropertyPackage; any other result is ignored.
				if (results.Parameters is not EditLocationDescriptionPropertyPackage package) {
					return;
				}

				viewModel.Value = package.LocationDescription;
				return;
			} catch (Exception er) {
				_loggingService.Error("Problem editing location in add from scratch: " + er.Message, er);
				_dialogService.ShowUnexpectedException(er).DontWait();
			} finally {
				this.IsLocationDescriptionEditorOpen = false;
			}
		}

		#endregion Public Methods
	}
}
