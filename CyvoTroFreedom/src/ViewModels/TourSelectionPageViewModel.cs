/*
 * Lets the user pick one or more tours from the mobile database and then open either the component
 * list or the fix-tag page for them. Each tour is wrapped in a TourSelectionItemViewModel carrying
 * its counts, completion ratio and location unit codes. Tapping a row toggles that item's
 * IsSelected, and the page listens to each item so CanExecuteCommands is re-announced. The view
 * command loads the selected tours' components and lets the registered before-navigate controllers
 * veto. It then navigates on a background task while Loading is true.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Views;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.Resources;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using CyvoTro.Freedom.Controllers;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Xamarin.Forms;
using static CyvoTro.Freedom.Extensions.DialogExtensions;

#endregion


namespace CyvoTro.Freedom.ViewModels
{
    public class
        TourSelectionItemViewModel : Prism.Mvvm.BindableBase // Track every tour's state when it's selectd or not
    {
        private bool _isSelected;
        private int _count;
        private int _monitoredCount;
        private double _percentageComplete;
        private int remainingCount;

        public TourExt Tour { get; protected set; }

        public string Name { get; protected set; }

        public string TourId { get; protected set; }

        public string LUnit { get; protected set; }

        public string Type { get; protected set; }

        public bool HasSafetyEquipment => !string.IsNullOrWhiteSpace(Tour?.SafetyEquipment);

        public int Count
        {
            get => _count;
            set
            {
                if (value >= 0)
                    SetProperty(ref _count, value);
                else
                    SetProperty(ref _count, 0);
            }
        }

        public int MonitoredCount
        {
            get => _monitoredCount;
            set
            {
                SetProperty(ref _monitoredCount, value);
                // Count must already be set, which is why the constructor assigns Count before
                // MonitoredCount. A tour with no items counts as fully complete (1); otherwise the
                // ratio is rounded to two places, e.g. 1 monitored of 3 gives 0.33 and a
                // RemainingCount of 2.
                if (Count == 0)
                    PercentageComplete = 1;
                else
                    PercentageComplete = Math.Round(MonitoredCount / (double)Count, 2);

                // RemainingCount is not clamped, so more monitored than counted gives a negative
                // value.
                RemainingCount = Count - MonitoredCount;
            }
        }

        public double PercentageComplete
        {
            get => _percentageComplete;
            set => SetProperty(ref _percentageComplete, value);
        }

        public int RemainingCount
        {
            get => remainingCount;
            set => SetProperty(ref remainingCount, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public TourSelectionItemViewModel(TourExt tour, int count, int monitoredCount, string lunitsString)
        {
            Tour = tour;
            TourId = tour.Id.ToString();
            Name = tour.Name;
            Type = tour.Type;
            LUnit = lunitsString;
            Count = count;
            MonitoredCount = monitoredCount;
        }

        public override string ToString()
        {
            return $"{Name} - {MonitoredCount} - {Count} - {LUnit}";
        }
    }

    public class TourSelectionPageViewModel : ViewModelBase
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly List<IBeforeNavigateToTourController> _beforeNavigateToTourControllers;
        private readonly IToastService _toastService;
        private readonly ILoggingService _loggingService;
        private readonly IDialogService _dialogService;

        private List<TourExt> _tours;
        private TourSelectionItemViewModel _selectedTour;
        private bool _loading;

        public bool Loading
        {
            get => _loading;
            set
            {
                SetProperty(ref _loading, value);
                RaisePropertyChanged(nameof(NotLoading));
            }
        }

        public bool NotLoading => !Loading;

        public TourSelectionItemViewModel SelectedTour
        {
            get => _selectedTour;
            set
            {
                _selectedTour = value;

                if (_selectedTour != null)
                {
                    // Tapping a row toggles the item's selection instead of replacing it, which
                    // lets several tours be selected. The field is cleared and the change raised
                    // with null, so the list drops its highlight and a second tap on the same row
                    // sets the property again.
                    _selectedTour.IsSelected = !_selectedTour.IsSelected;
                    _selectedTour = null; // Set this to null so it can be reset to a value if the same tour is selected a second time
                }

                RaisePropertyChanged(nameof(SelectedTour));
            }
        }

        public DelegateCommand ViewToursCommand { get; }
        public DelegateCommand FixTagCommand { get; }

        /// <summary>
        /// Recomputed on every read; the view learns of changes only through
        /// TourSelectionItemOnIsSelectedChanged.
        /// </summary>
        public bool CanExecuteCommands =>
            Tours.Any(r => r.IsSelected);

        public ObservableCollection<TourSelectionItemViewModel> Tours { get; } =
            new ObservableCollection<TourSelectionItemViewModel>();

        public TourSelectionPageViewModel(IDatabaseProvider databaseProvider, IToastService toastService,
            ILoggingService loggingService, IDialogService dialogService, INavigationService navigationService, List<IBeforeNavigateToTourController> beforeNavigateToTourControllers) :
            base(navigationService, loggingService)
        {
            _databaseProvider = databaseProvider;
            _beforeNavigateToTourControllers = beforeNavigateToTourControllers;
            _toastService = toastService;
            _loggingService = loggingService;
            _dialogService = dialogService;
            ViewToursCommand = new DelegateCommand(ExecuteViewToursCommand);
            FixTagCommand = new DelegateCommand(ExecuteFixTagCommand);
        }

        private async void ExecuteFixTagCommand()
        {
            var tours = GetSelectedTours();
            var foundFixtag = false;
            // Any selected tour without FixTag stops the command with a warning naming that tour,
            // so navigation happens only when every selected tour is a fix-tag tour. foundFixtag
            // stays false only when nothing is selected.
            foreach (var t in tours)
            {
                if (t.FixTag)
                {
                    foundFixtag = true;
                }
                else //Tour is not a fixtag. Show warning and return
                {
                    await _dialogService.ShowOkAsync(AppResources.NotAFixTagTour, string.Format(AppResources.SelectedTourNotAFixTagTour, t.Name));
                    return;
                }
            }

            if (!foundFixtag)
            {
                await _dialogService.ShowOkAsync(AppResources.NoFixTagToursSelected, AppResources.YouMustSelectOneFixTagTour);
            }
            else
            {
                // Navigation is marshalled to the UI thread, and the selected list is passed under
                // the key "Tours".
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigate("FixTagPage", new Prism.Navigation.NavigationParameters{{"Tours",tours }});
                }); 
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                base.OnNavigatedTo(parameters);
                // Reloads all tours on each visit, which rebuilds the items and clears any earlier
                // selection.
                _tours = _databaseProvider.GetMobileDatabase().Tours.GetAll();
                UpdateTourSelectionItems();
            }
            catch (Exception )
            {
                // Breaks into an attached debugger, then rethrows so the failure still reaches the
                // caller.
                if (Debugger.IsAttached) Debugger.Break();
                throw;
            }
        }

        private void UpdateTourSelectionItems()
        {
            try
            { 
                // Handlers are detached before clearing so discarded items no longer raise
                // CanExecuteCommands on this page.
                foreach (var tourItem in Tours)
                {
                    tourItem.PropertyChanged -= TourSelectionItemOnIsSelectedChanged;
                }
                Tours.Clear();
                foreach (var tour in _tours)
                {
                    // One component query per tour gathers that tour's distinct location unit
                    // codes, joined with commas for display, e.g. two codes give "A, B".
                    var lunits = _databaseProvider.GetMobileDatabase().Components.GetLiteForTours(new [] { tour.Id })
                        .Select(c => c.LocationUnit.Code).Distinct();

                    var lunitsString = string.Join(", ", lunits);
                    var tourItem = new TourSelectionItemViewModel(tour, tour.Count, tour.Monitored, lunitsString);
                    Tours.Add(tourItem);
                    tourItem.PropertyChanged += TourSelectionItemOnIsSelectedChanged;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, leaving Tours holding only the items added
                // before it.
                _loggingService.Error(ex);
            }
        }

        private void TourSelectionItemOnIsSelectedChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            // Only IsSelected matters here; other item property changes such as counts are
            // ignored.
            if ("IsSelected".Equals(eventArgs.PropertyName))
            {
                this.RaisePropertyChanged(nameof(CanExecuteCommands));
            }
        }
 
        private void ExecuteViewToursCommand()
        {
            // Set before the background task starts so NotLoading flips at once.
            Loading = true;

            Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                // sw, swcc and swn time the whole run, the component query and the navigation;
                // their values are not read here.
                var swcc = new Stopwatch();
                var swn = new Stopwatch();
                try
                {
 
                    var selectedTours = GetSelectedTours();

                    if (selectedTours != null && selectedTours.Any())
                    {

                        swcc.Start();
                        var tourIds = selectedTours.Select(t => t.Id).ToList();
                        var components = await _databaseProvider.GetMobileDatabase().Components
                            .GetLiteForToursAsync(tourIds);
                        swcc.Stop();
                        // Each before-navigate controller gets the selected tours' components. A
                        // false result ends the command without navigating, and finally still
                        // clears Loading.
                        if (!await BeforeNavigateToTourHelper.StartBeforeNavigateFlow(Log, _beforeNavigateToTourControllers, components))
                        {
                            return;
                        }

                        // Selection is read again here, so it reflects the state after the
                        // before-navigate flow. The key "tours" differs in case from the fix-tag
                        // page's.
                        var parameters = new Prism.Navigation.NavigationParameters { { "tours", GetSelectedTours() } };
 

                        swn.Start();
                        await Navigate(nameof(ComponentListPage), parameters);
                        swn.Stop();


                    }
                    else
                    {
                        _toastService.Toast(AppResources.SelectAtLeastOneTour);
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.Error("Problem navigating to tours: " + ex.Message, ex);
                    // The error dialog is started without awaiting so finally can clear Loading
                    // right away.
                    DialogExtensions.ShowUnexpectedException(_dialogService, ex).DontWait();
                }
                finally
                {
                    Loading = false;
                    sw.Stop();
                }
            });
        }

        private List<TourExt> GetSelectedTours()
        {
            // Returns a new list of the wrapped tours in display order; it is empty when nothing
            // is selected, never null.
            return Tours.Where(t => t.IsSelected).Select(r => r.Tour).ToList();
        }
    }
}
