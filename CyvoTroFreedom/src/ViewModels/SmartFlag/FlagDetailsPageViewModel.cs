/*
 * Drives the flag details page. When navigated to with a FlagId, it loads the flag from the mobile
 * database and turns its fixed fields and current component property values into label/value rows.
 * It wraps the flag's tag sequences in item view models and works out the tagging and documenting
 * status text. Adding, editing and deleting tag sequences go through dialogs, save to the database
 * and then rerun the navigation load, which rebuilds every list and status from the stored flag.
 * Delete requests arrive as a Prism event that is subscribed only while the page is shown. The
 * edit and build-tags commands pass the loaded flag object onward, so _flag must be loaded before
 * they run.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Util;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Cyvotro.Common.Extensions;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    internal class FlagDetailsPageViewModel : ViewModelBase
    {
        #region fields

        private readonly IDatabaseProvider _databaseProvider;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        /// <summary>
        /// Set by OnNavigatedToAsync and read by every command and handler below, so they assume a
        /// flag has already been loaded.
        /// </summary>
        private Data.Models.Flag.Flag _flag;
        private string _taggerStatus;
        private string _documenterStatus;
        /// <summary>
        /// The list is rebuilt and replaced as a whole on each load, never changed in place, so
        /// assigning the property is what raises the change notification for the view.
        /// </summary>
        private List<StringKeyValuePair> _flagProperties;
        private List<TagSequenceViewModel> _tagSequences;

        #endregion

        #region observables

        public List<StringKeyValuePair> FlagProperties
        {
            get => _flagProperties;
            set => SetProperty(ref _flagProperties, value);
        }

        public List<TagSequenceViewModel> TagSequences
        {
            get => _tagSequences;
            set => SetProperty(ref _tagSequences, value);
        }

        /// <summary>
        /// Selection acts as a tap trigger. The getter always returns null, so after the setter
        /// raises PropertyChanged the binding reads null back and no item stays selected.
        /// </summary>
        public TagSequenceViewModel SelectedTagSequence
        {
            get => null;
            set
            {
                if (value != null)
                {
                    HandleSequenceEdit(value);
                }
                RaisePropertyChanged();
            }
        }

        public string TaggerStatus
        {
            get => _taggerStatus;
            set => SetProperty(ref _taggerStatus, value);
        }

        public string DocumenterStatus
        {
            get => _documenterStatus;
            set => SetProperty(ref _documenterStatus, value);
        }

        #endregion

        #region commands
        public DelegateCommand EditCommand { get; }

        public DelegateCommand AddTagSequenceCommand { get; }

        public DelegateCommand BuildTagsCommand { get; }

        #endregion

        #region field labels
        private string FlagNameLabel = AppResources.FlagName;
        private string TotalValvesLabel = AppResources.TotalValves;
        private string ObscureLabel = AppResources.ObscureValves;
        private string OverheadLabel = AppResources.OverheadValves;
        private string CommentLabel = AppResources.Comment;

        #endregion
        public FlagDetailsPageViewModel(IDatabaseProvider databaseProvider,
            INavigationService navigationService, IEventAggregator eventAggregator,
            IDialogService dialogService, ILoggingService loggingService,
            FreedomContext freedomContext)
            : base(navigationService, loggingService)
        {
            _databaseProvider = databaseProvider;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _freedomContext = freedomContext;

            // Passes the loaded flag object itself, not its id, to the edit page.
            EditCommand = new DelegateCommand(async () => {
                Prism.Navigation.NavigationParameters p = new Prism.Navigation.NavigationParameters();
                p.Add("Flag", _flag);
                await Navigate("AddEditFlagPage", p);
            });

            AddTagSequenceCommand = new DelegateCommand(ExecuteAddTagSequenceCommand);

            BuildTagsCommand = new DelegateCommand(() => {
                // Only approvers and suggesters may document tags; anyone else gets a dialog and
                // no navigation.
                if (!_freedomContext.CurrentTech.IsApprover && !_freedomContext.CurrentTech.IsSuggester)
                {
                    _dialogService.ShowOk("Access Denied", "You must be an approver or suggester to document tags");
                    return;
                }
                try
                {
                    // A non-blank grid state means documenting progress was saved earlier for this
                    // flag.
                    string gardenState = _databaseProvider.GetMobileDatabase().Flags.GetFlagState(_flag.Id).gridState;
                    if (!string.IsNullOrWhiteSpace(gardenState))
                    {
                        _dialogService.ShowPositiveNegative(AppResources.ContinueQ, AppResources.ItLooksLikeDocumentingDone, AppResources.Continue, AppResources.StartOver, 
                            (result) => {
                                if (result == DialogResult.Negative)
                                {
                                    // Start Over clears the saved state with nulls before
                                    // navigating, so documenting begins fresh; Continue leaves it
                                    // in place.
                                    _databaseProvider.GetMobileDatabase().Flags.SaveFlagState(_flag.Id, null, null);
                                }
                                NavToCreateTags();                            
                            }
                       );
                        // The dialog callback does the navigating itself, so returning here keeps
                        // the page from navigating twice.
                        return;
                    }
                }
                catch(Exception ex)
                {
                    // If the state cannot be read, the error is shown and the code falls through
                    // to navigate anyway.
                    Log.Error("Problem loading grid state " + ex.GetInnerMostException(true).Message, ex);
                    _dialogService.ShowUnexpectedException(ex).DontWait();
                }
                NavToCreateTags();
            });
        }

        protected async override Task OnNavigatedToAsync(INavigationParameters parameters)
        {
            if (parameters.TryGetValue("FlagId", out Guid flagId))
            {
                // Every reload through OnNavigatedTo comes back here, so any earlier subscription
                // is dropped before subscribing again; OnNavigatedFrom also unsubscribes.
                _eventAggregator.GetEvent<TagSequenceDeleteRequestedEvent>().Unsubscribe(HandleSequenceDelete);
                _eventAggregator.GetEvent<TagSequenceDeleteRequestedEvent>().Subscribe(HandleSequenceDelete);
                // Reloads the flag from the database on every navigation, so saves made by the
                // handlers below show up.
                _flag = await _databaseProvider.GetMobileDatabase().Flags.GetAsync(flagId);
                await LoadFromFlag(_flag);
            }
            else
            {
                // Without a FlagId there is no flag to show, so the page goes back.
                await NavigateBack();
                return;
            }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            // Unsubscribing here stops delete requests from reaching this page while it is not
            // shown.
            _eventAggregator.GetEvent<TagSequenceDeleteRequestedEvent>().Unsubscribe(HandleSequenceDelete);
        }

        private void NavToCreateTags()
        {
            Prism.Navigation.NavigationParameters p = new Prism.Navigation.NavigationParameters();
            p.Add("Flag", _flag);
            // The navigation runs without being awaited.
            Navigate("DocumentTagsPage", p).DontWait();
        }

        private async void HandleSequenceEdit(TagSequenceViewModel seq)
        {
            // Ignores sequences whose FlagId differs from the loaded flag's Id, and saves nothing
            // for them.
            if (seq.TagSequence.FlagId != _flag.Id)
            {
                return;
            }
            // Unlike the add dialog, this one gets the existing sequence, so the dialog can start
            // from its values.
            var result = await _dialogService.ShowDialogAsync("TagSequenceDialog",
                new DialogParameters()
                {
                    { "FlagName", _flag.Code },
                    { "TagSequence",  seq.TagSequence }
                });
            if (result.Parameters != null)
            {
                // All three results must be present; a cancelled dialog or a partial result saves
                // nothing.
                if (result.Parameters.TryGetValue<string>("FirstTag", out string first) && result.Parameters.TryGetValue<string>("LastTag", out string last)
                   && result.Parameters.TryGetValue<int>("TotalTags", out int total))
                {
                    try
                    {
                        seq.TagSequence.FirstTag = first;
                        seq.TagSequence.LastTag = last;
                        seq.TagSequence.TotalTags = total;
                        // Editing reassigns the sequence to the current technician as its tagger.
                        seq.TagSequence.TaggerId = _freedomContext.CurrentTech.Id;
                        seq.TechName = _freedomContext.CurrentTech.Name;
                        await _databaseProvider.GetMobileDatabase().Flags.InsertOrUpdateAsync(seq.TagSequence);
                        var p = new Prism.Navigation.NavigationParameters();
                        p.Add("FlagId", _flag.Id);
                        // Reruns the navigation load, which refetches the flag and rebuilds the
                        // rows, the sequences and the statuses.
                        OnNavigatedTo(p);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Problem adding tag sequence: " + ex.GetBaseException().Message, ex);
                        _dialogService.ShowUnexpectedException(ex).DontWait();
                    }
                }
            }
        }

        private void HandleSequenceDelete(TagSequenceViewModel seq)
        {
            // Delete requests come through the shared event aggregator, so a request for a
            // sequence of another flag is dropped here.
            if (seq.TagSequence.FlagId != _flag.Id)
            {
                return;
            }
            _dialogService.ShowPositiveNegative(AppResources.ConfirmDelete, 
                string.Format(AppResources.AreYouSureDeleteTagSequenceQ, seq.FirstTag, seq.LastTag), 
                AppResources.DeleteIt, AppResources.Cancel, (result)=> { 
                    if(result == DialogResult.Positive)
                    {
                        try
                        {
                            // The record is kept and marked deleted, then saved synchronously
                            // before the reload.
                            seq.TagSequence.IsDeleted = true;
                            _databaseProvider.GetMobileDatabase().Flags.InsertOrUpdate(seq.TagSequence);
                            var p = new Prism.Navigation.NavigationParameters();
                            p.Add("FlagId", _flag.Id);
                            OnNavigatedTo(p);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Problem deleting tag sequence: " + ex.GetBaseException().Message, ex);
                            _dialogService.ShowUnexpectedException(ex).DontWait();
                        }
                    }
                });
        }

        private async void ExecuteAddTagSequenceCommand()
        {
            var result = await _dialogService.ShowDialogAsync("TagSequenceDialog", new DialogParameters()
            {
                { "FlagName", _flag.Code }
            });
            if(result.Parameters != null)
            {
                if(result.Parameters.TryGetValue<string>("FirstTag", out string first) && result.Parameters.TryGetValue<string>("LastTag", out string last)
                   && result.Parameters.TryGetValue<int>("TotalTags", out int total))
                {
                    try
                    {
                        // Gets a fresh Guid and a UTC creation time, and is tied to the loaded
                        // flag and the current technician.
                        var ts = new TagSequence()
                        {
                            Id = Guid.NewGuid(),
                            DateCreated = DateTime.UtcNow,
                            FlagId = _flag.Id,
                            FirstTag = first,
                            LastTag = last,
                            TotalTags = total,
                            TaggerId = _freedomContext.CurrentTech.Id
                        };
                        await _databaseProvider.GetMobileDatabase().Flags.InsertOrUpdateAsync(ts);
                        var p = new Prism.Navigation.NavigationParameters();
                        p.Add("FlagId", _flag.Id);
                        OnNavigatedTo(p);
                    }
                    catch(Exception ex)
                    {
                        Log.Error("Problem adding tag sequence: " + ex.GetBaseException().Message, ex);
                        _dialogService.ShowUnexpectedException(ex).DontWait();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the display fields onto the item and hands it the aggregator that this page
        /// listens on for TagSequenceDeleteRequestedEvent.
        /// </summary>
        private TagSequenceViewModel GetTagSequenceViewModel(TagSequence tagSequence)
        {
            var vm = new TagSequenceViewModel(tagSequence)
            {
                FirstTag = tagSequence.FirstTag,
                LastTag = tagSequence.LastTag,
                TotalTags = tagSequence.TotalTags,
                EventAggregator = _eventAggregator
            };
            var tech = _databaseProvider.GetMobileDatabase().Technicians.Get(tagSequence.TaggerId);
            // Builds the name from the tagger's first and last names.
            vm.TechName = tech.FirstName + " " + tech.LastName;

            return vm;
        }

        /// <summary>
        /// Builds the rows in a fixed order: name, total valves, obscure, overhead and comment,
        /// then the flagger when one is set, then component properties.
        /// </summary>
        private async Task LoadFromFlag(Data.Models.Flag.Flag flag)
        {
            var props = new List<StringKeyValuePair>();
            props.Add(new StringKeyValuePair(FlagNameLabel, flag.SysCode));
            props.Add(new StringKeyValuePair(TotalValvesLabel, flag.TotalValves.ToString()));
            props.Add(new StringKeyValuePair(ObscureLabel, flag.Obscure.ToString()));
            props.Add(new StringKeyValuePair(OverheadLabel, flag.Overhead.ToString()));
            props.Add(new StringKeyValuePair(CommentLabel, flag.Comment));

            if (flag.FlaggerId.HasValue)
            {
                var tech = _databaseProvider.GetMobileDatabase().Technicians.Get(flag.FlaggerId.Value);
                props.Add(new StringKeyValuePair(AppResources.Flagger, tech.Name));
            }

            var defs = await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync();
            // Definitions are shown in DisplayOrder. A definition with no current value on the
            // flag adds no row.
            foreach (var def in defs.OrderBy(p => p.DisplayOrder))
            {
                // Only values whose HistoricalEnd is null count as current. The types are tried in
                // order (bool, int, decimal, date, string, lookup), and the first match wins.
                var boolProp = flag.BooleanProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == def.Id && b.HistoricalEnd == null);
                if (boolProp != null)
                {
                    props.Add(new StringKeyValuePair(def.Label, boolProp.Value ? AppResources.Yes : AppResources.No));
                    continue;
                }
                var intProp = flag.IntegerProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == def.Id && b.HistoricalEnd == null);
                if(intProp != null)
                {
                    props.Add(new StringKeyValuePair(def.Label, intProp.Value.ToString()));
                    continue;
                }
                var dblProp = flag.DecimalProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == def.Id && b.HistoricalEnd == null);
                if (dblProp != null)
                {
                    props.Add(new StringKeyValuePair(def.Label, dblProp.Value.ToString()));
                    continue;
                }
                var dateProp = flag.DateTimeProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == def.Id && b.HistoricalEnd == null);
                if (dateProp != null)
                {
                    props.Add(new StringKeyValuePair(def.Label, dateProp.Value.ToString()));
                    continue;
                }
                var strProp = flag.StringProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == def.Id && b.HistoricalEnd == null);
                if (strProp != null)
                {
                    props.Add(new StringKeyValuePair(def.Label, strProp.Value));
                    continue;
                }
                var lookupProp = flag.LookupProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == def.Id && b.HistoricalEnd == null);
                if (lookupProp != null)
                {
                    // A lookup value is an id, so the row shows the referenced item's Code.
                    var item = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(lookupProp.Value);
                    props.Add(new StringKeyValuePair(def.Label, item.Code));
                    continue;
                }
            }
            FlagProperties = props;

            var seqs = new List<TagSequenceViewModel>();
            if (flag.TagSequences.Any())
            {
                // Each item view model does a synchronous technician lookup for its TaggerId.
                seqs.AddRange(flag.TagSequences.Select(GetTagSequenceViewModel));
            }
            TagSequences = seqs;

            // Status runs last, after the lists are assigned, and reads _flag rather than the flag
            // parameter.
            await SetStatus();
        }

        /// <summary>
        /// Computes both status lines. Any exception is only logged, so a status that was not
        /// reached keeps its previous text.
        /// </summary>
        private async Task SetStatus()
        {
            try
            {
                string taggerStat = string.Format(AppResources.TaggingNotStartedSpecifiedOnFlag, _flag.TotalValves);
                // The total of all sequence TotalTags is compared with TotalValves. For example,
                // with 10 valves, sequences of 4 and 6 give "complete", 4 and 8 give "too many"
                // (12 of 10), and 4 and 3 give "not all" (7 of 10).
                int tagged = _flag.TagSequences.Sum(s => s.TotalTags);
                // With no sequences, the not-started text with the valve count stays.
                if (_flag.TagSequences.Any())
                {
                    if (tagged == _flag.TotalValves)
                    {
                        taggerStat = AppResources.TaggingComplete;
                    }
                    else if (tagged > _flag.TotalValves)
                    {
                        taggerStat = string.Format(AppResources.TooManyFlagsHung, tagged, _flag.TotalValves);
                    }
                    else
                    {
                        taggerStat = string.Format(AppResources.NotAllTagsHung, tagged, _flag.TotalValves);
                    }
                }
                TaggerStatus = taggerStat;

                string documenterStat = AppResources.DocumentingNotStarted;
                // This grid-state text survives only when the pending count is negative; every
                // other count outcome below replaces it.
                if (!string.IsNullOrWhiteSpace(_flag.GridState))
                {
                    documenterStat = AppResources.DocumentingStartedNoComponentsSaved;
                }

                // A null pending count means the helper could not determine it.
                int? pendingDoc = await Util.FlagHelper.GetPendingCount(_databaseProvider, _flag);
                if(pendingDoc == null)
                {
                    documenterStat = AppResources.UnableToDetermineComponentsPendingDoc;
                }
                else
                {
                    // A zero pending count is read as complete only when something has been
                    // tagged; with nothing tagged, there is nothing to document yet.
                    if(pendingDoc.Value == 0 && tagged > 0)
                    {
                        documenterStat = AppResources.DocumentingComplete;
                    }
                    else if(pendingDoc.Value == 0 && tagged == 0)
                    {
                        documenterStat = AppResources.NothingToDocumentYet;
                    }
                    else if(pendingDoc.Value > 0)
                    {
                        documenterStat = string.Format(AppResources.TagsLeftToDocument, pendingDoc.Value);
                    }
                }
                DocumenterStatus = documenterStat;
            }
            catch(Exception ex)
            {
                // Only logged; no dialog is shown for status failures.
                Log.Error($"Problem setting status for flag {_flag.SysCode}: " + ex.GetBaseException().Message, ex);
            }
        }
    }
}
