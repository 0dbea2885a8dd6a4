/*
 * Page view model that lists flags from the mobile database. Component property definitions are
 * loaded once in the constructor and handed to every list item. Each arrival on the page reloads
 * all flags on a background task, sorts them by Rank and then by SysCode, and wraps each in a
 * FlagListItemViewModel. Loading stays true until that work ends. Selecting a flag opens its
 * details page and clears the selection. The add command passes the most recently created flag, if
 * there is one.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using Prism.Commands;
using Prism.Navigation;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    internal class FlagListPageViewModel : ViewModelBase
    {
        private readonly IDatabaseProvider _databaseProvider;
        private FlagListItemViewModel _selectedFlag;
        /// <summary>
        /// Read synchronously once, then shared by every item built in OnNavigatedTo.
        /// </summary>
        private readonly IReadOnlyCollection<ComponentDefinitionProperty> _compProps;
        private List<FlagListItemViewModel> _flags;
        
        private bool _loading;
        
        public bool Loading
        {
            get => _loading;

            set => SetProperty(ref _loading, value);
        }
        
        public List<FlagListItemViewModel> Flags
        {
            get => _flags;

            set => SetProperty(ref _flags, value);
        }

        public FlagListItemViewModel SelectedFlag
        {
            get => _selectedFlag;

            set
            {
                _selectedFlag = value;

                if (_selectedFlag != null)
                {
                    // Navigation is started without being awaited (DontWait), so the setter
                    // returns at once.
                    var navParams = new Prism.Navigation.NavigationParameters {{"FlagId", _selectedFlag.Flag.Id}};
                    Navigate("FlagDetailsPage", navParams).DontWait();
                    // Resetting lets the same row be chosen again. The nested set receives null,
                    // skips navigation, and raises its own change notification, then the outer
                    // call raises another.
                    SelectedFlag = null;
                }

                RaisePropertyChanged();
            }
        }

        public DelegateCommand AddFlagCommand { get; }

        public FlagListPageViewModel(IDatabaseProvider databaseProvider, INavigationService navigationService, ILoggingService loggingService) : base(navigationService, loggingService)
        {
            _databaseProvider = databaseProvider;
            _compProps = _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAll();

            AddFlagCommand = new DelegateCommand(ExecuteAddFlagCommand);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            Loading = true;

            // The work runs on a thread-pool thread, so Flags and Loading are assigned from that
            // thread. A load failure is logged, and the finally block clears Loading whether the
            // load succeeds or fails.
            Task.Run(async () =>
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    var flags = await _databaseProvider.GetMobileDatabase().Flags.GetAllAsync();

                    // Rank orders first, so a Rank 1 flag precedes a Rank 2 flag whatever their
                    // SysCodes. Only flags with equal Rank are ordered by SysCode through
                    // NaturalComparer.
                    Flags = flags.OrderBy(f => f.Rank).ThenBy(f => f.SysCode, new NaturalComparer(NaturalComparerOptions.Default))
                        .Select(f => new FlagListItemViewModel(f, _databaseProvider, _compProps, Log)).ToList();

                    sw.Stop();
                }
                catch (System.Exception e)
                {
                    Log.Error(e);
                }
                finally
                {
                    Loading = false;
                }
            });
        }

        private async void ExecuteAddFlagCommand()
        {
            // Flags is null until the first load finishes. In that case, or for an empty list, the
            // page is opened with no parameters.
            if (Flags != null && Flags.Any())
            {
                // Last after ordering by DateCreated picks the newest flag. Because OrderBy is
                // stable, among equal dates the one later in the current list wins.
                var navParams = new Prism.Navigation.NavigationParameters {{"LastFlag", Flags.OrderBy(f => f.Flag.DateCreated).Last().Flag}};
                await Navigate("AddEditFlagPage", navParams);
            }
            else
            {
                await Navigate("AddEditFlagPage", null);
            }
        }

        public void MainPageNavigate()
        {
            // The delegate is queued on the main thread, and the popup stack is cleared before
            // HomePage is pushed. Being async void, any failure is not reported back to the
            // caller.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await NavigationService.ClearPopupStackAsync();
                await Navigate("HomePage", null);
            });
        }
    }
}
