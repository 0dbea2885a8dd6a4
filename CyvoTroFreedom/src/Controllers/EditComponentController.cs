/*
 * Edits a single component property through a dialog. The edit path is chosen from the property's
 * definition type, then the dialog's answer is applied to the component. When the current tech is
 * an approver or the component is new, the value is written straight onto the component property.
 * For an existing component, CreatePropertySuggestion also stages a suggestion, marked approved
 * when the tech is an approver. Properties the component lacks are copied from a lazily built
 * template component. The last change reason chosen is kept on the shared FreedomContext so the
 * next dialog preselects it, and on save each handler writes the whole component to the mobile
 * database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Util;
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers
{
	/// <summary>
	/// Apart from the lazy template, no state is kept between calls; each edit reloads definitions,
	/// picklists and change reasons from the mobile database.
	/// </summary>
	internal class EditComponentController
	{
		/// <summary>
		/// Values combine bitwise; Default (0) turns both features off, and CarriedEdits |
		/// AllowLocationDescriptionEditor gives 3 to enable both.
		/// </summary>
		[Flags]
		public enum EditComponentPropertyDialogOptions
		{
			Default = 0,
			/// <summary>
			/// Copied into each dialog package as CanCarryEdit, so the dialog can offer to carry
			/// the edit; the choice returns in EditComponentPropertyResult.CarryEdit.
			/// </summary>
			CarriedEdits = 1,
			/// <summary>
			/// Only has an effect when the edited property is LocationDescription, where it shows
			/// the button that switches to the location description editor.
			/// </summary>
			AllowLocationDescriptionEditor = 2
		}

		[System.Diagnostics.DebuggerDisplay("Edited = {Edited}, CarryEdit = {CarryEdit}")]
		public class EditComponentPropertyResult
		{
			public bool Edited { get; }
			public bool CarryEdit { get; }

			/// <summary>
			/// Every cancel path returns this one instance; because Equals compares values, a
			/// separately built result with false, false also equals it.
			/// </summary>
			public static EditComponentPropertyResult Cancelled { get; } = new EditComponentPropertyResult(false);

			internal EditComponentPropertyResult(bool edited, bool carryEdit = false)
			{
				Edited = edited;
				CarryEdit = carryEdit;
			}

			/// <summary>
			/// Lets callers test the awaited result directly in an if; the conversion keeps only
			/// Edited, so callers that need CarryEdit must read the property.
			/// </summary>
			public static implicit operator bool(EditComponentPropertyResult result)
			{
				return result.Edited;
			}

			protected bool Equals(EditComponentPropertyResult other)
			{
				return Edited == other.Edited && CarryEdit == other.CarryEdit;
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(null, obj))
				{
					return false;
				}
				if (ReferenceEquals(this, obj))
				{
					return true;
				}
				// Requires an exact runtime type match, so an instance of a derived type never
				// equals a base instance even with equal flags.
				if (obj.GetType() != GetType())
				{
					return false;
				}
				return Equals((EditComponentPropertyResult) obj);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					// Mixes both flags so swapped values hash differently: with true as 1 and
					// false as 0, (true, false) gives 397 and (false, true) gives 1.
					return (Edited.GetHashCode() * 397) ^ CarryEdit.GetHashCode();
				}
			}

			public override string ToString()
			{
				// Shows only Edited, for example "True", so two results that differ in CarryEdit
				// print the same.
				return Edited.ToString();
			}
		}

		#region Services

		private readonly IDialogService _dialogService;
		private readonly FreedomContext _freedomContext;
		private readonly ILoggingService _loggingService;
		private readonly ILocationService _locationService;
		private readonly IDatabaseProvider _databaseProvider;

		#endregion

		/// <summary>
		/// Created on first access with the id of the tech current at that moment and then reused;
		/// it supplies property shapes and default values for properties a component does not have.
		/// </summary>
		private Lazy<IComponent> TemplateComponent { get; }

		public EditComponentController(IDialogService dialogService,
			FreedomContext freedomContext,
			ILoggingService loggingService,
			ComponentFactory componentFactory,
			ILocationService locationService,
			IDatabaseProvider databaseProvider)
		{
			_dialogService = dialogService;
			_freedomContext = freedomContext;
			_loggingService = loggingService;
			_locationService = locationService;
			_databaseProvider = databaseProvider;
			// The factory is captured only by this lambda, so no template component is built until
			// a handler first needs one.
			TemplateComponent = new Lazy<IComponent>(() => componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id));
		}

		/// <summary>
		/// Looks up the property definition, rejects read-only properties, falls back to a
		/// definition built from the component's own property, and dispatches on the definition
		/// type. Any exception from the handlers reaching the catch below is logged, shown in the
		/// unexpected-exception dialog and turned into Cancelled.
		/// </summary>
		public async Task<EditComponentPropertyResult> EditComponentProperty(IComponent component, string propertyName, EditComponentPropertyDialogOptions options = EditComponentPropertyDialogOptions.Default)
		{
			try
			{
				var propertyDef = await _databaseProvider.GetMobileDatabase()
					.ComponentPropertyDefinitions.GetAsync(propertyName);

				// The definition is fetched before this check so the message can use its label;
				// without a definition the raw property name is shown instead.
				if (KnownProperty.ReadOnlyProperties.Contains(propertyName))
				{
					var label = propertyDef?.Label ?? propertyName;
					await _dialogService.ShowOkAsync("Cannot Edit " + label, label + " is read only and cannot be edited in Freedom");
					return EditComponentPropertyResult.Cancelled;
				}

				if (propertyDef == null && component.IsPropertyValid(propertyName))
				{
					var prop = component.ComponentProperties[propertyName];

					// The component property exists, but we could not find the property definition
					// This would be a custom component property.
					propertyDef = new ComponentDefinitionProperty
					{
						Id = Guid.NewGuid(),
						Label = prop.Name,
						Name = prop.Name,
						Type = prop.Type,
						Source = prop.LookupLabel
					};
				}


				// Reached only when neither the database nor the component knows the property; the
				// exception is handled by the catch below.
				if (propertyDef == null)
				{
					// We failed to get the property definition somehow... this shouldn't happen
					throw new Exception("Could not find property '" + propertyName + "'");

				}
				// Matching ignores case, so "Guid" and "GUID" both reach the lookup editor;
				// "bool"/"boolean" and "integer"/"int" are treated as aliases.
				switch (propertyDef.Type.ToLowerInvariant())
				{
					case "guid":
						return await HandleEditLookup(component, propertyDef, options);
					// Lookup collection properties are refused here with a message and no change.
					case "guid[]":
						await _dialogService.ShowOkAsync("Edit in Chateau", "Lookup collection properties can only be changed in Chateau");
						return EditComponentPropertyResult.Cancelled;
					case "string":
						return await HandleEditPrimitive(component, propertyDef, EditPrimitiveType.String, options);
					case "bool":
					case "boolean":
						return await HandleEditBoolean(component, propertyDef, options);
					case "decimal":
						return await HandleEditPrimitive(component, propertyDef, EditPrimitiveType.Decimal, options);
					case "integer":
					case "int":
						return await HandleEditPrimitive(component, propertyDef, EditPrimitiveType.Integer, options);
					// Any other type name throws, which the catch below reports to the user and
					// turns into Cancelled.
					default:
						throw new Exception("Unknown property type '" + propertyDef.Type + "'");
				}
			}
			catch (Exception e)
			{
				_loggingService.Error(e);
				await _dialogService.ShowUnexpectedException(e);
				return EditComponentPropertyResult.Cancelled;
			}
		}

		/// <summary>
		///		Applies a user-specified edit to a component's property.  (Stages the changes, but doesn't persist anything to the database)
		/// </summary>
		public void ApplyPropertyEdit(IComponent component, string propertyName, string value, Guid changeReasonId)
		{
			// Copies the template property first so the indexer below always finds the key. For an
			// existing component edited by a non-approver, the property value is left unchanged
			// and only the suggestion records the new value.
			AddComponentPropertyIfMissing(component, propertyName);

			if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
			{
				component.ComponentProperties[propertyName].Value = value;
			}

			// New components get no suggestion; their value was already written directly above.
			if (!component.IsNew)
			{
				CreatePropertySuggestion(component, propertyName, DateTime.UtcNow, value, _freedomContext.CurrentTech.IsApprover, changeReasonId);
			}
		}


		/// <summary>
		///		Applies a user-specified edit to a component's property. (Saves it into the database)
		/// </summary>
		public async Task ApplyPropertyEditAndSave(Component component, string propertyName, string value, Guid changeReasonId)
		{
			// Stages the edit exactly as ApplyPropertyEdit does and then writes the whole
			// component, including any new suggestion, in one InsertOrUpdateAsync call.
			ApplyPropertyEdit(component, propertyName, value, changeReasonId);
			await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(component);
		}



		/// <summary>
		/// Handles string, decimal and integer properties with the primitive editor dialog.
		/// Latitude and Longitude are diverted to the GPS handler, so no text editor is shown for
		/// coordinates.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditPrimitive(IComponent component, ComponentDefinitionProperty propertyDef, EditPrimitiveType primitiveType, EditComponentPropertyDialogOptions options)
		{
			if (propertyDef.Name == "Longitude" || propertyDef.Name == "Latitude")
			{
				return await HandleEditLocation(component, options);
			}

			// Change reasons come from the ChangeWhy picklist and are offered in the dialog; a
			// reason is only required for existing components.
			var reasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
			// Prefers the newest suggestion over the stored value, so a non-approver whose
			// suggestion is still pending edits the value they suggested rather than the unchanged
			// original.
			var valueToEdit = component.HasSuggestion(propertyDef.Name)
				? component.GetLastSuggestion(propertyDef.Name).SuggestedValue
				: component.GetPropertyValueOrEmpty(propertyDef.Name);

			var isLocationDescription = propertyDef.Name == "LocationDescription";

			// SelectedChangeReason is null when no reason has been remembered yet or the
			// remembered id is not in the ChangeWhy list.
			var result = await _dialogService.ShowDialogAsync("EditPrimitivePropertyDialog", new EditPrimitivePropertyPackage
			{
				PropertyName = propertyDef.Label,
				OriginalValue = valueToEdit,
				NewValue = valueToEdit,
				EditPrimitiveType = primitiveType,
				ChangeReasons = reasons.Cast<ILookupItem>().ToList(),
				SelectedChangeReason = reasons.FirstOrDefault(r => (_freedomContext.LastChangeReasonId.HasValue && r.Id == _freedomContext.LastChangeReasonId.Value)),
				SkipChangeReason = component.IsNew,
				CanCarryEdit = options.HasFlag(EditComponentPropertyDialogOptions.CarriedEdits),
				ShowLocationDescriptionEditorButton = isLocationDescription && options.HasFlag(EditComponentPropertyDialogOptions.AllowLocationDescriptionEditor),
				DoEditInLocEditor = false,
			});

			// The key is checked before casting because the dialog result may not contain it; when
			// the user asked for the location description editor, that dialog replaces this one.
			if (isLocationDescription && result.Parameters.ContainsKey("DoEditInLocEditor") && (bool)result.Parameters["DoEditInLocEditor"])
			{
				return await HandleEditLocationDescription(component, propertyDef, options);
			}

			#region result processing

			// Failures after the dialog are only logged, without the unexpected-exception dialog
			// used for failures before this point.
			try
			{
				if (result.Exception != null)
				{
					_loggingService.Error(result.Exception);
					await _dialogService.ShowUnexpectedException(result.Exception);
					return EditComponentPropertyResult.Cancelled;
				}

				// Anything other than an explicit Save, such as a dialog closed without saving,
				// leaves the component untouched.
				var parameter = result.Parameters.As<EditPrimitivePropertyPackage>();
				if (parameter.Result != EditResult.Save)
				{
					return EditComponentPropertyResult.Cancelled;
				}


				// Tags must be unique within a location unit: the search matches the new tag
				// ignoring case across all components, then keeps only matches in this component's
				// location unit that are not the component itself. For example, entering "p-1" is
				// refused when another component in the same unit has "P-1".
				if (propertyDef.Name == "Tag")
				{
					// Ensure that the tag doesn't exist in this lunit.
					var tagSearch = new[]
					{
						new SearchCriteria
						{
							CaseInsensitive = true,
							MatchType = MatchType.Equals,
							Property = "Tag",
							Value = parameter.NewValue
						}
					};

					var matchedComponent = (await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.AllComponents, tagSearch))
						.Any(m => m.GetGuidProperty("LocationUnit") == component.GetGuidProperty("LocationUnit")
							&& m.ComponentId != component.ComponentId);
					if (matchedComponent)
					{
						// The location unit lookup is read only to show its Code in the message.
						var lunitComp = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(component.GetGuidProperty("LocationUnit"));
						await _dialogService.ShowOkAsync("Tag Already Exists", "Tag " + parameter.NewValue + " already exists in LUnit " + lunitComp.Code);
						return EditComponentPropertyResult.Cancelled;
					}
				}



				// Writes the value in one of three ways: onto the existing property; onto a copy
				// of the template property when the component lacks it; or onto a new custom
				// property built from the definition, with OriginalValue null and the definition's
				// Source as lookup type.
				if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
				{
					if (component.IsPropertyValid(propertyDef.Name))
					{
						component.ComponentProperties[propertyDef.Name].Value = parameter.NewValue;
					}
					else if (TemplateComponent.Value.IsPropertyValid(propertyDef.Name))
					{
						// This propery isn't present in this component... add it.
						AddComponentPropertyIfMissing(component, propertyDef.Name);
						component.ComponentProperties[propertyDef.Name].Value = parameter.NewValue;
					}
					else
					{
						// help this property exists at all on this component or on an equivalent component. (see clear eq of LocationDescription vs location_description)
						// add it as a new property!!
						var customProperty = new ComponentProperty
						{
							PropertyId = Guid.NewGuid(),
							Id = component.ComponentId,
							Name = propertyDef.Name,
							Type = propertyDef.Type,
							OriginalValue = null,
							Value = parameter.NewValue,
							LookupType = propertyDef.Source
						};
						component.ComponentProperties.Add(propertyDef.Name, customProperty);
					}

				}

				// Remembers the reason for the next dialog, then stages the suggestion that
				// records the edit for review (or as already approved for an approver).
				if (!component.IsNew)
				{
					_freedomContext.LastChangeReasonId = parameter.SelectedChangeReason.Id;
					CreatePropertySuggestion(component, propertyDef.Name, DateTime.UtcNow, parameter.NewValue, _freedomContext.CurrentTech.IsApprover, parameter.SelectedChangeReason.Id);
				}

				// The whole component is written, so the direct value change and the new
				// suggestion are saved together.
				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);
				return new EditComponentPropertyResult(true, parameter.CarryEdit);
			}
	
			catch(Exception e)
			{
				_loggingService.Error(e);
				return EditComponentPropertyResult.Cancelled;
			}
			#endregion
		}

		/// <summary>
		/// Opens the dedicated location description editor with the same starting value and change
		/// reason choices as the primitive dialog, then applies its result the same way.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditLocationDescription(IComponent component, ComponentDefinitionProperty propertyDef, EditComponentPropertyDialogOptions options)
		{
			var valueToEdit = component.HasSuggestion(propertyDef.Name)
				? component.GetLastSuggestion(propertyDef.Name).SuggestedValue
				: component.GetPropertyValueOrEmpty(propertyDef.Name);
			var reasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
			var isNew = component.IsNew;
			var result = await _dialogService.ShowDialogAsync("LocationDescriptionEditorDialog", new EditLocationDescriptionPropertyPackage
			{
				CanCarryEdit = options.HasFlag(EditComponentPropertyDialogOptions.CarriedEdits),
				LocationDescription = valueToEdit,
				ChangeReasons = reasons.Cast<ILookupItem>().ToList(),
				SelectedChangeReason = reasons.FirstOrDefault(r => (_freedomContext.LastChangeReasonId.HasValue && r.Id == _freedomContext.LastChangeReasonId.Value)),
				SkipChangeReason = isNew
			});

			// A dialog failure here is logged only; no unexpected-exception dialog is shown.
			if (result.Exception != null)
			{
				_loggingService.Error(result.Exception);
				return EditComponentPropertyResult.Cancelled;
			}

			// Parameters must be the package object itself; anything else, for example a dialog
			// closed without a package, is treated as a cancel.
			if (!(result.Parameters is EditLocationDescriptionPropertyPackage parameter))
			{
				return EditComponentPropertyResult.Cancelled;
			}

			try
			{
				if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
				{
					// Writes through the indexer without adding a missing property, so
					// LocationDescription must already exist on the component.
					component.ComponentProperties[propertyDef.Name].Value = parameter.LocationDescription;
				}
				if (!component.IsNew)
				{
					// An existing component needs a change reason; throwing here sends the edit to
					// the catch below, which logs it and returns Cancelled with nothing saved.
					if (parameter.SelectedChangeReason == null)
					{
						throw new Exception("No selected change reason.");
					}
					_freedomContext.LastChangeReasonId = parameter.SelectedChangeReason.Id;
					CreatePropertySuggestion(component, propertyDef.Name, DateTime.UtcNow, parameter.LocationDescription, _freedomContext.CurrentTech.IsApprover, parameter.SelectedChangeReason.Id);
				}

				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);
				return new EditComponentPropertyResult(true, parameter.CarryEdit);
			}
			catch (Exception e)
			{
				_loggingService.Error(e);
				return EditComponentPropertyResult.Cancelled;
			}
		}

		/// <summary>
		/// Sets Latitude and Longitude from the device location instead of a typed value. The
		/// averaged location is preferred over the last single fix.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditLocation(IComponent component, EditComponentPropertyDialogOptions options)
		{
			var location = _locationService.AverageLocation ?? _locationService.LastLocation;
			if (location == null)
			{
				// With no location at all, the user is told and nothing changes.
				_dialogService.ShowOk("No GPS Signal", "There is currently not enough GPS signal to get a location.");
				return EditComponentPropertyResult.Cancelled;
			}

			// Converts the accuracy from metres to feet. For example, 20 m gives about 65.6 ft,
			// which is over 50 and asks for confirmation, while 15 m gives about 49.2 ft and is
			// accepted.
			var accuracyInFt = location.Accuracy * 3.2808399;
			if (accuracyInFt > 50)
			{

				if (await _dialogService.ShowYesNoAsync("Poor Location Accuracy", $"Location accuracy is currently poor ({accuracyInFt} feet).\nIt's not recommended... but do you want to set the location to {location.Latitude:F4} {location.Longitude:F4} anyway?") != DialogResult.Yes)
				{
					return EditComponentPropertyResult.Cancelled;
				}
			}
			else if ((DateTime.UtcNow - _locationService.LastLocation.LocationRetrievedDateTime).TotalMinutes > 1)
			{
				if (await _dialogService.ShowYesNoAsync("No Current Location", $"Location was last retrieved {(DateTime.UtcNow - _locationService.LastLocation.LocationRetrievedDateTime).TotalMinutes:F1} minutes ago.\nIt's not recommended... but do you want to set the location to {location.Latitude:F4} {location.Longitude:F4} anyway?") != DialogResult.Yes)
				{
					return EditComponentPropertyResult.Cancelled;
				}
			}

			// Coordinates are written directly for every tech, with no change reason or
			// suggestion. The result never asks to carry the edit.
			component.Latitude = (decimal)location.Latitude;
			component.Longitude = (decimal)location.Longitude;

			await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);
			return new EditComponentPropertyResult(true, false);
		}

		/// <summary>
		/// Handles Guid-typed properties. Type fields (matched ignoring case) and profile fields
		/// (matched exactly) go to their own dialogs; all other lookups use the generic picklist
		/// dialog.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditLookup(IComponent component, ComponentDefinitionProperty propertyDef, EditComponentPropertyDialogOptions options)
		{
			if (string.Equals(propertyDef.Name, "Type", StringComparison.InvariantCultureIgnoreCase)
				|| string.Equals(propertyDef.Name, "SubType", StringComparison.InvariantCultureIgnoreCase)
				|| string.Equals(propertyDef.Name, "SubSubType", StringComparison.InvariantCultureIgnoreCase))
			{
				return await HandleEditType(component, propertyDef, options);
			}
			if (string.Equals(propertyDef.Name, "ComponentProfile")
				|| string.Equals(propertyDef.Name, "ProfileChangeReasonId")
				|| string.Equals(propertyDef.Name, "PendingComponentProfileChangeReasonId")
				|| string.Equals(propertyDef.Name, "PendingComponentProfileDate")
				|| string.Equals(propertyDef.Name, "PendingComponentProfileId")
				|| string.Equals(propertyDef.Name, "ComponentProfileChangeEffectiveDate")
				|| string.Equals(propertyDef.Name, "ComponentProfileStartDate"))
			{
				return await HandleEditProfile(component, options);
			}



			var changeReasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
			// The newest suggestion, parsed as a Guid, takes priority over the stored value; text
			// that is not a Guid throws and is handled by EditComponentProperty's catch.
			var lookupId = component.HasSuggestion(propertyDef.Name) ? Guid.Parse(component.GetLastSuggestion(propertyDef.Name).SuggestedValue) : component.GetGuidPropertyOrDefault(propertyDef.Name);

			var valueChoices = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(PickListHelper.GetPickListName(propertyDef));
			// When the picklist is missing or every item is deleted, the user is told there is
			// nothing to choose and the edit is cancelled.
			if (valueChoices == null || valueChoices.All(c => c.IsDeleted))
			{
				_dialogService.ShowOk("No Picklist Values", propertyDef.Label + " is a picklist field, but there are no options available.\nPlease add some picklist values for " + propertyDef.Label + " in Builder if you wish to set this field.");
				return EditComponentPropertyResult.Cancelled;
			}

			var parameter = new EditLookupPropertyPackage
			{
				PropertyName = propertyDef.Label,
				ChangeReasons = changeReasons.Cast<ILookupItem>().ToList(),
				SelectedChangeReason = changeReasons.FirstOrDefault(r => (_freedomContext.LastChangeReasonId.HasValue && r.Id == _freedomContext.LastChangeReasonId.Value)),
				ValueChoices = valueChoices.Where(l => !l.IsDeleted).Cast<ILookupItem>().ToList(),
				SkipChangeReason = component.IsNew,
				CanCarryEdit = options.HasFlag(EditComponentPropertyDialogOptions.CarriedEdits),
				CanAddToLookup = propertyDef.TechCanAddToPicklist,
				PicklistType = PickListHelper.GetPickListName(propertyDef)
			};
			// OriginalValue is null when the current id is not among the live choices, for example
			// when it points at a deleted item.
			parameter.OriginalValue = parameter.ValueChoices.FirstOrDefault(v => v.Id == lookupId);
			parameter.NewValue = parameter.OriginalValue;

			var result = await _dialogService.ShowDialogAsync("EditLookupPropertyDialog", parameter);
			if (result.Exception != null)
			{
				_loggingService.Error(result.Exception);
				await _dialogService.ShowUnexpectedException(result.Exception);
				return EditComponentPropertyResult.Cancelled;
			}

			#region result processing

			try
			{
				parameter = result.Parameters.As<EditLookupPropertyPackage>();
				if (parameter.Result != EditResult.Save)
				{
					return EditComponentPropertyResult.Cancelled;
				}
				// Moving the component to another location unit is refused when a component in the
				// target unit already has the same tag, ignoring case and excluding this
				// component.
				if (propertyDef.Name == "LocationUnit")
				{
					// Ensure that the component tag doesn't already exist in this lunit.
					var tagSearch = new[]
					{
						new SearchCriteria
						{
							CaseInsensitive = true,
							MatchType = MatchType.Equals,
							Property = "Tag",
							Value = component.Tag
						}
					};

					var matchedComponent = (await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.AllComponents, tagSearch))
						.Any(m => m.GetGuidProperty("LocationUnit") == parameter.NewValue.Id
							&& m.ComponentId != component.ComponentId);
					if (matchedComponent)
					{
						await _dialogService.ShowOkAsync("Tag Already Exists", "Tag " + component.Tag + " already exists in LUnit " + parameter.NewValue.Code);
						return EditComponentPropertyResult.Cancelled;
					}
				}

				if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
				{
					if (component.IsPropertyValid(propertyDef.Name))
					{
						// Choosing Guid.Empty clears the stored value to null; any other choice is
						// stored as the Guid's text form.
						component.ComponentProperties[propertyDef.Name].Value = parameter.NewValue.Id == Guid.Empty ? null : parameter.NewValue.Id.ToString();
					}
					else if (TemplateComponent.Value.IsPropertyValid(propertyDef.Name))
					{
						// This propery isn't present in this component... add it.
						AddComponentPropertyIfMissing(component, propertyDef.Name);
						component.ComponentProperties[propertyDef.Name].Value = parameter.NewValue.Id == Guid.Empty ? null : parameter.NewValue.Id.ToString();
					}
					else
					{
						// help this property exists at all on this component or on an equivalent component. (see clear eq of LocationDescription vs location_description)
						// add it as a new property!!
						var customProperty = new ComponentProperty
						{
							PropertyId = Guid.NewGuid(),
							Id = component.ComponentId,
							Name = propertyDef.Name,
							Type = propertyDef.Type,
							OriginalValue = null,
							Value = parameter.NewValue.Id == Guid.Empty ? null : parameter.NewValue.Id.ToString(),
							LookupType = propertyDef.Source
						};
						component.ComponentProperties.Add(propertyDef.Name, customProperty);
					}
				}
				if (!component.IsNew)
				{
					_freedomContext.LastChangeReasonId = parameter.SelectedChangeReason.Id;
					// The suggestion stores the chosen item's Id as text.
					CreatePropertySuggestion(component, propertyDef.Name, DateTime.UtcNow, parameter.NewValue.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameter.SelectedChangeReason.Id);
				}
				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);
				return new EditComponentPropertyResult(true, parameter.CarryEdit);
			}
			catch (Exception e)
			{
				_loggingService.Error(e);
				return EditComponentPropertyResult.Cancelled;
			}

			#endregion
		}

		/// <summary>
		/// Every profile-related property opens the same dialog, which always edits
		/// ComponentProfile together with its reason and date fields. The choices are live profile
		/// items, excluding the current profile.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditProfile(IComponent component, EditComponentPropertyDialogOptions options)
		{
			var lookupId = component.GetGuidPropertyOrDefault("ComponentProfile");
			var propertyDef = (await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAsync("ComponentProfile"));
			var valueChoices = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(PickListHelper.GetPickListName(propertyDef))).Where(l => !l.IsDeleted).Select(l => l.Clone()).Cast<LookupItem>().ToList();
			var currentProfile = valueChoices.FirstOrDefault(c => c.Id == lookupId);

			// When the current profile is not among the live choices, the edit stops with only a
			// log entry and no message to the user.
			if (currentProfile == null)
			{
				_loggingService.Error("Could not get the current profile to edit!!");
				return EditComponentPropertyResult.Cancelled;
			}

			// Remove invalid/redundant choices
			if (currentProfile.SysCode == "Act")
			{
				// From the "Act" profile, "ReA" is hidden; from any other profile, "Act" is
				// hidden. The current profile is removed in both cases. For example, a component
				// on "TU1" can pick "ReA" but not "Act".
				valueChoices = valueChoices.Where(c => c.SysCode != "ReA" && c.Id != lookupId).ToList();
			}
			else
			{
				valueChoices = valueChoices.Where(c => c.SysCode != "Act" && c.Id != lookupId).ToList();
			}

			// For profiles whose SysCode starts with "TU", the "ReA" choice is shown with the
			// label "Remove TUx".
			if (currentProfile.SysCode.StartsWith("TU"))
			{
				var remove = valueChoices.First(c => c.SysCode == "ReA");
				remove.Code = remove.Description = "Remove TUx";
			}

			var parameters = new EditProfilePropertyPackage
			{
				PropertyName = propertyDef.Label,
				ValueChoices = valueChoices.Cast<ILookupItem>().ToList(),
				SkipChangeReason = component.IsNew,
				CanCarryEdit = options.HasFlag(EditComponentPropertyDialogOptions.CarriedEdits),
				OriginalValue = currentProfile
			};
			parameters.NewValue = parameters.OriginalValue;

			// The TU fields are prefilled only when the component has them with a non-blank value;
			// otherwise the dialog starts without them.
			if (component.IsPropertyValid("TUSource") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("TUSource")))
			{
				parameters.TuSource = component.GetPropertyValue("TUSource");
			}

			if (component.IsPropertyValid("TUDateAvailable") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("TUDateAvailable")))
			{
				parameters.TuDateAvailable = component.GetDateTimeProperty("TUDateAvailable");
			}

			var result = await _dialogService.ShowDialogAsync("EditProfileDialog", parameters);
			if (result.Exception != null)
			{
				_loggingService.Error(result.Exception);
				await _dialogService.ShowUnexpectedException(result.Exception);
				return EditComponentPropertyResult.Cancelled;
			}

			try
			{
				parameters = result.Parameters.As<EditProfilePropertyPackage>();
				if (parameters.Result != EditResult.Save)
				{
					return EditComponentPropertyResult.Cancelled;
				}

				if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
				{
					// A missing effective date, or one on or before today's local date, changes
					// the profile now; a later date only records pending fields. For example, if
					// today is the 10th, an effective date of the 12th becomes pending, while the
					// 8th applies immediately with date-only strings for the 8th.
					if (parameters.EffectiveDate == null || parameters.EffectiveDate.Value.Date <= DateTime.Today)
					{
						// Change it immediately!
						component.ComponentProperties["ComponentProfile"].Value = parameters.NewValue.Id.ToString();
						// ComponentProfile and ProfileChangeReasonId are set through the indexer
						// directly, so both must already exist; the other fields go through
						// SetComponentProperty, which adds them from the template when missing.
						component.ComponentProperties["ProfileChangeReasonId"].Value = parameters.SelectedChangeReason.Id.ToString();

						// We need to set the effective dates too if the effective date is in the past...
						// otherwise, the app will not use correct calculations
						if (parameters.EffectiveDate == null || parameters.EffectiveDate.Value.Date == DateTime.Today)
						{
							// Effective today = use today
							SetComponentProperty(component, "ComponentProfileChangeEffectiveDate", DateTime.UtcNow.ToDateTimeString());
							SetComponentProperty(component, "ComponentProfileStartDate", DateTime.UtcNow.ToDateTimeString());
						}
						else
						{
							// Effective in the past = use the effective date
							SetComponentProperty(component, "ComponentProfileChangeEffectiveDate", parameters.EffectiveDate.Value.ToDateString());
							SetComponentProperty(component, "ComponentProfileStartDate", parameters.EffectiveDate.Value.ToDateString());
						}

						// Both TU fields are written even when empty, so an empty dialog value
						// clears them on the component.
						SetComponentProperty(component, "TUSource", parameters.TuSource);
						SetComponentProperty(component, "TUDateAvailable", parameters.TuDateAvailable?.ToDateString());
					}
					else
					{
						// Mark the component for effective date changes in the future.
						SetComponentProperty(component, "PendingComponentProfileChangeReasonId", parameters.SelectedChangeReason.Id.ToString());
						SetComponentProperty(component, "PendingComponentProfileDate", parameters.EffectiveDate.Value.ToDateString());
						SetComponentProperty(component, "PendingComponentProfileId", parameters.NewValue.Id.ToString());
					}
				}

				if (!component.IsNew)
				{
					// Repeats the immediate-versus-pending split for the suggestions; the combined
					// test equals "on or before today".
					if (parameters.EffectiveDate == null || parameters.EffectiveDate.Value.Date == DateTime.Today || parameters.EffectiveDate.Value.Date < DateTime.Today)
					{
						CreatePropertySuggestion(component, "ComponentProfile", DateTime.UtcNow, parameters.NewValue.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
						CreatePropertySuggestion(component, "ProfileChangeReasonId", DateTime.UtcNow, parameters.SelectedChangeReason.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);

						if (parameters.EffectiveDate == null || parameters.EffectiveDate.Value.Date == DateTime.Today)
						{
							// Effective today = use today
							CreatePropertySuggestion(component, "ComponentProfileChangeEffectiveDate", DateTime.UtcNow, DateUtil.ToDateTimeString(DateTime.UtcNow), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
							CreatePropertySuggestion(component, "ComponentProfileStartDate", DateTime.UtcNow, DateUtil.ToDateTimeString(DateTime.UtcNow), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
						}
						else
						{
							// Effective in the past = use the effective date
							CreatePropertySuggestion(component, "ComponentProfileChangeEffectiveDate", DateTime.UtcNow, parameters.EffectiveDate.Value.ToDateString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
							CreatePropertySuggestion(component, "ComponentProfileStartDate", DateTime.UtcNow, parameters.EffectiveDate.Value.ToDateString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
						}

						// Unlike the direct writes above, TU suggestions are made only when the
						// dialog returned a value.
						if (!String.IsNullOrEmpty(parameters.TuSource))
						{
							CreatePropertySuggestion(component, "TUSource", DateTime.UtcNow, parameters.TuSource,
								_freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
						}

						if (parameters.TuDateAvailable != null)
							CreatePropertySuggestion(component, "TUDateAvailable", DateTime.UtcNow, parameters.TuDateAvailable.Value.ToDateString(),
								_freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
					}
					else
					{
						// Mark the component for effective date changes in the future.
						CreatePropertySuggestion(component, "PendingComponentProfileId", DateTime.UtcNow, parameters.NewValue.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
						CreatePropertySuggestion(component, "PendingComponentProfileChangeReasonId", DateTime.UtcNow, parameters.SelectedChangeReason.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
						CreatePropertySuggestion(component, "PendingComponentProfileDate", DateTime.UtcNow, parameters.EffectiveDate.Value.ToDateString(), _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
					}
				}

				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);
				return new EditComponentPropertyResult(true, parameters.CarryEdit);
			}
			catch (Exception e)
			{
				_loggingService.Error(e);
				return EditComponentPropertyResult.Cancelled;
			}
		}

		/// <summary>
		/// Whichever of Type, SubType or SubSubType was picked, the dialog edits all three levels
		/// together. Each starting value prefers its newest suggestion.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditType(IComponent component, ComponentDefinitionProperty propertyDef, EditComponentPropertyDialogOptions options)
		{
			var changeReasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
			// Type is expected to be set. SubType and SubSubType become null when their newest
			// suggestion is blank or when the property is missing.
			var typeId = component.HasSuggestion("Type") ? Guid.Parse(component.GetLastSuggestion("Type").SuggestedValue) : component.GetGuidProperty("Type");
			var subTypeId = component.HasSuggestion("SubType") ? ParseNullableGuid(component.GetLastSuggestion("SubType").SuggestedValue) :
				component.IsPropertyValid("SubType") ? component.GetGuidProperty("SubType") : (Guid?)null;
			var subSubTypeId = component.HasSuggestion("SubSubType") ? ParseNullableGuid(component.GetLastSuggestion("SubSubType").SuggestedValue) :
				component.IsPropertyValid("SubSubType") ? component.GetGuidProperty("SubSubType") : (Guid?)null;


			var parameter = new EditTypePropertiesPackage
			{
				PropertyName = propertyDef.Label,
				ChangeReasons = changeReasons.Cast<ILookupItem>().ToList(),
				SelectedChangeReason = changeReasons.FirstOrDefault(r => (_freedomContext.LastChangeReasonId.HasValue && r.Id == _freedomContext.LastChangeReasonId.Value)),
				AllTypes = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ComponentType)).Cast<ILookupItem>().ToList(),
				SkipChangeReason = component.IsNew,
				CanCarryEdit = options.HasFlag(EditComponentPropertyDialogOptions.CarriedEdits)
			};
			// Each starting selection is looked up by id; an id not in the picklist leaves that
			// selection null.
			parameter.OriginalType = parameter.AllTypes.FirstOrDefault(t => t.Id == typeId);
			parameter.NewType = parameter.OriginalType;
			if (subTypeId.HasValue)
			{
				parameter.OriginalSubType = parameter.AllTypes.FirstOrDefault(t => t.Id == subTypeId.Value);
				parameter.NewSubType = parameter.OriginalSubType;
			}
			if (subSubTypeId.HasValue)
			{
				parameter.OriginalSubSubType = parameter.AllTypes.FirstOrDefault(t => t.Id == subSubTypeId.Value);
				parameter.NewSubSubType = parameter.OriginalSubSubType;
			}



			var result = await _dialogService.ShowDialogAsync("EditTypePropertiesDialog", parameter);
			if (result.Exception != null)
			{
				_loggingService.Error(result.Exception);
				await _dialogService.ShowUnexpectedException(result.Exception);
				return EditComponentPropertyResult.Cancelled;
			}

			#region result processing

			// This conversion is outside the try below, so a failure here is reported by
			// EditComponentProperty's catch instead.
			parameter = result.Parameters.As<EditTypePropertiesPackage>();
			try
			{
				if (parameter.Result != EditResult.Save)
				{
					return EditComponentPropertyResult.Cancelled;
				}

				#region create component property suggestions
				// Suggestions are created before the approver writes below because they compare
				// against the stored values; running them afterwards would find the values already
				// equal and stage nothing.
				if (!component.IsNew)
				{
					_freedomContext.LastChangeReasonId = parameter.SelectedChangeReason.Id;

					// Type is suggested only when the new selection differs from the stored Type.
					if (component.GetGuidProperty("Type") != parameter.NewType.Id)
					{
						CreatePropertySuggestion(component, "Type", DateTime.UtcNow, parameter.NewType.Id.ToString(),
							_freedomContext.CurrentTech.IsApprover, parameter.SelectedChangeReason.Id);
					}

					// SubType is suggested when the stored value differs from the selection, or
					// when the component has no SubType and one was chosen; clearing it stages a
					// suggestion with a null value.
					if ((component.IsPropertyValid("SubType") && component.ComponentProperties["SubType"].Value != parameter.NewSubType?.ToString()) ||
						(!component.IsPropertyValid("SubType") && parameter.NewSubType != null))
					{
						CreatePropertySuggestion(component, "SubType", DateTime.UtcNow, parameter.NewSubType?.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameter.SelectedChangeReason.Id);
					}

					if ((component.IsPropertyValid("SubSubType") && component.ComponentProperties["SubSubType"].Value != parameter.NewSubSubType?.ToString()) ||
						(!component.IsPropertyValid("SubSubType") && parameter.NewSubSubType != null))
					{
						CreatePropertySuggestion(component, "SubSubType", DateTime.UtcNow, parameter.NewSubSubType?.Id.ToString(), _freedomContext.CurrentTech.IsApprover, parameter.SelectedChangeReason.Id);
					}
				}
				#endregion

				#region actually alter property (if current tech is an approver)

				if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
				{
					component.ComponentProperties["Type"].Value = parameter.NewType.Id.ToString();

					// A chosen sub-level is added from the template if missing and then set. A
					// cleared sub-level has its property removed entirely instead of being set to
					// null.
					if (parameter.NewSubType != null)
					{
						AddComponentPropertyIfMissing(component, "SubType");
						component.ComponentProperties["SubType"].Value = parameter.NewSubType.Id.ToString();
					}
					else
					{
						if (component.ComponentProperties.TryGetValue("SubType", out var subType))
							component.ComponentProperties.Remove("SubType");
					}

					if (parameter.NewSubSubType != null)
					{
						AddComponentPropertyIfMissing(component, "SubSubType");
						component.ComponentProperties["SubSubType"].Value = parameter.NewSubSubType.Id.ToString();
					}
					else
					{
						if (component.ComponentProperties.TryGetValue("SubSubType", out var subSubType))
							component.ComponentProperties.Remove("SubSubType");
					}
				}

				#endregion

				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);
				return new EditComponentPropertyResult(true, parameter.CarryEdit);
			}
			catch (Exception e)
			{
				_loggingService.Error(e);
				return EditComponentPropertyResult.Cancelled;
			}

			#endregion
		}

		/// <summary>
		/// Edits boolean properties through the lookup dialog, using three built-in choices: not
		/// set, Yes and No. These choices have no ids, only display codes.
		/// </summary>
		private async Task<EditComponentPropertyResult> HandleEditBoolean(IComponent component, ComponentDefinitionProperty propertyDef, EditComponentPropertyDialogOptions options)
		{
			#region fields and parameter initialization

			var changeReasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
			var parameters = new EditLookupPropertyPackage
			{
				PropertyName = propertyDef.Label,
				ChangeReasons = changeReasons.Cast<ILookupItem>().ToList(),
				SelectedChangeReason = changeReasons.FirstOrDefault(r => (_freedomContext.LastChangeReasonId.HasValue && r.Id == _freedomContext.LastChangeReasonId.Value)),
				SkipChangeReason = component.IsNew,
				ValueChoices = new List<ILookupItem>
				{
					new LookupItem{ Code = AppResources.LTNotSetGT },
					new LookupItem{ Code = AppResources.Yes },
					new LookupItem{ Code = AppResources.No }
				},
				CanCarryEdit = options.HasFlag(EditComponentPropertyDialogOptions.CarriedEdits)
			};

			var currentValue = component.HasSuggestion(propertyDef.Name)
				? component.GetLastSuggestion(propertyDef.Name).SuggestedValue
				: component.GetPropertyValueOrEmpty(propertyDef.Name);
			// "Yes" or "true" in any case selects Yes, and "No" or "false" selects No; anything
			// else, including a missing value, starts on not set.
			if (String.Equals(currentValue, AppResources.Yes, StringComparison.InvariantCultureIgnoreCase)
				 || String.Equals(currentValue, "true", StringComparison.InvariantCultureIgnoreCase))
			{
				parameters.OriginalValue = parameters.ValueChoices.FirstOrDefault(v => (v.DisplayValue == AppResources.Yes));
			}
			else if (String.Equals(currentValue, AppResources.No, StringComparison.InvariantCultureIgnoreCase)
			|| String.Equals(currentValue, "false", StringComparison.InvariantCultureIgnoreCase))
			{
				parameters.OriginalValue = parameters.ValueChoices.FirstOrDefault(v => v.DisplayValue == AppResources.No);
			}
			else
			{
				parameters.OriginalValue = parameters.ValueChoices.FirstOrDefault(v => v.DisplayValue == AppResources.LTNotSetGT);
			}
			parameters.NewValue = parameters.OriginalValue;

			#endregion

			var result = await _dialogService.ShowDialogAsync("EditLookupPropertyDialog", parameters);
			if (result.Exception != null)
			{
				_loggingService.Error(result.Exception);
				await _dialogService.ShowUnexpectedException(result.Exception);
				return EditComponentPropertyResult.Cancelled;
			}

			#region result processing

			try
			{
				parameters = result.Parameters.As<EditLookupPropertyPackage>();
				if (parameters.Result != EditResult.Save)
				{
					return EditComponentPropertyResult.Cancelled;
				}

				if (_freedomContext.CurrentTech.IsApprover || component.IsNew)
				{
					// Maps the chosen display text to the stored value: not set becomes null, Yes
					// becomes "True" and No becomes "False" (bool.TrueString and
					// bool.FalseString).
					var parsedValue = parameters.NewValue.Code;
					if (AppResources.LTNotSetGT.Equals(parsedValue, StringComparison.CurrentCultureIgnoreCase))
					{
						parsedValue = null; // Force set not set to be null
					}
					else if (AppResources.Yes.Equals(parsedValue, StringComparison.InvariantCultureIgnoreCase))
					{
						parsedValue = bool.TrueString;
					}
					else if (AppResources.No.Equals(parsedValue, StringComparison.InvariantCultureIgnoreCase))
					{
						parsedValue = bool.FalseString;
					}


					if (component.IsPropertyValid(propertyDef.Name))
					{
						component.ComponentProperties[propertyDef.Name].Value = parsedValue;
					}
					else if (TemplateComponent.Value.IsPropertyValid(propertyDef.Name))
					{
						// This propery isn't present in this component... add it.
						AddComponentPropertyIfMissing(component, propertyDef.Name);
						component.ComponentProperties[propertyDef.Name].Value = parsedValue;
					}
					else
					{
						// help this property exists at all on this component or on an equivalent component. (see clear eq of LocationDescription vs location_description)
						// add it as a new property!!
						var customProperty = new ComponentProperty
						{
							PropertyId = Guid.NewGuid(),
							Id = component.ComponentId,
							Name = propertyDef.Name,
							Type = propertyDef.Type,
							OriginalValue = null,
							Value = parsedValue,
							LookupType = propertyDef.Source
						};
						component.ComponentProperties.Add(propertyDef.Name, customProperty);
					}

				}

				if (!component.IsNew)
				{
					_freedomContext.LastChangeReasonId = parameters.SelectedChangeReason.Id;
					// The suggestion records the chosen display code, such as the Yes resource
					// text, rather than the True/False/null value written to the property above.
					CreatePropertySuggestion(component, propertyDef.Name, DateTime.UtcNow, parameters.NewValue.Code, _freedomContext.CurrentTech.IsApprover, parameters.SelectedChangeReason.Id);
				}

				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)component);

				return new EditComponentPropertyResult(true, parameters.CarryEdit);
			}
			catch (Exception e)
			{
				_loggingService.Error(e);
				return EditComponentPropertyResult.Cancelled;
			}

			#endregion
		}

		/// <summary>
		/// Blank or whitespace text gives null; any other text must be a valid Guid, because
		/// Guid.Parse throws FormatException otherwise.
		/// </summary>
		private Guid? ParseNullableGuid(string s)
		{
			if (!string.IsNullOrWhiteSpace(s))
			{
				return Guid.Parse(s);
			}
			return null;
		}

		/// <summary>
		/// Adds the property from the template when missing, then sets the value; null is accepted
		/// and clears the value.
		/// </summary>
		private void SetComponentProperty(IComponent component, string propertyName, string value)
		{
			AddComponentPropertyIfMissing(component, propertyName);
			component.ComponentProperties[propertyName].Value = value;
		}

		/// <summary>
		/// A missing property is added as a copy of the template property's value, original value,
		/// type and lookup type, with a fresh PropertyId and this component's id as owner. The
		/// template must define the name, since it is read through the indexer.
		/// </summary>
		private void AddComponentPropertyIfMissing(IComponent component, string propertyName)
		{
			if (!component.ComponentProperties.ContainsKey(propertyName))
			{
				// This propery isn't present in this component... add it.
				var prop = TemplateComponent.Value.ComponentProperties[propertyName];
				ComponentProperty newProp = new ComponentProperty
				{
					Name = propertyName,
					Id = component.ComponentId,
					PropertyId = Guid.NewGuid(),
					Value = prop.Value,
					OriginalValue = prop.OriginalValue,
					Type = prop.Type,
					LookupType = prop.LookupType,
				};
				component.ComponentProperties.Add(newProp.Name, newProp);
			}
		}

		/// <summary>
		/// Builds a suggestion for an existing component; new components are skipped. Type comes
		/// from the component's own property, or from the template's when the component lacks it.
		/// </summary>
		private void CreatePropertySuggestion(IComponent component, string propertyName, DateTime dateTime, string value, bool approved, Guid changeReasonId)
		{
			if (component.IsNew)
			{
				return;
			}
			var prop = component.ComponentProperties.ContainsKey(propertyName)
			         	? component.ComponentProperties[propertyName]
			         	: TemplateComponent.Value.ComponentProperties[propertyName];
			// The lookup type falls back from the property's own value to the template's, then to
			// an empty string when neither has one.
			var lookupType = string.IsNullOrEmpty(prop.LookupType)
			                 	? TemplateComponent.Value.ComponentProperties.ContainsKey(propertyName)
			                 	  	? TemplateComponent.Value.ComponentProperties[propertyName].LookupType
			                 	  	: string.Empty
			                 	: prop.LookupType;
			// The current tech is recorded as both suggester and the one who entered it, and the
			// suggestion is flagged new.
			var newPropertySugestion = new ComponentPropertySuggestion
				{
					Name = propertyName,
					SuggestionId = Guid.NewGuid(),
					Type = prop.Type,
					SuggestedDate = dateTime,
					ComponentId = component.ComponentId,
					LookupType = lookupType,
					IsNew = true,
					SuggestionEnteredById = _freedomContext.CurrentTech.Id,
					SuggesterId = _freedomContext.CurrentTech.Id,
					ChangeReasonId = changeReasonId,
					SuggestedValue = value
				};
			// Approver edits are stamped approved at the same moment by the same tech and marked
			// not rejected; other techs' suggestions carry no approval fields.
			if (approved)
			{
				newPropertySugestion.ApprovedDate = dateTime;
				newPropertySugestion.ApprovalEnteredById = _freedomContext.CurrentTech.Id;
				newPropertySugestion.ApproverId = _freedomContext.CurrentTech.Id;
				newPropertySugestion.Rejected = false;
			}

			// When the component reports a duplicate, stored suggestions for this component and
			// property name are removed from the database before the new one is added or replaces
			// an old one on the component.
			if (component.CheckForDuplicateSuggestions(newPropertySugestion))
			{
				_databaseProvider.GetMobileDatabase().Components.RemoveMatchingSuggestions(newPropertySugestion.ComponentId, newPropertySugestion.Name);
			}

			component.AddOrReplaceSuggestion(newPropertySugestion);
		}
	}
}
