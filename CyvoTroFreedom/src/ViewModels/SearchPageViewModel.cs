/*
 * Backs a component search screen that looks up components in the local mobile database and opens
 * their pages. Typing a term or toggling the failed-only filter starts a delayed background
 * search. The search ranks the matching component headers and replaces SearchResults with a new
 * list. Picking a result, scanning a barcode or adding a component each navigate with a
 * ComponentTourPackage. The add path asks for a reason and a location unit and fills in a
 * factory-built component. It then gives the component a tag unique in its location unit, stores
 * it with a tour mapping and an inspection reason, and opens its details page.
 */
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels
{
	public class SearchPageViewModel : ViewModelBase
	{
		private string _searchTerm = string.Empty;
		private bool _showPreviouslyFailed;
		private readonly IToastService _toastService;
		private readonly IDialogService _dialogService;
		private readonly FreedomContext _freedomContext;
		private readonly IBarcodeService _barcodeService;
		private List<SearchResultViewModel> _searchResults;
		private readonly ILocationService _locationService;
		private readonly IDatabaseProvider _databaseProvider;
		private readonly ComponentFactory _componentFactory;
		private bool _isBusy;
		private List<ComponentListItemViewModel> _components;
		private List<TourExt> _tours;

		public SearchPageViewModel(INavigationService navigationService,
			IToastService toastService,
			ILoggingService loggingService,
			IDialogService dialogService,
			FreedomContext freedomContext,
			ComponentFactory componentFactory,
			IBarcodeService barcodeService,
			ILocationService locationService,
			IDatabaseProvider databaseProvider)
			: base(navigationService, loggingService)
		{

			// save off injections
			_toastService = toastService;
			_dialogService = dialogService;
			_freedomContext = freedomContext;
			_componentFactory = componentFactory;
			_barcodeService = barcodeService;
			_locationService = locationService;
			_databaseProvider = databaseProvider;

			// create commands
			ClearSearchCommand = new DelegateCommand(() =>
			{
				// Clear the search term to clear vm
				_searchTerm = string.Empty;
				// The field is written and the change raised by hand so the SearchTerm setter,
				// which would start or clear a search, is skipped; results are then cleared
				// directly.
				RaisePropertyChanged(nameof(SearchTerm));
				SearchResults = null;
			});

			AddCommand = new DelegateCommand(ExecuteAddCommand);
			BarcodeCommand = new DelegateCommand(ExecuteBarcodeCommand);
		}

		/// <summary>
		/// Looks up components by the scanned tag. With no match, the tag goes into the search box
		/// and a toast is shown. With matches, only the first component is opened, with no tours.
		/// </summary>
		private async void ExecuteBarcodeCommand()
		{
			var tag = await _barcodeService.ScanBarcode();

			var components = await _databaseProvider.GetMobileDatabase().Components.GetByTagAsync(tag);

			if (components == null || !components.Any())
			{
				// Going through the setter rather than the field starts the usual delayed partial
				// search for the scanned tag.
				SearchTerm = tag; // Set the search term so we can continue with a search by hand
				_toastService.Toast(string.Format(AppResources.CouldNotFindComponent, tag));
				return;
			}

			var p = new Prism.Navigation.NavigationParameters();
			var package = new ComponentTourPackage
			{
				CurrentComponentId = components.First().ComponentId,
				ComponentIds = new List<Guid> { components.First().ComponentId },
				TourIds = null
			};
			p.Add(ComponentTourPackage.Key, package);

			Navigate("ComponentDetailsPage", p).DontWait();
		}

		/// <summary>
		/// Builds and saves a new component, then opens it. Cancelling either choice dialog (empty
		/// or blank result) ends before anything is created. Any exception, including a failed
		/// First lookup, is logged and shown in a dialog.
		/// </summary>
		private async void ExecuteAddCommand()
		{
			try
			{
				Log.Info("AddFromScratch selected from the context menu");

				// Only a signed-in tech who is an approver or a suggester may add; anyone else
				// gets an OK dialog and nothing happens.
				if (_freedomContext.CurrentTech == null || (!_freedomContext.CurrentTech.IsApprover && !_freedomContext.CurrentTech.IsSuggester))
				{
					_dialogService.ShowOk(AppResources.NotAuthorized, AppResources.YouMustBeASuggesterOrApproverToAddnewComponents);
					return;
				}

				// The choices are the descriptions of ActiveWhy entries with a non-blank display
				// value other than "<None>". The picklist is fetched again below to map the chosen
				// description back to its entry, and the first match wins on duplicates.
				var activeWhys = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy))
					.Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && l.DisplayValue != "<None>")
					.Select(l => l.Description).ToList();
				string result;
				result = await _dialogService.ShowChoiceAsync(AppResources.SelectAnActiveWhy, AppResources.SelectAReasonWhy,
					activeWhys, true);

				if (string.IsNullOrWhiteSpace(result))
				{
					return;
				}

				var picklistAll = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy);
				var selectedActiveWhy = picklistAll.First(l => l.Description == result);

				// Unlike the reason list, deleted entries are left out here, and the choice is
				// mapped back by DisplayValue rather than Description.
				var lunitItems = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit))
					.Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && !l.IsDeleted && l.DisplayValue != "<None>")
					.Select(l => l.DisplayValue).ToList();
				result = await _dialogService.ShowChoiceAsync(AppResources.SelectALunit, AppResources.SelectALunitForTheNew, lunitItems, true);

				if (string.IsNullOrWhiteSpace(result))
				{
					return;
				}

				picklistAll = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit);
				var Lunit = picklistAll.First(l => l.DisplayValue == result).Id;

				//Figure out Active profile - Act
				var profiles = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.Profile);
				// The active profile is the Profile entry whose SysCode is "Act"; First throws if
				// there is none.
				var profileActive = profiles.First(l => l.SysCode == "Act");

				//generate component
				var component = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);

				// A null from the factory ends the command without saving anything.
				if (component == null)
				{
					return;
				}

				//set known values
				component.IsNew = true;
				component.ComponentProperties["ComponentProfile"].Value = profileActive.Id.ToString();
				component.ComponentProperties["LocationUnit"].Value = Lunit.ToString();

				// Coordinates stay at the zero strings unless location is enabled and a last fix
				// exists. Invariant formatting keeps a '.' separator whatever the device locale,
				// so 51.5 is written "51.5", never "51,5".
				string latitude = "0.00000000";
				string longitude="0.00000000";

				if (_locationService.IsEnabled && _locationService.LastLocation != null)
				{
					latitude = Convert.ToDecimal(_locationService.LastLocation.Latitude).ToString(CultureInfo.InvariantCulture);
					longitude = Convert.ToDecimal(_locationService.LastLocation.Longitude).ToString(CultureInfo.InvariantCulture);
				}

				component.ComponentProperties["Latitude"].Value = latitude;
				component.ComponentProperties["Longitude"].Value = longitude;

				// These three properties are added only when the factory's component lacks them,
				// so the indexer assignments below cannot miss a key.
				if (!component.ComponentProperties.ContainsKey("ProfileChangeReasonId"))
				{
					component.ComponentProperties.Add("ProfileChangeReasonId",
						new ComponentProperty
						{
							PropertyId = Guid.NewGuid(),
							Id = component.ComponentId,
							Name = "ProfileChangeReasonId",
							Type = "Guid"
						});
				}
				if (!component.ComponentProperties.ContainsKey("ComponentProfileChangeEffectiveDate"))
				{
					component.ComponentProperties.Add("ComponentProfileChangeEffectiveDate",
						new ComponentProperty
						{
							PropertyId = Guid.NewGuid(),
							Id = component.ComponentId,
							Name = "ComponentProfileChangeEffectiveDate",
							Type = "DateTime"
						});
				}
				if (!component.ComponentProperties.ContainsKey("ComponentProfileStartDate"))
				{
					component.ComponentProperties.Add("ComponentProfileStartDate",
						new ComponentProperty
						{
							PropertyId = Guid.NewGuid(),
							Id = component.ComponentId,
							Name = "ComponentProfileStartDate",
							Type = "DateTime"
						});
				}
				// Both dates come from separate UtcNow reads, so they can differ by a tick.
				component.ComponentProperties["ComponentProfileChangeEffectiveDate"].Value = DateTime.UtcNow.ToDateTimeString();
				component.ComponentProperties["ComponentProfileStartDate"].Value = DateTime.UtcNow.ToDateTimeString();

				component.ComponentProperties["ProfileChangeReasonId"].Value = selectedActiveWhy.Id.ToString();
				component.ComponentProperties["ProfileChangeReasonId"].OriginalValue = selectedActiveWhy.Id.ToString();


				//handle tag issue with new checks
				string newTag = component.ComponentProperties["Tag"].Value;
				var criteria = new SearchCriteria[1];
				criteria[0] = new SearchCriteria
				{
					CaseInsensitive = true,
					MatchType = MatchType.EqualTo,
					Property = "Tag"
				};

				do
				{
					newTag += "x";

					criteria[0].Value = newTag;
					//check from our local DB since it is 1, we aren't using a web service
					var newTags = await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.LUnit, criteria);
					if (!newTags.Any(m => m.GetGuidProperty("LocationUnit") == component.GetGuidProperty("LocationUnit"))) break;

				} while (true);


				component.ComponentProperties["Tag"].Value = newTag;
				component.ComponentProperties["Tag"].OriginalValue = newTag;

				// The component is saved before the tour map and inspection reason that refer to
				// its id.
				await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(component);

				//here is where we want to make sure we assign the correct tour based on configurations

				var tours = new List<Tour>{ await _databaseProvider.GetMobileDatabase().Tours.GetNewComponentTourAsync() };

				var componentTourMap = new ComponentTourMap{TourId = tours.First().Id,ComponentId = component.ComponentId,Id = Guid.NewGuid()};

				await _databaseProvider.GetMobileDatabase().Tours.InsertAllAsync(new List<ComponentTourMap> { componentTourMap });

				await _databaseProvider.GetMobileDatabase().InspectionWhys.AddNewInspectionWhyAsync(component.ComponentId, tours.First().Id);

				// The package holds just the new component and its tour. The two extra flags mark
				// the page as opened for a brand new component started from search.
				var p = new Prism.Navigation.NavigationParameters();
				var package = new ComponentTourPackage
				{
					CurrentComponentId = component.ComponentId,
					ComponentIds = new List<Guid> { component.ComponentId },
					TourIds = tours.Select(t=>t.Id).ToList()
				};
				p.Add(ComponentTourPackage.Key, package);
				p.Add("BrandNewComponent", true);
				p.Add("StartedFromSearch", true);


				// OnNavigatedTo is called on this view model with the same parameters before
				// navigating. IsBusy is set around it and cleared only after the awaited
				// navigation returns.
				IsBusy = true;
				OnNavigatedTo(p);
				IsBusy = true;
				await Navigate("ComponentDetailsPage", p);
				IsBusy = false;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				_dialogService.ShowUnexpectedException(ex).DontWait();
			}
		}

		public DelegateCommand AddCommand { get; }
		public DelegateCommand BarcodeCommand { get; }
		public DelegateCommand ClearSearchCommand { get; }

		/// <summary>
		/// The getter always returns null, so the list never keeps a selection and tapping the same
		/// result again sets it anew. A null value arrives when the list is cleared and is ignored.
		/// </summary>
		public SearchResultViewModel SelectedSearchResult
		{
			get => null;
			set
			{
				if (value == null)
				{
					// The list got cleared
					return;
				}

				try
				{
					IsBusy = true;

					var p = new Prism.Navigation.NavigationParameters();

					var package = new ComponentTourPackage
					{
						CurrentComponentId = value.Component.Id,
						ComponentIds = new List<Guid> { value.Component.Id },
						TourIds = null
					};
					p.Add(ComponentTourPackage.Key, package);

					// Raising the change makes bindings read the getter again, which returns null.
					RaisePropertyChanged(nameof(SelectedSearchResult));

					Navigate("BasicComponentPage", p).DontWait();
				}
				finally
				{
					// Navigation is not awaited, so IsBusy drops right after it starts rather than
					// when the page appears.
					IsBusy = false;
				}
			}
		}

		public List<SearchResultViewModel> SearchResults
		{
			get => _searchResults;
			protected set => SetProperty(ref _searchResults, value);
		}

		public bool IsBusy
		{
			get => _isBusy;
			set => SetProperty(ref _isBusy, value);
		}

		public List<ComponentListItemViewModel> Components
		{
			get => _components;
			protected set => SetProperty(ref _components, value);
		}

		/// <summary>
		/// Setting an equal value does nothing, so no duplicate search starts. A non-empty value
		/// starts a background Search on the thread pool for that exact value, and an empty one
		/// clears the results.
		/// </summary>
		public string SearchTerm
		{
			get => _searchTerm;
			set
			{
				if (Equals(_searchTerm, value)) return;

				SetProperty(ref _searchTerm, value);

				if (_searchTerm.Length != 0)
				{
					Task.Run(async () => { await Search(value); });
				}
				else
				{
					SearchResults = null;
				}
			}
		}

		/// <summary>
		/// Toggling reruns the search with the current term. With an empty term and the filter on,
		/// every tag starts with "", so all components with failures are listed.
		/// </summary>
		public bool ShowPreviouslyFailed
		{
			get => _showPreviouslyFailed;
			set
			{
				if (Equals(_showPreviouslyFailed, value)) return;

				SetProperty(ref _showPreviouslyFailed, value);

				// With no term and the filter off, there is nothing to show; the results are
				// reset, so SearchResults raises a change.
				if (string.IsNullOrEmpty(SearchTerm) && !_showPreviouslyFailed)
				{
					SearchResults = null;
					return;
				}

				Task.Run(async () => { await Search(SearchTerm); });
			}
		}

		/// <summary>
		/// Plain property with no change notification; it is read when a search runs, so a change
		/// applies only to the next search.
		/// </summary>
		public bool SearchExact { get; set; }


		/// <summary>
		/// The 500 ms wait acts as a debounce. Say "ab" and then "abc" are typed within that
		/// window: the "ab" search wakes, sees the term is now "abc" and returns, so only the "abc"
		/// search publishes. Results are assigned from the background thread, and exceptions are
		/// only logged.
		/// </summary>
		private async Task Search(string term)
		{
			try
			{
				await Task.Delay(500);

				if (_searchTerm != term) return; //if the search has changed, don't bother

				var searchResults = new List<ComponentHeader>();

				// Exact mode keeps tags equal to the term, ignoring case. Otherwise prefix matches
				// are added first, then tags containing the term but not starting with it; the
				// second filter excludes prefix matches so none is added twice.
				if (SearchExact)
				{
					searchResults.AddRange(_databaseProvider.GetMobileDatabase().Components.GetAllLite().Where(c =>
						c.Tag.Equals(term, StringComparison.CurrentCultureIgnoreCase)));
				}
				else
				{
					searchResults.AddRange(_databaseProvider.GetMobileDatabase().Components.GetAllLite().Where(c =>
						c.Tag.StartsWith(term, StringComparison.CurrentCultureIgnoreCase)));

					searchResults.AddRange(_databaseProvider.GetMobileDatabase().Components.GetAllLite().Where(c =>
						!c.Tag.StartsWith(term, StringComparison.CurrentCultureIgnoreCase) &&
						c.Tag.ToLower().Contains(term.ToLower())));
				}

				// Keeps components that are leaking or whose last M21 or AVO result is a recorded
				// failure; a null result counts as no failure.
				if (ShowPreviouslyFailed)
					searchResults = searchResults.Where(c =>
					{
						if (c.IsLeaking) return true;

						if (c.LastM21Passed.HasValue && !c.LastM21Passed.Value) return true;

						return c.LastAvoPassed.HasValue && !c.LastAvoPassed.Value;
					}).ToList();

				var resultsVM = new List<SearchResultViewModel>();

				// The sort below replaces the insertion order. Tags equal to the current
				// SearchTerm come first, then shorter tags, then tags in alphabetical order. For
				// the term "ab", the tags "xab", "abc" and "AB" come out as "AB", "abc", "xab".
				// Distinct then drops repeated headers, using ComponentHeader's equality.
				foreach (var result in searchResults
						.OrderByDescending(m=>m.Tag.Equals(SearchTerm,StringComparison.InvariantCultureIgnoreCase))
					.ThenBy(m=>m.Tag.Length)
						.ThenBy(m=>m.Tag)
						.Distinct())
				{
					resultsVM.Add(new SearchResultViewModel { Component = result });
				}

				SearchResults = resultsVM;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		/// <summary>
		/// The work is queued on the main thread and not awaited. Any popups are cleared before
		/// going to the home page.
		/// </summary>
		public void MainPageNavigate()
		{
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				await NavigationService.ClearPopupStackAsync(); // In case we got here from a Popup
				await Navigate("HomePage");
			});
		}
	}
}
