/*
 * Reconciles components by pairing an existing component with a newly created one and folding the
 * new one into the existing record. OnDialogOpened splits the passed-in rows that are not Done
 * into ExistingComponents and NewComponents, and the user picks one of each before running
 * MatchCommand. ExecuteMatch asks for a change reason and copies differing property values onto
 * the old component through EditComponentController. It then moves inspections and attempts across
 * and may reactivate a deactivated profile. Finally it deletes the new component, saves the rest
 * and drops both rows from the lists; DoneCommand closes with no result.
 */
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CyvoTro.Freedom.Extensions;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
	internal class FixTagReconciliationDialogViewModel : DialogViewModelBase
	{
		private readonly IDialogService _dialogService;
		private readonly EditComponentController _editComponentController;
		private readonly FreedomContext _freedomContext;
		private readonly IDatabaseProvider _databaseProvider;

		private ObservableCollection<FixTagComponentRowViewModel> _existingComponents;
		private ObservableCollection<FixTagComponentRowViewModel> _newComponents;
		private FixTagComponentRowViewModel _selectedExistingComponent;
		private FixTagComponentRowViewModel _selectedNewComponent;

		/// <summary>
		/// Property names skipped when copying values in ExecuteMatch; ComponentProfile is among
		/// them, so the profile is changed only by the reactivation branch further down.
		/// </summary>
		private readonly string[] _ignoredProperties = new[]
		{
			"ComponentProfileChangeEffectiveDate",
			"ComponentProfileStartDate",
			"DateAdded",
			"Id",
			"ImageDocumentId",
			"IsNew",
			"Last External Inspection Date",
			"LastAVODate",
			"LastAVOPassed",
			"LastAVOWhy",
			"LastM21Date",
			"LastM21Passed",
			"LastM21Why",
			"PendingComponentProfileChangeReasonId",
			"PendingComponentProfileDate",
			"PendingComponentProfileId",
			"ProfileChangeReasonId",
			"Suggester",
			"ComponentProfile"
		};

		public FixTagReconciliationDialogViewModel(ILoggingService log, IDialogService dialogService,
			EditComponentController editComponentController, FreedomContext freedomContext,
			IDatabaseProvider databaseProvider) : base(log)
		{
			_dialogService = dialogService;
			_editComponentController = editComponentController;
			_freedomContext = freedomContext;
			_databaseProvider = databaseProvider;

			DoneCommand = new DelegateCommand(ExecuteDone);
			// CanExecute requires both selections, and ObservesProperty re-evaluates it whenever
			// either selection changes.
			MatchCommand = new DelegateCommand(ExecuteMatch,
					() => SelectedExistingComponent != null && SelectedNewComponent != null)
				.ObservesProperty(() => SelectedExistingComponent)
				.ObservesProperty(() => SelectedNewComponent);
		}

		public ICommand DoneCommand { get; }

		public ICommand MatchCommand { get; }

		public ObservableCollection<FixTagComponentRowViewModel> ExistingComponents
		{
			get => _existingComponents;
			private set => SetProperty(ref _existingComponents, value);
		}

		public ObservableCollection<FixTagComponentRowViewModel> NewComponents
		{
			get => _newComponents;
			private set => SetProperty(ref _newComponents, value);
		}

		public FixTagComponentRowViewModel SelectedExistingComponent
		{
			get => _selectedExistingComponent;
			set => SetProperty(ref _selectedExistingComponent, value);
		}

		public FixTagComponentRowViewModel SelectedNewComponent
		{
			get => _selectedNewComponent;
			set => SetProperty(ref _selectedNewComponent, value);
		}

		public override void OnDialogOpened(IDialogParameters parameters)
		{
			var components = parameters.GetValue<List<FixTagComponentRowViewModel>>("Components");
			// Rows already marked Done are left out of both lists; Component.IsNew decides which
			// list a row joins.
			ExistingComponents = new ObservableCollection<FixTagComponentRowViewModel>(components
				.Where(c => !c.Done && !c.Component.IsNew));
			NewComponents = new ObservableCollection<FixTagComponentRowViewModel>(
				components.Where(c => !c.Done && c.Component.IsNew));
		}

		private void ExecuteDone() => Close(null);

		private async void ExecuteMatch()
		{
			// These guards repeat the command's CanExecute check and tell the user which selection
			// is missing.
			if (SelectedExistingComponent == null)
			{
				await _dialogService.ShowOkAsync("Empty Selection", "Please select an Existing Component to match.");
				return;
			}

			if (SelectedNewComponent == null)
			{
				await _dialogService.ShowOkAsync("Empty Selection", "Please select a New Component to match.");
				return;
			}

			// The reasons come from the ChangeWhy picklist and are offered by Code; a blank or
			// whitespace answer cancels the match before anything is changed.
			var changeWhys = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
			var changeWhyChoice = await _dialogService.ShowChoiceAsync("Select Change Why",
				"Select the reason the property values have changed.",
				changeWhys.Select(l => l.Code).ToList(), true);
			if (String.IsNullOrWhiteSpace(changeWhyChoice))
			{
				return;
			}

			// First throws if no lookup has the chosen Code.
			var changeWhy = changeWhys.First(cw => cw.Code == changeWhyChoice);
			var updatedRecord = SelectedNewComponent;
			var endMonitoringRecord = SelectedExistingComponent;
			var newComponent = SelectedNewComponent.Component;
			var oldComponent = SelectedExistingComponent.Component;
			// A property counts as updated when it exists only on the new component with a
			// non-empty value, or on both with differing values. Example: old {A=1, B=2, E=5} and
			// new {A=1, B=3, C=4, D=""} give updated B and C.
			var updatedProperties = newComponent.ComponentProperties.Where(kvp =>
					!oldComponent.ComponentProperties.ContainsKey(kvp.Key) && !string.IsNullOrEmpty(kvp.Value.Value) ||
					oldComponent.ComponentProperties.ContainsKey(kvp.Key) &&
					kvp.Value.Value != oldComponent.ComponentProperties[kvp.Key].Value)
				.Select(kvp => kvp.Value);
			// Union adds properties found only on the old component, so the example yields B, C
			// and E; each name is then edited with the value the new component reports for it.
			var combinedProperties = updatedProperties
				.Union(oldComponent.ComponentProperties.Where(kvp => !newComponent.ComponentProperties.ContainsKey(kvp.Key))
					.Select(kvp => kvp.Value));

			foreach (var propertyName in combinedProperties.Where(p => !_ignoredProperties.Contains(p.Name)).Select(p => p.Name))
			{
				var newValue = newComponent.GetPropertyValueOrEmpty(propertyName);
				// Every edit carries the chosen change reason's Id.
				_editComponentController.ApplyPropertyEdit(oldComponent, propertyName, newValue, changeWhy.Id);
			}

			// Records collected here are written only at the end of the method, after all changes
			// are prepared.
			var avosToSave = new List<AVOInspection>();
			var inspectionsToSave = new List<ComponentInspection>();
			var attemptsToSave = new List<Attempt>();
			// The ?.Any() == true test skips a null or empty collection; each inspection is
			// re-pointed at the old ComponentId, attached to the old component and queued for
			// insert.
			if (newComponent.AVOInspections?.Any() == true)
			{
				foreach (var inspection in newComponent.AVOInspections)
				{
					inspection.ComponentId = oldComponent.ComponentId;
					oldComponent.AVOInspections.Add(inspection);
					avosToSave.Add(inspection);
				}
			}

			if (newComponent.ComponentInspections?.Any() == true)
			{
				foreach (var inspection in newComponent.ComponentInspections)
				{
					inspection.ComponentId = oldComponent.ComponentId;
					oldComponent.ComponentInspections.Add(inspection);
					inspectionsToSave.Add(inspection);
				}
			}

			// Attempts are read from the mobile database rather than from the component, then
			// re-pointed to the old ComponentId the same way.
			var newComponentAttempts = await _databaseProvider
				.GetMobileDatabase().Attempts
				.GetByComponentIdAsync(newComponent.ComponentId);
			foreach (var attempt in newComponentAttempts)
			{
				attempt.ComponentId = oldComponent.ComponentId;
				attemptsToSave.Add(attempt);
			}

			var componentProfileLookups = await _databaseProvider.GetMobileDatabase()
				.Lookups.GetAllAsync(KnownPicklist.Profile);
			// The profile lookups with SysCodes DeA and ReA and the ReactiveWhy lookup with
			// SysCode FF must exist, or First throws. The tag change reason prefers SysCode ReTag
			// and falls back to the first ChangeWhy lookup.
			var deactivatedProfile = componentProfileLookups.First(l => l.SysCode == "DeA");
			var reactiveProfile = componentProfileLookups.First(l => l.SysCode == "ReA");
			var defaultTagChangeWhy = (await _databaseProvider.GetMobileDatabase().Lookups
				                          .GetAllAsync(KnownPicklist.ChangeWhy))
			                          .FirstOrDefault(lookup => lookup.SysCode == "ReTag") ??
			                          (await _databaseProvider.GetMobileDatabase().Lookups
				                          .GetAllAsync(KnownPicklist.ChangeWhy)).First();
			var reactivateWhy = (await _databaseProvider.GetMobileDatabase()
					.Lookups.GetAllAsync(KnownPicklist.ReactiveWhy))
				.First(l => l.SysCode == "FF");

			// Set the reactivate fields on the component being saved to the latest version
			if (Guid.Parse(oldComponent.GetPropertyValue("ComponentProfile")) == deactivatedProfile.Id
			    && Guid.Parse(newComponent.GetPropertyValue("ComponentProfile")) != deactivatedProfile.Id)
			{
				// This branch runs only when the old component's profile is the DeA lookup and the
				// new one's is not. Guid.Parse throws if either profile value is not a valid Guid.
				oldComponent.ComponentProperties[nameof(Component.ComponentProfile)].Value = reactiveProfile.Id.ToString();
				oldComponent.ComponentProperties[nameof(Component.ProfileChangeReasonId)].Value = reactivateWhy.Id.ToString();
				// Pending-profile keys are blanked only if present, so a component lacking them
				// gets no new entries.
				var keysToEmpty = new[]
				{
					nameof(Component.PendingComponentProfileChangeReasonId),
					nameof(Component.PendingComponentProfileDate), nameof(Component.PendingComponentProfileId)
				};
				foreach (var key in keysToEmpty)
				{
					if (oldComponent.ComponentProperties.ContainsKey(key))
					{
						oldComponent.ComponentProperties[key].Value = string.Empty;
					}
				}

				var now = DateTime.UtcNow;
				// Both suggestions are created already approved by the current tech at the same
				// UTC time, carry the tag change reason, and record the profile and reason values
				// set above.
				var profileSuggestion = new ComponentPropertySuggestion
				{
					Name = nameof(Component.ComponentProfile),
					Type = "Guid",
					IsNew = true,
					SuggestedDate = now,
					ComponentId = oldComponent.ComponentId,
					LookupType = oldComponent.ComponentProperties[nameof(Component.ComponentProfile)].LookupType,
					SuggesterId = _freedomContext.CurrentTech.Id,
					SuggestionId = Guid.NewGuid(),
					SuggestionEnteredById = _freedomContext.CurrentTech.Id,
					ChangeReasonId = defaultTagChangeWhy.Id,
					SuggestedValue = reactiveProfile.Id.ToString(),
					Rejected = false,
					ApprovalEnteredById = _freedomContext.CurrentTech.Id,
					ApprovedDate = now,
					ApproverId = _freedomContext.CurrentTech.Id
				};

				var whyChangedSuggestion = new ComponentPropertySuggestion
				{
					Name = nameof(Component.ProfileChangeReasonId),
					Type = "Guid",
					IsNew = true,
					SuggestedDate = now,
					ComponentId = oldComponent.ComponentId,
					LookupType = oldComponent.ComponentProperties[nameof(Component.ProfileChangeReasonId)].LookupType,
					SuggesterId = _freedomContext.CurrentTech.Id,
					SuggestionId = Guid.NewGuid(),
					SuggestionEnteredById = _freedomContext.CurrentTech.Id,
					ChangeReasonId = defaultTagChangeWhy.Id,
					SuggestedValue = reactivateWhy.Id.ToString(),
					Rejected = false,
					ApprovalEnteredById = _freedomContext.CurrentTech.Id,
					ApprovedDate = now,
					ApproverId = _freedomContext.CurrentTech.Id
				};

				oldComponent.AddOrReplaceSuggestion(profileSuggestion);
				oldComponent.AddOrReplaceSuggestion(whyChangedSuggestion);
			}

			// The new component is deleted after its inspections and attempts were moved to the
			// old ComponentId; the old component is inserted or updated last.
			_databaseProvider.GetMobileDatabase().Components.Delete((Component)newComponent);
			await _databaseProvider.GetMobileDatabase().Inspections.InsertAllAsync(avosToSave);
			await _databaseProvider.GetMobileDatabase().Inspections.InsertAllAsync(inspectionsToSave);
			await _databaseProvider.GetMobileDatabase().Attempts.InsertAllAsync(attemptsToSave);
			await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)oldComponent);
			// Removing both rows stops either component from being matched again in this dialog.
			NewComponents.Remove(updatedRecord);
			ExistingComponents.Remove(endMonitoringRecord);
		}
	}
}
