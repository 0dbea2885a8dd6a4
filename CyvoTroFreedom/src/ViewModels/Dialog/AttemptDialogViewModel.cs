/*
 * Records a maintenance attempt against a component. OnDialogOpened reads an AttemptDialogPackage,
 * loads attempt methods with duplicate names removed and sorts them by rank. It also reads two
 * settings: one decides whether saving without a retest is allowed, the other whether new methods
 * may be added. FilterText narrows the shown list, and AddAttemptMethodCommand stores the filter
 * text as a new method after a yes/no confirmation. Both save commands insert an Attempt row and
 * close with the package, whose PerformRetest or Cancel flag tells the caller what to do next.
 * Date and time edits that land past the current moment are pulled back to now.
 */
using System;
using System.Linq;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class AttemptDialogViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly ILoggingService _loggingService;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Read from the CMM "RequireRetestWithAttempt" setting. When true, SaveNoRetestCommand
        /// cannot execute.
        /// </summary>
        private bool _retestRequired;
        /// <summary>
        /// When true, a retest skips the connected-device check in ExecuteSaveRetestNowCommand.
        /// </summary>
        private bool _isAvo;
        private Guid _componentId;
        private string _attemptBy;

        /// <summary>
        /// Both default to the moment the view model is created, so the initial combined value is
        /// not in the future.
        /// </summary>
        DateTime _attemptDate = DateTime.Today;
        TimeSpan _attemptTime = DateTime.Now.TimeOfDay;

        AttemptDialogPackage _package;

        AttemptMethod _selectedAttemptMethod;
        private string _filterText;
        /// <summary>
        /// Holds the full deduplicated, ranked list, while _attemptMethods holds the filtered list
        /// the view shows.
        /// </summary>
        private List<AttemptMethod> _allAttemptMethods;
        private List<AttemptMethod> _attemptMethods;
        private bool _canAdd;

        public bool CanAdd
        {
            get => _canAdd;
            protected set => SetProperty(ref _canAdd, value);
        }

        public List<AttemptMethod> AttemptMethods
        {
            get => _attemptMethods;
            protected set
            {
                SetProperty(ref _attemptMethods, value);
            }
        }

        public AttemptMethod SelectedAttemptMethod
        {
            get => _selectedAttemptMethod;
            set => SetProperty(ref _selectedAttemptMethod, value);
        }

        public string AttemptBy
        {
            get => _attemptBy;
            set => SetProperty(ref _attemptBy, value);
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                SetProperty(ref _filterText, value);
                // A blank filter shows the full list. Otherwise the list is a case-insensitive
                // substring match, re-ranked; for example, "seal" matches "Replace Seal".
                // Reassigning AttemptMethods also re-evaluates AddAttemptMethodCommand, which
                // observes it.
                AttemptMethods = string.IsNullOrWhiteSpace(FilterText) ? _allAttemptMethods : _allAttemptMethods.Where(a => a.Name.ToLowerInvariant().Contains(FilterText.ToLowerInvariant())).SortByRankAm().ToList();
            }
        }

        public DelegateCommand SaveNoRetestCommand { get; }
        public event Action<IDialogParameters> RequestClose;
        public DelegateCommand SaveRetestNowCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand AddAttemptMethodCommand { get; }
        public DateTime AttemptMaxDate => DateTime.Today;

        /// <summary>
        /// Takes the calendar day from _attemptDate and adds the time of day. For example, a day at
        /// midnight plus 14:30 gives that day at 14:30.
        /// </summary>
        private DateTime AttemptDateTime => _attemptDate.Date + _attemptTime;


        public DateTime AttemptDate
        {
            get => _attemptDate;
            set
            {
                SetProperty(ref _attemptDate, value);
                ValidateTime();
            }
        }

        public TimeSpan AttemptTime
        {
            get => _attemptTime;
            set
            {
                SetProperty(ref _attemptTime, value);
                ValidateTime();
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
            // Without a package, the dialog closes at once with null parameters and no state is
            // loaded.
            if (!parameters.ContainsKey(AttemptDialogPackage.Key))
            {
                RequestClose?.Invoke(null);
                return;
            }
            _package = parameters.GetValue<AttemptDialogPackage>(AttemptDialogPackage.Key);
            _isAvo = _package.IsAvo;
            _componentId = _package.ComponentId;
            // GroupBy on Name keeps only the first method stored under each name before ranking.
            _allAttemptMethods = _databaseProvider.GetMobileDatabase().AttemptMethods.GetAll().GroupBy(a => a.Name).Select(g => g.First()).SortByRankAm().ToList();
            // Setting the filter through the property fills AttemptMethods from the full list.
            FilterText = string.Empty;
            AttemptBy = _freedomContext.CurrentTech.Name;

            _retestRequired = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "RequireRetestWithAttempt");
            SimpleSetting allowModAttemptMethod = _databaseProvider.GetMobileDatabase().SimpleSettings.Get("Freedom", "AttemptReasonIsEditable");
            // True only when the stored value equals the true string, ignoring case.
            // AddAttemptMethodCommand's can-execute does not consult CanAdd.
            CanAdd = string.Equals(allowModAttemptMethod.Value, bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
        }

        private void ValidateTime()
        {
            // If the combined moment is later than now, both parts are reset to now. Writing the
            // fields through SetProperty with explicit names updates the bindings without
            // re-entering the property setters.
            if (AttemptDateTime > DateTime.Now)
            {
                SetProperty(ref _attemptDate, DateTime.Now.Date, nameof(AttemptDate));
                SetProperty(ref _attemptTime, DateTime.Now.TimeOfDay, nameof(AttemptTime));
            }
        }

        public AttemptDialogViewModel(IDialogService dialogService, 
            FreedomContext freedomContext,
            IDeviceManagerService deviceManagerService,
            ILoggingService loggingService, IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            _deviceManagerService = deviceManagerService;
            _loggingService = loggingService;
            _databaseProvider = databaseProvider;
            // Observing both properties makes the button state refresh when the method or the name
            // changes.
            SaveNoRetestCommand = new  DelegateCommand(ExecuteSaveNoRetestCommand, () => !_retestRequired && SelectedAttemptMethod != null && !string.IsNullOrWhiteSpace(AttemptBy)).ObservesProperty(() => SelectedAttemptMethod).ObservesProperty(() => AttemptBy);
            SaveRetestNowCommand = new DelegateCommand(ExecuteSaveRetestNowCommand, () =>  SelectedAttemptMethod != null && !string.IsNullOrWhiteSpace(AttemptBy)).ObservesProperty(() => SelectedAttemptMethod).ObservesProperty(() => AttemptBy);
            CancelCommand = new DelegateCommand(ExecuteCancelCommand);
            // Enabled only for non-blank text that no shown method matches exactly. The comparison
            // is case-sensitive, so "Seal" still allows adding when "seal" is listed.
            AddAttemptMethodCommand = new DelegateCommand(ExecuteAddAttemptMethod, () =>  !string.IsNullOrWhiteSpace(FilterText) && AttemptMethods != null && AttemptMethods.All(a => a.Name != FilterText)).ObservesProperty(() => FilterText).ObservesProperty(() => AttemptMethods);
        }

        private async void ExecuteAddAttemptMethod()
        {
            try
            {
                // The method is inserted only when the user answers Yes; any other result cancels.
                if (await _dialogService.ShowYesNoAsync(AppResources.AddAttemptHow, AppResources.AddingAnAttemptIsThisWhatYouWant) != DialogResult.Yes)
                {
                    return;
                }
                await _databaseProvider.GetMobileDatabase().AttemptMethods.InsertAllAsync(new List<AttemptMethod>()
                {
                    new AttemptMethod()
                    {
                        Id = Guid.NewGuid(),
                        Name = FilterText,
                        IsNew = true
                    }
                });
                var attemptMethods = await _databaseProvider.GetMobileDatabase().AttemptMethods.GetAllAsync();
                // The list is rebuilt with the same deduplication and ranking as on open, so it
                // includes the new method.
                _allAttemptMethods = attemptMethods.GroupBy(a => a.Name).Select(g => g.First()).SortByRankAm().ToList();
                // Reassigning the same text still runs the setter body, which recomputes
                // AttemptMethods from the reloaded list.
                FilterText = FilterText;
                // Selects the newly added method so it can be saved straight away.
                SelectedAttemptMethod = AttemptMethods.FirstOrDefault(a => a.Name == FilterText);
            }
            catch (Exception e)
            {
                _loggingService.Error("Problem adding attempt method: " + e.Message, e);
                await _dialogService.ShowUnexpectedException(e);
            }
        }

        private void ExecuteCancelCommand()
        {
            // The flag is set on the package object received on open, and that object is returned
            // to the caller.
            _package.Cancel = true;
            RequestClose?.Invoke(new DialogParameters
            {
                {AttemptDialogPackage.Key, _package}
            });
        }

        private void ExecuteSaveRetestNowCommand()
        {
            if (!_isAvo)
            {
                // A non-Avo retest needs a connected device or a selected manual analyzer. Without
                // either, a message is shown, nothing is saved, and the dialog stays open.
                if (_deviceManagerService.ConnectedDevices == null || !_deviceManagerService.ConnectedDevices.Any())
                {
                    if (_freedomContext.SelectedManualAnalyzer == null)
                    {
                        _dialogService.ShowOk(AppResources.NotConnected, AppResources.YouMustBeConnectedBeforeMonitoring);
                        return;
                    }
                }
            }

            _package.PerformRetest = true;
            // SaveAttempt is async void, so the dialog closes without waiting for the insert to
            // finish.
            SaveAttempt();
            RequestClose?.Invoke(new DialogParameters
            {
                {AttemptDialogPackage.Key, _package}
            });
        }

        private void ExecuteSaveNoRetestCommand()
        {
            _package.PerformRetest = false;
            SaveAttempt();
            RequestClose?.Invoke(new DialogParameters
            {
                {AttemptDialogPackage.Key, _package}
            });
        }

        private async void SaveAttempt()
        {
            var attempt = new Attempt()
            {
                Id = Guid.NewGuid(),
                DatePerformed = AttemptDateTime.ToUniversalTime(),
                AttemptMethodId = SelectedAttemptMethod.Id,
                AttemptTypeId = SelectedAttemptMethod.AttemptTypeId,
                TechnicianId = _freedomContext.CurrentTech.Id,
                ComponentId = _componentId,
                IsDirectedMaintenance = false,
                AttemptBy = AttemptBy
            };
            await _databaseProvider.GetMobileDatabase().Attempts.InsertAllAsync(new List<Attempt>()
            {
                attempt
            });
        }

        public async Task EditAttemptBy()
        {
            // AllowEmptyText lets the user clear the name. The save commands then stay disabled
            // until AttemptBy is non-blank.
            var result = (await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters()
            {
                {
                    TextEntryDialogPackage.Key, new TextEntryDialogPackage()
                    {
                        Title = AppResources.WhoPerformedTheAttempt,
                        Text = AttemptBy,
                        AllowEmptyText = true
                    }
                }
            })).Parameters;
            var package = result?.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);
            // A dialog closed without a package leaves AttemptBy unchanged.
            if (package == null)
            {
                return;
            }

            AttemptBy = package.Text;
        }
    }
}
