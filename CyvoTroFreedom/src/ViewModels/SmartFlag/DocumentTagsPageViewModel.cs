/*
 * Drives a grid in which each row is one tag of a flag and each column is a component property,
 * with cells keyed by the property's display label. On navigation the grid is either built fresh
 * from the flag's tag sequences and flag-level values, or restored from JSON saved on the flag.
 * Every add, sub-tag copy, delete and field edit writes the grid back through SaveState. Rows move
 * between not ready and ready through validation. The generate command turns each ready row into a
 * new component, or, when an old tag is set, into property suggestions for the existing component,
 * and then marks the row documented. Carried edits hold values that are applied to the next rows
 * the user opens, with the route sequence incremented and persisted as a setting.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Implementation;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Util;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Services;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions;
using Cyvotro.Common.Util;
using Xamarin.Forms;
using ExpandoTableRow = CyvoTro.Freedom.Util.ExpandoTable.ExpandoTableRow;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
  /// <summary>
  /// The add, copy-subtag and delete commands treat _lastRow as the current selection, and only
  /// EditField sets it, through ShouldPromptForCarriedEdits, so a row must be tapped before those
  /// commands can act on it.
  /// </summary>
  class DocumentTagsPageViewModel : ViewModelBase
  {
    /// <summary>
    /// Appended to carried route-sequence values to mark them as auto-incrementing;
    /// ApplyCarriedEdits removes it with Replace before calling decimal.TryParse, so every place
    /// that stores a route sequence must append exactly this text.
    /// </summary>
    private string AutoLabel = $" {CyvoTro.Freedom.Resources.AppResources.AutoParen}";

    /// <summary>
    /// These start as resource text; OnNavigatedToAsync replaces the route sequence and location
    /// description labels with the definition labels, because cells are looked up by label and not
    /// by property name.
    /// </summary>
    public string RouteSequenceFieldName = AppResources.RouteSequence;
    public string OldTagLabel = AppResources.OldTag;
    /// <summary>
    /// Unlike the other column keys this one is fixed text, so every tag cell in fresh and restored
    /// grids is read and written under "Tag".
    /// </summary>
    public string TagLabel = "Tag";

    /// <summary>
    /// Names the status column; its cells hold one of the DocumentingStatus strings, and code
    /// across the class casts them to string and compares against those values.
    /// </summary>
    public string ReadyLabel = AppResources.Status;
    /// <summary>
    /// Offered as the first choice in the old-tag picker when the row already has an old tag;
    /// picking it clears the cell and returns the tag to the available pool.
    /// </summary>
    private string ClearLabel = AppResources.ClearLTGT;
    public string LocationDescriptionLabel = AppResources.LocationDescription;
    public string ActiveWhyLabel = AppResources.ActiveWhy;
    /// <summary>
    /// Compared against flag lookup and boolean values in PassesFlagValidation to spot required
    /// values that were never set.
    /// </summary>
    private string NotSetLabel = AppResources.NotSetLTGT;
    /// <summary>
    /// Filled in OnNavigatedToAsync with definitions in display order, without Guid[] types and
    /// without ComponentProfile, SubSubType and Flag. Most column-to-property mappings search it by
    /// label, and the First calls on it throw when a label or name has no match.
    /// </summary>
    public List<ComponentDefinitionProperty> Properties = new List<ComponentDefinitionProperty>();

    private readonly IDialogService _dialogService;
    private readonly ILocationService _locationService;
    private readonly ComponentFactory _componentFactory;
    private readonly FreedomContext _freedomContext;
    private readonly RollingObjectArchivingBackupService _objectBackupService;
    private readonly IDatabaseProvider _databaseProvider;

    private int _totalReady;

    /// <summary>
    /// Active-why items written into the active-why column: the first for plain new rows, the
    /// second when an old tag is chosen; each falls back to the first ranked item when its system
    /// code is missing.
    /// </summary>
    private ILookupItem NewUnitActiveWhy { get; set; }
    private ILookupItem ReTagActiveWhy { get; set; }

    /// <summary>
    /// Shown until FlagHelper returns a count, and again whenever it returns null.
    /// </summary>
    private string _totalPending = "???";
    private bool _isSaving;
    /// <summary>
    /// Holds the setting row once it has been read with a numeric value or created, so later writes
    /// update that same row instead of creating another.
    /// </summary>
    private SimpleSetting _routeSequenceSetting;
    /// <summary>
    /// Kept so OnNavigatedFrom can unsubscribe the carried-property delete handler.
    /// </summary>
    private SubscriptionToken _token;
    /// <summary>
    /// Per location-unit code, the tags that can still be offered as old tags. HandleOldTagEdit
    /// builds an entry lazily and moves tags in and out of it, and GetOldTagForSubTag consumes from
    /// it; a location unit with no entry yet yields no old tag for a copied sub-tag.
    /// </summary>
    private readonly Dictionary<string, List<string>> _availableOldTags = new Dictionary<string, List<string>>();
    /// <summary>
    /// The row last passed to EditField; null before any row is touched and again after a delete.
    /// </summary>
    private IDictionary<string, object> _lastRow;
    private ExpandoTable _tagTable = new ExpandoTable();
    /// <summary>
    /// Together with _stateLock lets only one SaveState run at a time; a save requested while
    /// another is running returns at once and is not queued.
    /// </summary>
    private bool _stateSaving;
    private readonly object _stateLock = new object();
    private int _totalFlagged;
    private int _totalTagged;

    /// <summary>
    /// Every command observes this flag, so setting it during ActuallyCreateTags disables all of
    /// them, including back navigation, until the finally block clears it.
    /// </summary>
    public bool IsSaving { get => _isSaving; set => SetProperty(ref _isSaving, value); }

    public Flag Flag { get; private set; }
    public IEventAggregator EventAggregator { get; }

    /// <summary>
    /// Resolved on each access by scanning Properties; null until OnNavigatedToAsync has filled it,
    /// or when no definition has that name.
    /// </summary>
    public string LatitudeLabel => Properties.FirstOrDefault(p => p.Name == "Latitude")?.Label;
    public string LongitudeLabel => Properties.FirstOrDefault(p => p.Name == "Longitude")?.Label;
    public string LunitLabel => Properties.FirstOrDefault(p => p.Name == "LocationUnit")?.Label;

    /// <summary>
    /// Active-why lookups without an empty Guid id, sorted by rank; choices for the active-why
    /// column and the source that Single matches codes against when components are created or
    /// reconciled.
    /// </summary>
    public IEnumerable<ILookupItem> ActiveWhys { get; private set; }

    public int TotalFlagged { get => _totalFlagged; set => SetProperty(ref _totalFlagged, value); }
    public int TotalTagged { get => _totalTagged; set => SetProperty(ref _totalTagged, value); }

    /// <summary>
    /// A counter kept in step by hand: every method that flips a status adjusts it, and it is only
    /// recounted from the rows when a saved grid is restored.
    /// </summary>
    public int TotalReady { get => _totalReady; protected set => SetProperty(ref _totalReady, value); }
    public string TotalPending { get => _totalPending; set => SetProperty(ref _totalPending, value); }

    /// <summary>
    /// After structural changes the whole table is replaced rather than mutated, so SetProperty
    /// sees a new reference and raises the change that makes the grid rebind.
    /// </summary>
    public ExpandoTable TagTable { get => _tagTable; set => SetProperty(ref _tagTable, value); }
    public ObservableCollection<CarriedPropertyViewModel> CarriedProperties { get; } = new ObservableCollection<CarriedPropertyViewModel>();

    public DelegateCommand GenerateTagsCommand { get; }
    public DelegateCommand CopyAddSubTagCommand { get; }
    public DelegateCommand AddTagCommand { get; }
    public DelegateCommand DeleteTagCommand { get; }

    public DocumentTagsPageViewModel(INavigationService navigationService,
     IDialogService dialogService,
     IEventAggregator eventAggregator,
     ILoggingService loggingService,
     ILocationService locationService,
     ComponentFactory componentFactory,
     FreedomContext freedomContext,
     RollingObjectArchivingBackupService objectBackupService,
     IDatabaseProvider databaseProvider) : base(navigationService, loggingService)
    {
      EventAggregator = eventAggregator;
      _dialogService = dialogService;
      _locationService = locationService;
      _componentFactory = componentFactory;
      _freedomContext = freedomContext;
      _objectBackupService = objectBackupService;
      _databaseProvider = databaseProvider;
      // ObservesProperty re-evaluates each CanExecute whenever IsSaving changes, so no command can
      // start while components are being written.
      GenerateTagsCommand = new DelegateCommand(ExecuteGenerateTagsCommand, () => !IsSaving).ObservesProperty(() => IsSaving);
      CopyAddSubTagCommand = new DelegateCommand(ExecuteCopyAddSubTagCommand, () => !IsSaving).ObservesProperty(() => IsSaving);
      AddTagCommand = new DelegateCommand(ExecuteAddTagCommand, () => !IsSaving).ObservesProperty(() => IsSaving);
      DeleteTagCommand = new DelegateCommand(ExecuteDeleteTagCommand, () => !IsSaving).ObservesProperty(() => IsSaving);
      // Back navigation is held back the same way, which keeps the user on the page until saving
      // finishes.
      BackCommand = new DelegateCommand(async () => await NavigateBack(), () => !IsSaving).ObservesProperty(() => IsSaving);
    }

    public override System.Windows.Input.ICommand BackCommand { get; }

    protected override async Task OnNavigatedToAsync(INavigationParameters parameters)
    {
      Log.Info($"On Document Tags View");
      // Without a Flag parameter the page goes back without waiting and loads nothing, leaving
      // Flag null.
      if (parameters.TryGetValue(nameof(Flag), out Flag flag))
      {
        Flag = flag;
        TotalFlagged = Flag.TotalValves;
      }
      else
      {
        NavigateBack().DontWait();
        return;
      }

      Log.Info($"Showing create tags for flag {Flag.SysCode} / {Flag.Id}");
      try
      {
        // Active whys are loaded first because both the fresh and restored paths, and later edits,
        // write their codes into rows.
        var activeWhys = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy);
        ActiveWhys = activeWhys.Where(a => a.Id != Guid.Empty).SortByRankIEnumerable();
        NewUnitActiveWhy = ActiveWhys.SingleOrDefault(a => a.SysCode == "NewUnit");
        ReTagActiveWhy = ActiveWhys.SingleOrDefault(a => a.SysCode == "ReTag");
        if (NewUnitActiveWhy == null)
        {
          NewUnitActiveWhy = ActiveWhys.FirstOrDefault();
        }
        if (ReTagActiveWhy == null)
        {
          ReTagActiveWhy = ActiveWhys.FirstOrDefault();
        }

        try
        {
          // Grid and carry state are reread from the database because the flag passed in may hold
          // older copies; if the read fails it is only logged and the passed flag's own values are
          // used.
          var dbFlag = await _databaseProvider.GetMobileDatabase().Flags.GetAsync(Flag.Id);
          Flag.GridState = dbFlag.GridState;
          Flag.CarryState = dbFlag.CarryState;
        }
        catch (Exception e)
        {
          Log.Error("Problem loading grid state " + e.GetInnerMostException(true).Message, e);
        }

        // SaveState stores null when the table has no rows, so a grid that was emptied is rebuilt
        // here from the tag sequences the next time the page opens.
        if (string.IsNullOrWhiteSpace(Flag.GridState))
        {
          //Fresh tags based on what is in the flag
          var tempTable = new ExpandoTable();
          // All definitions except Guid[] types, in display order; the column order built from
          // them is the order CopyAddSubTag relies on when it copies cells by position.
          var cmd = (await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync()).Where(p => p.Type != "Guid[]").OrderBy(p => p.DisplayOrder);

          //Status column
          tempTable.Columns.Add(new ExpandoTable.ExpandoTableColumn(ReadyLabel, typeof(DocumentingStatus)));
          tempTable.Columns.Add(new ExpandoTable.ExpandoTableColumn(ActiveWhyLabel, typeof(string)));
          // ComponentProfile and Flag get no columns because HandleCreateNewComponent and
          // HandleReconcileOldTag set them from the active profile and this flag.
          foreach (var d in cmd.Where(d =>
            !string.Equals(d.Name.ToLower(), "ComponentProfile".ToLower(), StringComparison.InvariantCultureIgnoreCase) &&
            !string.Equals(d.Name.ToLower(), "SubSubType".ToLower(), StringComparison.InvariantCultureIgnoreCase) &&
            !string.Equals(d.Name.ToLower(), "Flag".ToLower(), StringComparison.InvariantCultureIgnoreCase)))
          {
            Properties.Add(d);
            tempTable.Columns.Add(new ExpandoTable.ExpandoTableColumn(d.Label, typeof(string)));
            if (d.Name == "RouteSequence")
            {
              RouteSequenceFieldName = d.Label;
            }
            else if (d.Name == "LocationDescription")
            {
              LocationDescriptionLabel = d.Label;
            }
          }

          //Old Tag column
          tempTable.Columns.Add(new ExpandoTable.ExpandoTableColumn(OldTagLabel, typeof(string)));

          //get all tags so we dont try to make a new component for an already used tag
          var allTags = await _databaseProvider.GetMobileDatabase().Components.GetAllTagsAsync();

          // TotalTagged adds the full count of each sequence, including tags skipped because a
          // component already has them.
          foreach (var ts in Flag.TagSequences.OrderBy(s => s.FirstTag))
          {
            TotalTagged += ts.TotalTags;
            foreach (var tag in TagSequenceGenerator.Generate(ts.FirstTag, ts.LastTag))
            {
              // An exact, case-sensitive comparison scanned linearly for each generated tag.
              if(allTags.Any(t => string.Equals(t, tag)))
              {
                Log.Info($"Not adding {tag} to the documenter grid because there is already a component with that tag.");
                continue;
              }
              var row = tempTable.NewRow();
              row[TagLabel] = tag;
              tempTable.Rows.Add(row);
            }
          }
          // FillInFieldsForNew sets every row to not ready, fills defaults and copies the flag's
          // current values into all rows.
          TagTable = FillInFieldsForNew(tempTable);
        }
        else
        {
          //Copy the saved table to our local one
          foreach (var d in (await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync()).Where(p => p.Type != "Guid[]").OrderBy(p => p.DisplayOrder).Where(d =>
           !string.Equals(d.Name, "ComponentProfile", StringComparison.CurrentCultureIgnoreCase) &&
           !string.Equals(d.Name, "SubSubType", StringComparison.CurrentCultureIgnoreCase) &&
           !string.Equals(d.Name.ToLower(), "Flag".ToLower(), StringComparison.InvariantCultureIgnoreCase)))
          {
            Properties.Add(d);
            if (d.Name == "RouteSequence")
            {
              RouteSequenceFieldName = d.Label;
            }
            else if (d.Name == "LocationDescription")
            {
              LocationDescriptionLabel = d.Label;
            }
          }

          // Column names and types come from the keys and value types of the first saved row.
          // Newtonsoft reads JSON integers as long and booleans as bool, which the status
          // conversion below relies on; an empty list would throw at index zero and land in the
          // outer catch.
          var dynamicTable = JsonConvert.DeserializeObject<List<ExpandoObject>>(Flag.GridState);

          var temp = new ExpandoTable();
          foreach (var key in ((IDictionary<string, object>)dynamicTable[0]).Keys)
          {
            temp.Columns.Add(key, ((IDictionary<string, object>)dynamicTable[0])[key].GetType());
          }

          // Each restored row wraps its deserialized ExpandoObject and is bound to the new table.
          temp.Rows.AddRange(dynamicTable.Select(r => new ExpandoTableRow(r, temp)));

          TagTable = temp;
          if (!string.IsNullOrWhiteSpace(Flag.CarryState))
          {
            try
            {
              // Carried properties are rebuilt so each one gets this page's EventAggregator, with
              // CarryProperty copied across; if this fails it is logged and the grid still loads.
              var c = JsonConvert.DeserializeObject<List<CarriedPropertyViewModel>>(Flag.CarryState);
              CarriedProperties.AddRange(c.Select(c => new CarriedPropertyViewModel(EventAggregator, c.FieldName, c.Value) { CarryProperty = c.CarryProperty }));
            }
            catch (Exception e)
            {
              Log.Error("Could not load carried edits " + e.GetInnerMostException(true).Message, e);
            }
          }

          // A status stored as bool maps true to Ready and false to NotReady; a status stored as
          // long maps 0, 1 and 2 to NotReady, Ready and Documented. String statuses are left as
          // they are, and only Ready rows are counted into TotalReady.
          foreach (var row in TagTable.Rows)
          {
            var documenting = row[ReadyLabel];

            if (documenting is bool status)
            {
              row[ReadyLabel] = status ? DocumentingStatus.Ready : DocumentingStatus.NotReady;
            }
            else if (documenting is long status2)
            {
              switch (status2)
              {
                case 0: row[ReadyLabel] = DocumentingStatus.NotReady; break;
                case 1: row[ReadyLabel] = DocumentingStatus.Ready; break;
                case 2: row[ReadyLabel] = DocumentingStatus.Documented; break;
              }
            }

            if ((string)(row[ReadyLabel]) == DocumentingStatus.Ready)
            {
              TotalReady++;
            }
          }

          // Here TotalTagged is the sum over the flag's sequences, the same total the fresh path
          // adds up loop by loop.
          TotalTagged = Flag.TagSequences.Select(t => t.TotalTags).Sum();
        }
      }
      catch (Exception ex)
      {
        // Errors while loading are logged and shown, but the method continues to seed the route
        // sequence and subscribe.
        Log.Error($"Problem creating CreateTagsViewModel for flag {flag.SysCode} {flag.Id}: {ex.GetInnerMostException(true).Message}", ex);
        _dialogService.ShowUnexpectedException(ex, $"Problem creating CreateTagsViewModel for flag {flag.SysCode} {flag.Id}").DontWait();
      }

      // Seeds the carried route sequence from the stored setting: a stored 40 becomes a carried
      // value of 40 plus AutoLabel, and the next ApplyCarriedEdits writes 41 into the row it
      // fills.
      var routeSequence = GetLastRouteSequence();
      if (routeSequence.HasValue)
      {
        var sequenceProp = CarriedProperties.FirstOrDefault(c => c.FieldName == RouteSequenceFieldName);
        if (sequenceProp != null)
        {
          sequenceProp.Value = routeSequence.Value + AutoLabel;
        }
        else
        {
          CarriedProperties.Add(new CarriedPropertyViewModel(EventAggregator, RouteSequenceFieldName, routeSequence.Value + AutoLabel));
        }
      }

      // Pending count for the flag; a null result shows "???".
      TotalPending = (await FlagHelper.GetPendingCount(_databaseProvider, Flag))?.ToString() ?? "???";

      // Lets a carried property's own view model ask to be removed from the list; removal errors
      // are logged and otherwise ignored.
      _token = EventAggregator.GetEvent<CarriedPropertyDeleteRequestedEvent>().Subscribe(prop =>
      {
        try
        {
          Log.Info($"Removing property {prop.FieldName} from carried edits");
          CarriedProperties.Remove(prop);
        }
        catch (Exception e)
        {
          Log.Error($"Problem removing carried prop {prop.FieldName}: {e.GetInnerMostException(true).Message}", e);
        }
      });
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
      Log.Info("Leaving document tags view");
      base.OnNavigatedFrom(parameters);
      // The save is started without waiting, so navigation continues while it runs on the thread
      // pool.
      SaveStateAsync().DontWait();
      if (_token != null)
      {
        EventAggregator.GetEvent<CarriedPropertyDeleteRequestedEvent>().Unsubscribe(_token);
      }
    }

    /// <summary>
    /// Asks for a tag and inserts a new not-ready row near the selection, filled from the flag's
    /// own values; a cancelled dialog or a missing result leaves the grid unchanged.
    /// </summary>
    private async void ExecuteAddTagCommand()
    {
      Log.Info("Trying Add Tag");
      var package = new TextEntryDialogPackage() { Title = AppResources.NewTag, Message = AppResources.PleaseEnterATag };
      var result = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters { { TextEntryDialogPackage.Key, package } });
      if (result.Parameters == null ||
          !result.Parameters.TryGetValue(TextEntryDialogPackage.Key, out package))
      {
        return;
      }

      var row = TagTable.NewRow();
      row[ReadyLabel] = DocumentingStatus.NotReady;
      row[TagLabel] = package.Text;
      // New rows get the new-unit active why; choosing an old tag later switches it to the retag
      // one.
      row[ActiveWhyLabel] = NewUnitActiveWhy.Code;
      Log.Info($"Add Tag: Added {package.Text}");

      // Each remaining column is filled from the first flag value found for its definition,
      // checked in the order boolean, string, date-time, decimal, integer, lookup; a column with
      // none gets an empty string.
      foreach (var column in TagTable.Columns)
      {
        if (column.ColumnName == ReadyLabel || column.ColumnName == TagLabel || column.ColumnName == OldTagLabel || column.ColumnName == ActiveWhyLabel) continue;

        // Latitude and longitude are set to "0" but do not skip the searches below, so unless the
        // flag holds a value for them the final assignment leaves them empty.
        if (column.ColumnName == LatitudeLabel || column.ColumnName == LongitudeLabel)
        {
          row[column] = "0";
        }

        // Unlike FillInFieldsForNew, these searches do not filter out flag values that have a
        // historical end.
        var booleanProp = Flag.BooleanProperties.FirstOrDefault(p => Properties.First(c => c.Label == column.ColumnName).Id == p.ComponentPropertyDefinitionId);
        if (booleanProp != null)
        {
          row[column] = booleanProp.Value ? AppResources.Yes : AppResources.No;
          continue;
        }

        var stringProp = Flag.StringProperties.FirstOrDefault(p => Properties.First(c => c.Label == column.ColumnName).Id == p.ComponentPropertyDefinitionId);
        if (stringProp != null)
        {
          row[column] = stringProp.Value;
          continue;
        }

        var dateTimeProp = Flag.DateTimeProperties.FirstOrDefault(p => Properties.First(c => c.Label == column.ColumnName).Id == p.ComponentPropertyDefinitionId);
        if (dateTimeProp != null)
        {
          row[column] = dateTimeProp.Value.ToString();
          continue;
        }

        var decimalProp = Flag.DecimalProperties.FirstOrDefault(p => Properties.First(c => c.Label == column.ColumnName).Id == p.ComponentPropertyDefinitionId);
        if (decimalProp != null)
        {
          row[column] = decimalProp.Value.ToString();
          continue;
        }

        var integerProp = Flag.IntegerProperties.FirstOrDefault(p => Properties.First(c => c.Label == column.ColumnName).Id == p.ComponentPropertyDefinitionId);
        if (integerProp != null)
        {
          row[column] = integerProp.Value.ToString();
          continue;
        }

        var lookupProp = Flag.LookupProperties.FirstOrDefault(p => Properties.First(c => c.Label == column.ColumnName).Id == p.ComponentPropertyDefinitionId);
        if (lookupProp != null)
        {
          // A lookup value is shown by its code, as elsewhere in the grid, and turned back into an
          // id only when components are created.
          var lookup = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(lookupProp.Value);
          row[column] = lookup.Code;
          continue;
        }

        row[column] = string.Empty;
      }

      // Placement: with no selection the row goes to the top; when the selected row's tag equals
      // the last row's tag it is appended; otherwise it goes right after the first row with the
      // selected tag. For rows A, B, C with B selected the result is A, B, new, C.
      var temp = new ExpandoTable();
      temp.Columns.AddRange(TagTable.Columns);
      temp.Rows.AddRange(TagTable.Rows);
      if (_lastRow == null)
      {
        temp.Rows.Insert(0, row);
      }
      else if (object.Equals(_lastRow[TagLabel], TagTable.Rows.Last()[TagLabel]))
      {
        temp.Rows.Add(row);
      }
      else
      {
        // If no row matches the selected tag, lastIndex stays 0 and the new row lands at position
        // 1.
        var lastIndex = 0;
        for (var i = 0; i < TagTable.Rows.Count; i++)
        {
          if (object.Equals(TagTable[i][TagLabel], _lastRow[TagLabel]))
          {
            lastIndex = i;
            break;
          }
        }

        temp.Rows.Insert(lastIndex + 1, row);
      }

      TagTable = temp;
      // Saved at once so the added row survives leaving the page.
      await SaveStateAsync();
    }

    /// <summary>
    /// Copies the selected row into a new not-ready row with the next free sub-tag number, lets the
    /// user change the proposed tag, adjusts route sequence and old tag, and inserts it after the
    /// last matching sub-tag.
    /// </summary>
    private async void ExecuteCopyAddSubTagCommand()
    {
      Log.Info("Trying Copy Add Subtag");
      try
      {
        if (_lastRow == null)
        {
          Log.Info("Copy Add Subtag: Showing dialog to select a row first.");
          _dialogService.ShowOk(AppResources.SelectARowFirst, AppResources.PleaseSelectARowBeforeCopy);
          return;
        }
        var row = _lastRow;
        var subTagRow = TagTable.NewRow();
        subTagRow[ReadyLabel] = DocumentingStatus.NotReady;
        // Column i receives the value of the selected row's i-th key, starting at 1 so the status
        // column is not copied; this holds only while the row's keys follow the column order.
        var columns = row.Keys.ToList();
        for (var i = 1; i < TagTable.Columns.Count; i++)
        {
          subTagRow[i] = row[columns[i]];
        }

        //check tag and sequence value...
        var tag = (string)row[TagLabel];
        Log.Info($"Copy Add Subtag: {tag}");
        // A plain tag such as "4400" starts at suffix 1, so it proposes "4400.1" when no sub-tags
        // exist.
        var suffix = 1;

        var insertRow = 0;
        // insertRow starts at the selected row's index, and the scan below moves it forward to the
        // matching sub-tag with the highest number.
        for (var i = 0; i < TagTable.Rows.Count; i++)
        {
          if (object.Equals(TagTable[i][TagLabel], _lastRow[TagLabel]))
          {
            insertRow = i;
            break;
          }
        }

        var lastTagIndex = insertRow;

        //lookup base tag (example 4400), look at existing tags, and possible next sub tags ex 4400.1, 4400.2 
        if (tag.Contains('.'))
        {
          var str = tag.Substring(tag.LastIndexOf('.') + 1);
          tag = tag.Substring(0, tag.LastIndexOf('.'));

          if (int.TryParse(str, out suffix))
          {
            suffix++;
          }
        }

        // Every other row with the same base and a numeric suffix at or above the current one
        // raises the suffix to one past it and moves insertRow to that row. With 4400, 4400.1 and
        // 4400.3 in that order and 4400 selected, the suffix goes 2, then 4, the proposal is
        // "4400.4", and it is inserted after 4400.3.
        for (var i = 0; i < TagTable.Rows.Count; i++)
        {
          if (i == lastTagIndex) continue;
          var itag = (string)TagTable.Rows[i][TagLabel];
          if (!itag.Contains('.')) continue;
          var str = itag.Substring(itag.LastIndexOf('.') + 1);
          itag = itag.Substring(0, itag.LastIndexOf('.'));
          if (int.TryParse(str, out var isuffix))
          {
            if (itag == tag && isuffix >= suffix)
            {
              suffix = isuffix + 1;
              insertRow = i;
            }
          }
        }

        var package = new TextEntryDialogPackage
        {
          Title = AppResources.ChangeGeneratedTag,
          Message = AppResources.YouMayChangeGeneratedTagWish,
          Text = $"{tag}.{suffix}"
        };

        Log.Info($"Copy Add Subtag: Showing Dialog Change Generated Tag");
        // The user may keep or replace the proposed tag; cancelling drops the new row without
        // touching the table.
        var result = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters { { TextEntryDialogPackage.Key, package } });

        if (result.Parameters == null ||
            !result.Parameters.TryGetValue(TextEntryDialogPackage.Key, out package))
        {
          return;
        }

        subTagRow[TagLabel] = package.Text;

        //if we added a number to the tag, then carry that numbers companion carry edit value, else carry the configured value...
        //need updated routeSeq
        if (package.Text.Contains(".") && decimal.TryParse((string)subTagRow[RouteSequenceFieldName], out _))
        {
          var lookup = GetLastRouteSequenceForTag(tag);
          if (lookup.HasValue)
          {
            subTagRow[RouteSequenceFieldName] = (lookup + 0.1M).ToString();
          }
        }
        else if (decimal.TryParse((string)subTagRow[RouteSequenceFieldName], out var seq))
        {
          subTagRow[RouteSequenceFieldName] = (seq + decimal.One).ToString();
          SetLastRouteSequence(seq + 10);
        }

        //can't carry the old tag, so update it, or just make it empty if the tag doesn't have a parent...
        if (package.Text.Contains(".") && !string.IsNullOrWhiteSpace(row[OldTagLabel]?.ToString()))
        {
          subTagRow[OldTagLabel] = GetOldTagForSubTag(tag, package.Text, row[OldTagLabel].ToString(), subTagRow[LunitLabel].ToString());
        }
        else
        {
          subTagRow[OldTagLabel] = string.Empty;
        }

        // CheckReady may promote the row to ready, and it also runs the flag validation, which can
        // show a dialog.
        CheckReady(subTagRow);

        var temp = new ExpandoTable();   //cant use table. rows. insert because they are new objects...
        temp.Columns.AddRange(TagTable.Columns);
        temp.Rows.AddRange(TagTable.Rows);
        // When insertRow is the last index the row is appended; otherwise it is inserted right
        // after insertRow.
        if (insertRow + 1 == TagTable.Rows.Count)
        {
          temp.Rows.Add(subTagRow);
        }
        else
        {
          temp.Rows.InsertAt(subTagRow, insertRow + 1);
        }

        TagTable = temp;
        await SaveStateAsync();
      }
      catch (Exception e)
      {
        Log.Error("Could not add subtag: " + e.GetInnerMostException(true).Message, e);
        _dialogService.ShowOk(AppResources.Problem, $"{AppResources.CouldNotAddSubtag} {e.GetInnerMostException(true).Message }");
      }
    }

    /// <summary>
    /// Deletes every grid row carrying the selected tag after a confirmation and, when the row was
    /// already documented, also removes its component from the mobile database.
    /// </summary>
    private async void ExecuteDeleteTagCommand()
    {
      Log.Info("Trying Delete Tag");
      try
      {
        if (_lastRow == null)
        {
          Log.Info("Delete Tag: Showing Dialog Select row first");
          _dialogService.ShowOk(AppResources.SelectARowFirst, AppResources.PleaseSelectRowBeforeDelete);
          return;
        }

        Log.Info($"Delete Tag: Showing Dialog Warning!");
        var result = await _dialogService.ShowPositiveNegativeAsync(AppResources.WarningE, $"{AppResources.DeletingTagCannotBeUndone}\n{AppResources.AreYouReallySureYouWantToDelete} {_lastRow[TagLabel]}?", AppResources.DeleteIt, AppResources.Cancel);
        if (result != DialogResult.Positive) return;
        var table = new ExpandoTable();
        table.Columns.AddRange(TagTable.Columns);

        // Rows whose tag cell is not the selected row's tag cell are kept, and the filtered copy
        // replaces the table.
        table.Rows.AddRange(TagTable.Rows.Where(r => r[TagLabel] != _lastRow[TagLabel]));
        TagTable = table;

        //if the row was already documented, then we need to delete the actual component...
        if ((string)_lastRow[ReadyLabel] == DocumentingStatus.Documented)
        {
          var lunit = _lastRow[Properties.First(p => p.Name == "LocationUnit").Label];
          var lunits = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit)).SortByRankIEnumerable();
          var lunit1 = lunits.First(l => l.Code == (string)lunit);
          var component = (await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.All, new SearchCriteria { MatchType = MatchType.Equals, Property = "Tag", Value = _lastRow[TagLabel].ToString(), CaseInsensitive = true })).FirstOrDefault(c => c.GetGuidProperty("LocationUnit") == lunit1.Id);
          if (component != null)
          {
            _databaseProvider.GetMobileDatabase().Components.Delete(component);
            Log.Info($"Delete Tag: Removed {component.Tag}");
          }
        }
        // The selection is cleared, so copy and delete need a new tap before they act again.
        _lastRow = null;
        await SaveStateAsync();

      }
      catch (Exception e)
      {
        Log.Error("Could not delete doc row: " + e.GetInnerMostException(true).Message, e);
        _dialogService.ShowOk(AppResources.Problem, AppResources.CouldNotTag + ": " + e.GetInnerMostException(true).Message);
      }
    }

    /// <summary>
    /// Returns the highest numeric route sequence among the rows for a base tag and its dotted
    /// sub-tags, or null when none parses. For "4400" with rows 4400 at 12, 4400.1 at 12.1 and
    /// 44001 at 99, the last row is ignored because the prefix test needs "4400." and the result is
    /// 12.1.
    /// </summary>
    private decimal? GetLastRouteSequenceForTag(string tag)
    {
      decimal? lookup = null;
      foreach (var row in TagTable.Rows)
      {
        //get sequence for base tag or subtags...
        if (row[TagLabel].ToString() == tag || row[TagLabel].ToString().StartsWith(tag + "."))
        {
          var value = row[RouteSequenceFieldName]?.ToString();
          if (!string.IsNullOrWhiteSpace(value))
          {
            if (decimal.TryParse(value.Trim(), out var l))
            {
              if (!lookup.HasValue || lookup < l)
              {
                lookup = l;
              }
            }
          }
        }
      }
      return lookup;
    }

    /// <summary>
    /// Builds an old tag for a new sub-tag from the source row's old tag: with tag "4400", sub-tag
    /// "4400.3" and old tag "111.1", the candidate is "111.3". It is returned, and removed from the
    /// pool so no other row gets it, only when it is in that location unit's available list;
    /// otherwise the result is empty.
    /// </summary>
    private string GetOldTagForSubTag(string tag, string subTag, string oldTag, string lunit)
    {
      var suffix = string.Empty;

      //get base tag (example 4400) look at possible next sub tags from old tag (ex 4400 - 111....)
      if (subTag.Contains('.'))
      {
        suffix = subTag.Substring(subTag.LastIndexOf('.') + 1);
        subTag = subTag.Substring(0, subTag.LastIndexOf('.'));
      }

      // The entered sub-tag must keep the selected base: "4500.3" typed for base "4400" gives no
      // old tag.
      if (subTag != tag)
      {
        return string.Empty;
      }

      if (oldTag.Contains('.'))
      {
        oldTag = oldTag.Substring(0, oldTag.LastIndexOf('.'));
      }

      var possibleTag = oldTag + "." + suffix;
      if (!_availableOldTags.ContainsKey(lunit))
      {
        return string.Empty;
      }

      if (_availableOldTags[lunit].Contains(possibleTag))
      {
        _availableOldTags[lunit].Remove(possibleTag);
        return possibleTag;
      }

      return string.Empty;
    }

    /// <summary>
    /// Takes the carried edits and fills in the values in this new row, then increments the route sequence.
    /// </summary>
    /// <param name="row">New added row to TagTable</param>
    private void ApplyCarriedEdits(IDictionary<string, object> row)
    {
      // The catch logs and shows any error, so a half-applied row can remain and is saved by the
      // caller.
      try
      {
        //it contains all carried props, route sequence and a true or false value determining
        //if the value should be autocarried.
        foreach (var prop in CarriedProperties.Where(p => p.CarryProperty))
        {
          // The carried route sequence is parsed without AutoLabel, incremented, and written both
          // to the row and back to the carried value and the stored setting: a carried 40 gives
          // the row 41, and the next row gets 42.
          if (prop.FieldName == RouteSequenceFieldName)
          {
            if (decimal.TryParse(prop.Value.Replace(AutoLabel, ""), out var routeSeq))
            {
              routeSeq += decimal.One;
              row[prop.FieldName] = routeSeq.ToString();
              prop.Value = routeSeq + AutoLabel;
              SetLastRouteSequence(routeSeq);
            }
          }
          else
          {
            // The not-set choice becomes an empty cell rather than being stored as text.
            row[prop.FieldName] = prop.Value == AppResources.NotSetLTGT ? "" : prop.Value;
          }
        }

        // With a location fix, latitude and longitude are written with invariant culture, so the
        // decimal separator does not depend on the device language.
        if (_locationService.HasLocationFix)
        {
          var loc = _locationService.AverageLocation;
          row[LatitudeLabel] = loc.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
          row[LongitudeLabel] = loc.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Only a not-ready row is promoted, and only when IsRowValid returns no error; that check
        // can also write "0" into blank latitude and longitude cells.
        if (IsRowValid(row) == string.Empty && (string)row[ReadyLabel] == DocumentingStatus.NotReady)
        {
          row[ReadyLabel] = DocumentingStatus.Ready;
          TotalReady++;
        }
      }
      catch (Exception e)
      {
        Log.Error("Problem applying carried edits " + e.GetBaseException().Message, e);
        _dialogService.ShowUnexpectedException(e).DontWait();
      }
    }

    /// <summary>
    /// Marks every row of a new table as not ready and fills in the values the flag already defines.
    /// </summary>
    private ExpandoTable FillInFieldsForNew(ExpandoTable table)
    {
      //Fills in all the values that arent going to be changeable in the gride (boolean/string/datetime/decimal/integer/lookup properties)
      foreach (var row in table.Rows)
      {
        row[ReadyLabel] = DocumentingStatus.NotReady;
        row[ActiveWhyLabel] = NewUnitActiveWhy.Code;
        foreach (var column in table.Columns)
        {
          // Every column except status, tag and active why is cleared, with latitude and longitude
          // starting at "0".
          if (column.ColumnName == ReadyLabel || column.ColumnName == TagLabel || column.ColumnName == ActiveWhyLabel) continue;
          if (column.ColumnName == LatitudeLabel || column.ColumnName == LongitudeLabel)
          {
            row[column] = "0";
          }
          else
          {
            row[column] = string.Empty;
          }
        }
      }

      // Only current flag values, those without a historical end, are copied, and each one goes
      // into every row under its definition's label.
      foreach (var prop in Flag.BooleanProperties.Where(p => p.HistoricalEnd == null))
      {
        var value = prop.Value ? AppResources.Yes : AppResources.No;
        var label = Properties.First(p => p.Id == prop.ComponentPropertyDefinitionId).Label;
        foreach (var row in table.Rows)
        {
          row[label] = value;
        }
      }
      foreach (var prop in Flag.StringProperties.Where(p => p.HistoricalEnd == null))
      {
        var value = prop.Value;
        var label = Properties.First(p => p.Id == prop.ComponentPropertyDefinitionId).Label;
        foreach (var row in table.Rows)
        {
          row[label] = value;
        }
      }
      foreach (var prop in Flag.DateTimeProperties.Where(p => p.HistoricalEnd == null))
      {
        var value = prop.Value.ToString();
        var label = Properties.First(p => p.Id == prop.ComponentPropertyDefinitionId).Label;
        foreach (var row in table.Rows)
        {
          row[label] = value;
        }
      }
      foreach (var prop in Flag.DecimalProperties.Where(p => p.HistoricalEnd == null))
      {
        var value = prop.Value.ToString();
        var label = Properties.First(p => p.Id == prop.ComponentPropertyDefinitionId).Label;
        foreach (var row in table.Rows)
        {
          row[label] = value;
        }
      }
      foreach (var prop in Flag.IntegerProperties.Where(p => p.HistoricalEnd == null))
      {
        var value = prop.Value.ToString();
        var label = Properties.First(p => p.Id == prop.ComponentPropertyDefinitionId).Label;
        foreach (var row in table.Rows)
        {
          row[label] = value;
        }
      }
      // Lookup values are read synchronously and stored by code; a value whose lookup is not found
      // gives a null cell.
      foreach (var prop in Flag.LookupProperties.Where(p => p.HistoricalEnd == null))
      {
        var id = _databaseProvider.GetMobileDatabase().Lookups.Get(prop.Value);
        var value = id?.Code;
        var componentDefinition = Properties.First(p => p.Id == prop.ComponentPropertyDefinitionId);
        var label1 = componentDefinition.Label;

        // When the flag's ComponentType value is a subtype, its parent's code goes into the Type
        // column and the value itself into the SubType column rather than the definition's own
        // column.
        if (componentDefinition.Source == "ComponentType")
        {
          if (id != null)
          {
            if (id.ParentId != null)
            {
              //This is a subtype...
              //Set the Type as well
              var parent = _databaseProvider.GetMobileDatabase().Lookups.Get(id.ParentId.Value);
              var typeDef = Properties.First(p => string.Equals(p.Name, "Type", StringComparison.CurrentCultureIgnoreCase));
              foreach (var row in table.Rows)
              {
                row[typeDef.Label] = parent.Code;
              }
              //now update the labels so the subtype will be set now.
              componentDefinition = Properties.First(p => string.Equals(p.Name, "SubType", StringComparison.CurrentCultureIgnoreCase));
              label1 = componentDefinition.Label;
            }
          }
        }

        foreach (var row in table.Rows)
        {
          row[label1] = value;
        }
      }

      return table;
    }

    /// <summary>
    /// Checks to see if every row that is ready can create a component (has all required properties set)
    /// </summary>
    /// <returns>string.Empty if all the ready rows are valid, otherwise the error message for the first invalid found.</returns>
    private string IsTagTableValid()
    {
      foreach (var row in TagTable.Rows)
      {
        // Rows that are not ready are skipped, so a table with no ready rows always passes.
        if ((string)row[ReadyLabel] != DocumentingStatus.Ready) continue;
        var error = IsRowValid(row);
        if (error != string.Empty)
        {
          return error;
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// Checks if the row can generate a component (has all required properties set)
    /// </summary>
    /// <param name="row">A row from the table we are going to document.</param>
    private string IsRowValid(IDictionary<string, object> row)
    {
      // SubType is the one required property that may be blank, so it is exempt from the required
      // check.
      var subTypeName = Properties.First(p => p.Name.ToLower() == "SubType".ToLower()).Label;
      foreach (var p in Properties.Where(p => p.IsRequired))
      {
        if (p.Label == subTypeName) continue; //Sub Type is interesting, it's required, but may have null values (the only field where that is allowed)...
        // A blank required latitude or longitude is written back to the row as "0" instead of
        // failing, so validating a row can change it.
        if (string.IsNullOrWhiteSpace((string)row[p.Label]))
        {
          //default lat lon to zero value
          if (p.Label == LatitudeLabel || p.Label == LongitudeLabel)
          {
            row[p.Label] = "0";
            continue;
          }
        }
        if (string.IsNullOrWhiteSpace((string)row[p.Label]))
        {
          return string.Format(AppResources.TagFieldIsRequiredValidValue, row[TagLabel], p.Label);
        }
      }

      // A tag already used by a component in the same location unit fails unless the row's old tag
      // equals its tag, which allows retagging a component to its own tag.
      var tag = row[TagLabel];
      var lu = row[Properties.First(p => p.Name == "LocationUnit").Label];
      // The location-unit cell must match a lookup code; otherwise First throws and the caller's
      // catch handles it.
      var lunit = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.LUnit).First(l => l.Code == (string)lu);
      try
      {
        if (_databaseProvider.GetMobileDatabase().Components.GetLite((string)tag, lunit.Id) != null && !object.Equals(row[OldTagLabel], row[TagLabel]))
        {
          return string.Format(AppResources.TagAlreadyExistsInLUnit, tag, lunit.Code);
        }
      }
      catch
      {
        // Any error on the first duplicate check is retried once after blocking this thread for a
        // second; a second failure is returned as a message rather than thrown.
        Task.Delay(1000).Wait();
        try
        {
          if (_databaseProvider.GetMobileDatabase().Components.GetLite((string)tag, lunit.Id) != null && !object.Equals(row[OldTagLabel], row[TagLabel]))
          {
            return string.Format(AppResources.TagAlreadyExistsInLUnit, tag, lunit.Code);
          }
        }
        catch (Exception e)
        {
          return $"{AppResources.AnErrorOccurredWhileAttemptingToValidateRow}: {e.Message}";
        }
      }

      return string.Empty;
    }

    /// <summary>
    /// Checks if the row can generate a component (has all required properties set)
    /// </summary>
    /// <param name="row">A row from the table we are going to document.</param>
    private string IsRowValid(ExpandoTableRow row)
    {
      var subTypeName = Properties.First(p => p.Name.ToLower() == "SubType".ToLower()).Label;
      foreach (var p in Properties.Where(p => p.IsRequired))
      {
        if (p.Label == subTypeName) continue; //Sub Type is interesting, it's required, but may have null values (the only field where that is allowed)...
        if (string.IsNullOrWhiteSpace((string)row[p.Label]))
        {
          //default lat lon to zero value
          if (p.Label == LatitudeLabel || p.Label == LongitudeLabel)
          {
            row[p.Label] = "0";
            continue;
          }
        }
        if (string.IsNullOrWhiteSpace((string)row[p.Label]))
        {
          return string.Format(AppResources.TagFieldIsRequiredValidValue, row[TagLabel], p.Label);
        }
      }

      var tag = row[TagLabel];
      var lu = row[Properties.First(p => p.Name == "LocationUnit").Label];
      var lunit = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.LUnit).First(l => l.Code == (string)lu);
      if (_databaseProvider.GetMobileDatabase().Components.GetLite((string)tag, lunit.Id) != null && !object.Equals(row[OldTagLabel], row[TagLabel]))
      {
        return string.Format(AppResources.TagAlreadyExistsInLUnit, tag, lunit.Code);
      }
      return string.Empty;
    }


    /// <summary>
    /// Validates the ready rows, counts new components against retags, asks for confirmation with a
    /// message that fits the mix, then runs ActuallyCreateTags.
    /// </summary>
    private async void ExecuteGenerateTagsCommand()
    {
      Log.Info("Trying Generate Tags");
      try
      {
        var validation = IsTagTableValid();
        if (validation != string.Empty)
        {
          _dialogService.ShowOk(AppResources.RequiredDataMissing, validation);
          return;
        }

        var newComponents = 0;
        var updateComps = 0;

        DialogResult dr;
        foreach (var table in TagTable.Rows)
        {
          if ((string)table[ReadyLabel] != DocumentingStatus.Ready) continue;
          // A ready row with a non-blank old tag counts as a retag; every other ready row counts
          // as a new component.
          if (string.IsNullOrWhiteSpace(table[OldTagLabel]?.ToString()))
          {
            newComponents++;
          }
          else
          {
            updateComps++;
          }
        }

        if (newComponents == 0 && updateComps == 0)
        {
          _dialogService.ShowOk(AppResources.NoTags, AppResources.ThereAreNoTagsReadyToSave);
          return;
        }

        // Both counts non-zero give the combined message, only retags give the retag message, and
        // only new rows keep the default.
        var message = string.Format(AppResources.AreYouSureYouWantToSaveNewComponents, newComponents);

        if (updateComps != 0 && newComponents != 0)
        {
          message = string.Format(AppResources.AreYouSureYouWantToSaveNewCompsAndRetag, newComponents, updateComps);
        }
        else if (newComponents == 0)
        {
          message = string.Format(AppResources.AreYouSureYouWantToRetagComps, updateComps);
        }

        Log.Info($"Generate Tags: Showing Dialog {message}");
        dr = await _dialogService.ShowOkCancelAsync(AppResources.AreYouSure, message);
        if (dr == DialogResult.Cancel)
        {
          return;
        }

        await ActuallyCreateTags();
        Log.Info($"Generate Tags:  Created tags");

      }
      catch (Exception e)
      {
        Log.Error("Problem generating new Flag components: " + e.GetInnerMostException(true).Message, e);
        _dialogService.ShowOk(AppResources.Problem, $"{AppResources.ThereWasAProblemGeneratingNewComponents}: {e.GetInnerMostException(true).Message}\nMore details are in the log");
      }
    }

    /// <summary>
    /// Turns every ready row into either suggestions for an existing component or a new component,
    /// marks it documented, writes everything in batches, then saves the grid and refreshes the
    /// counts.
    /// </summary>
    private async Task ActuallyCreateTags()
    {
      try
      {
        IsSaving = true;
        // One UTC timestamp is shared by every suggestion and approval in this batch.
        var effectiveDate = DateTime.UtcNow;
        var properties = await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync();
        // Lookup lists are cached by definition id across all rows, so each definition's lookups
        // are read at most once per run.
        var lookupCache = new Dictionary<Guid, List<LookupItem>>();
        // The active profile and the flag-update change reason are required; a missing one makes
        // First throw, and the catch reports it before any row is processed.
        var activeProfile = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.Profile)).First(p => p.SysCode == "Act");
        var flagUpdateChangeReason = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy)).First(c => c.SysCode == "FlagUpdate");
        var newComponents = new List<IComponent>();
        var suggestions = new List<ComponentPropertySuggestion>();

        foreach (var row in TagTable.Rows)
        {
          if ((string)row[ReadyLabel] != DocumentingStatus.Ready) continue;
          if (!string.IsNullOrWhiteSpace(row[OldTagLabel]?.ToString()))
          {
            //Reapply a possibly existing tag...
            var newSuggestions = await HandleReconcileOldTag(row, flagUpdateChangeReason, properties, lookupCache, effectiveDate, activeProfile);
            suggestions.AddRange(newSuggestions);
          }
          else
          {
            //Create component from scratch...
            newComponents.Add(HandleCreateNewComponent(row, activeProfile, properties, lookupCache));
          }
          // Rows are marked documented in memory as they are processed, and the later
          // SaveStateAsync persists those statuses.
          row[ReadyLabel] = DocumentingStatus.Documented;
        }

        if (suggestions.Any())
        {
          // Suggestions from all retagged rows are written in a single call.
          await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAllSuggestionsAsync(suggestions);
        }

        if (newComponents.Any())
        {
          // New components are inserted first, then linked to the new-component tour and given
          // inspection whys for that tour.
          await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(newComponents.Cast<Component>());
          var newComponentTour = await _databaseProvider.GetMobileDatabase().Tours.GetNewComponentTourAsync();
          var tourMaps = new List<ComponentTourMap>();
          foreach (var component in newComponents)
          {
            tourMaps.Add(new ComponentTourMap
            {
              TourId = newComponentTour.Id,
              ComponentId = component.ComponentId,
              Id = Guid.NewGuid()
            });
          }
          await _databaseProvider.GetMobileDatabase().Tours.InsertAllAsync(tourMaps);
          var whyParams = newComponents.Select(c => (c.ComponentId, newComponentTour.Id));
          await _databaseProvider.GetMobileDatabase().InspectionWhys.AddNewInspectionWhysAsync(whyParams);
        }

        await SaveStateAsync();

        TotalPending = (await FlagHelper.GetPendingCount(_databaseProvider, Flag))?.ToString() ?? "???";
        // Every ready row was documented, so the ready count is reset rather than recounted.
        TotalReady = 0;

        // Documented rows stay in the table, so allDone, and the automatic return, happen only
        // when the grid has no rows at all.
        var allDone = TagTable.Rows.Count == 0;

        await _dialogService.ShowOkAsync(AppResources.Done, AppResources.TagsSavedE + " " + (allDone ? AppResources.NoMoreTagsToDocument : string.Format(AppResources.XTagsLeftToDocument, TotalPending)));
        if (allDone)
        {
          await NavigateBack();
        }
      }
      catch (Exception e)
      {
        Log.Error("Problem generating new Flag components: " + e.GetInnerMostException(true).Message, e);
        _dialogService.ShowOk("Something bad happened", $"{AppResources.ThereWasAProblemGeneratingNewComponents}: {e.GetInnerMostException(true).Message}\nMore details are in the log");
      }
      finally
      {
        IsSaving = false;
      }
    }

    /// <summary>
    /// Maps each grid column to the new component's property of the same definition, resolving
    /// lookup codes to ids, then sets profile and flag.
    /// </summary>
    private IComponent HandleCreateNewComponent(
      ExpandoTableRow row,
      ILookupItem activeProfile,
      IReadOnlyCollection<ComponentDefinitionProperty> properties,
      Dictionary<Guid, List<LookupItem>> lookupCache
      )
    {
      // The factory creates the component for the current tech, and the properties set below are
      // assumed to exist in its property dictionary.
      var newComponent = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);
      var id = newComponent.ComponentId;
      var typeId = Guid.Empty;

      foreach (var column in TagTable.Columns)
      {
        if (column.ColumnName == ReadyLabel || column.ColumnName == OldTagLabel) continue; //Already checked for these
        if (column.ColumnName == ActiveWhyLabel)
        {
          // Single throws when the row's active-why code is missing or appears twice, and the
          // caller's catch reports it.
          var activeWhy = ActiveWhys.Single(a => a.Code == (string)row[ActiveWhyLabel]);
          newComponent.ComponentProperties["ProfileChangeReasonId"].Value = activeWhy.Id.ToString();
          newComponent.ComponentProperties["ProfileChangeReasonId"].OriginalValue = activeWhy.Id.ToString();
          continue;
        }
        // These definitions are the full list passed in, not the filtered Properties, matched by
        // column label.
        var p = properties.First(p => p.Label == column.ColumnName);
        if (p.Type == "bool")
        {
          // The grid holds the localized yes text. Any other value saves as false.
          newComponent.ComponentProperties[p.Name].OriginalValue = (string)row[column.ColumnName] == AppResources.Yes ? bool.TrueString : bool.FalseString;
          newComponent.ComponentProperties[p.Name].Value = (string)row[column.ColumnName] == AppResources.Yes ? bool.TrueString : bool.FalseString;
        }
        else if (p.Type == "Guid")
        {
          // Lookup sources are tried in order: the pick list named by PickListHelper, then one
          // named by the label, then one named by the property name; deleted items are dropped and
          // the rest ranked.
          if (!lookupCache.ContainsKey(p.Id))
          {
            var v = _databaseProvider.GetMobileDatabase().Lookups.GetAll(PickListHelper.GetPickListName(p)); //from pick list
            var sourceLookup = v?.Where(v => !v.IsDeleted).OrderByRank().ToList();

            if (sourceLookup == null)
            {
              //by label source
              var u = _databaseProvider.GetMobileDatabase().Lookups.GetAll(p.Label);
              sourceLookup = u?.Where(v => !v.IsDeleted).OrderByRank().ToList();
            }

            if (sourceLookup == null)
            {
              //by property name
              var w = _databaseProvider.GetMobileDatabase().Lookups.GetAll(p.Name);
              sourceLookup = w?.Where(v => !v.IsDeleted).OrderByRank().ToList();
            }

            lookupCache.Add(p.Id, sourceLookup);
          }

          // A blank lookup cell leaves the property at the factory's value.
          if (!string.IsNullOrWhiteSpace((string)row[column.ColumnName]))
          {
            var value = (string)row[column.ColumnName];
            var lookup = lookupCache[p.Id];

            try
            {
              ILookupItem newProp;
              // Type resolves among top-level items and remembers its id so SubType can resolve
              // among that type's children; this depends on the Type column coming before SubType
              // in column order.
              if (p.Name == "Type")
              {
                newProp = lookup.First(l => l.Code == value && l.ParentId == null);
                typeId = newProp.Id;
              }
              else if (p.Name.ToLower() == "SubType".ToLower())
              {
                newProp = lookup.First(l => l.Code == value && l.ParentId == typeId);
              }
              else
              {
                newProp = lookup.First(l => l.Code == value);
              }

              newComponent.ComponentProperties[p.Name].OriginalValue = newProp.Id.ToString();
              newComponent.ComponentProperties[p.Name].Value = newProp.Id.ToString();
            }
            catch (Exception e)
            {
              Log.Error($"Problem getting lookup Id for {column.ColumnName} {value}: {e.GetInnerMostException(true).Message}", e);
            }
          }
        }
        else
        {
          // Any other type is copied as the cell's string.
          newComponent.ComponentProperties[p.Name].OriginalValue = (string)row[column.ColumnName];
          newComponent.ComponentProperties[p.Name].Value = (string)row[column.ColumnName];
        }
      }
      // A new component always gets the active profile, whatever the grid shows.
      newComponent.ComponentProperties["ComponentProfile"].Value = activeProfile.Id.ToString();
      newComponent.ComponentProperties["ComponentProfile"].OriginalValue = activeProfile.Id.ToString();

      // The factory's component may lack the Flag property, so it is added with a fresh property
      // id when absent.
      if (newComponent.ComponentProperties.ContainsKey("Flag"))
      {
        newComponent.ComponentProperties["Flag"].OriginalValue = Flag.Id.ToString();
        newComponent.ComponentProperties["Flag"].Value = Flag.Id.ToString();
      }
      else
      {
        var p = properties.First(p => p.Name == "Flag");
        newComponent.ComponentProperties.Add("Flag", new ComponentProperty
        {
          PropertyId = Guid.NewGuid(),
          Id = id,
          Name = p.Name,
          LookupLabel = p.Label,
          LookupType = "Flag",
          Type = "Guid",
          Value = Flag.Id.ToString(),
          OriginalValue = Flag.Id.ToString()
        });
      }
      return newComponent;
    }

    /// <summary>
    /// Compares one retag row with the component that currently has the old tag and returns a
    /// suggestion for each property whose value differs, plus flag, profile and active-why
    /// suggestions, all approved at once when the current tech is an approver.
    /// </summary>
    private async Task<List<ComponentPropertySuggestion>> HandleReconcileOldTag(
      ExpandoTableRow row,
      ILookupItem changeReason,
      IReadOnlyCollection<ComponentDefinitionProperty> properties,
      Dictionary<Guid, List<LookupItem>> lookupCache,
      DateTime effectiveDate,
      ILookupItem activeProfile
      )
    {
      var lunit = row[LunitLabel].ToString();
      var oldTag = row[OldTagLabel].ToString();
      var lunits = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit);
      var location = lunits.FirstOrDefault(l => l.Code == lunit);
      // The existing component is looked up by old tag within the row's location unit.
      var oldComponent = await _databaseProvider.GetMobileDatabase().Components.GetAsync(oldTag, location.Id);
      var suggestions = new List<ComponentPropertySuggestion>();
      var typeId = Guid.Empty;
      foreach (var column in TagTable.Columns)
      {
        if (column.ColumnName == ReadyLabel || column.ColumnName == OldTagLabel || column.ColumnName == ActiveWhyLabel) continue; //Already checked for these
        var p = properties.First(p => p.Label == column.ColumnName);
        // Blank cells are skipped, so clearing a value in the grid never proposes clearing it on
        // the component.
        if (string.IsNullOrWhiteSpace(row[column.ColumnName]?.ToString()))
        {
          continue;
        }

        string value;

        value = row[column.ColumnName]?.ToString();
        if (p.Type == "bool")
        {
          // The grid's yes text maps to the true string and anything else to false before
          // comparing with the stored value.
          value = value == AppResources.Yes ? bool.TrueString : bool.FalseString;
          // If old component exists in db prop is valid and value is different.
          if (!oldComponent.IsPropertyValid(p.Name) || oldComponent.ComponentProperties[p.Name].Value != value)
          {
            if (!oldComponent.IsPropertyValid(p.Name) || oldComponent.ComponentProperties[p.Name].Value != value)
            {
              var suggestion = new ComponentPropertySuggestion
              {
                SuggestionId = Guid.NewGuid(),
                IsNew = true,
                Type = p.Type,
                ComponentId = oldComponent.ComponentId,
                ChangeReasonId = changeReason.Id,
                Name = p.Name,
                SuggestedDate = effectiveDate,
                SuggestedValue = value,
                SuggesterId = _freedomContext.CurrentTech.Id,
                SuggestionEnteredById = _freedomContext.CurrentTech.Id
              };
              suggestions.Add(suggestion);
            }
          }
        }
        else if (p.Type == "Guid" && (!oldComponent.IsPropertyValid(p.Name) || oldComponent.ComponentProperties[p.Name].Value != value))
        {
          if (!lookupCache.ContainsKey(p.Id))
          {
            // Here the first lookup source is the definition's Source, then label, then name, with
            // the same cache as new components.
            var lookupSource = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(p.Source); //from pick list
            var sourceLookup = lookupSource?.Where(v => !v.IsDeleted).OrderByRank().ToList();

            if (sourceLookup == null)
            {
              var l2 = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(p.Label);
              sourceLookup = l2?.Where(v => !v.IsDeleted).OrderByRank().ToList();//by label source
            }

            if (sourceLookup == null)
            {
              var l3 = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(p.Name);
              sourceLookup = l3?.Where(v => !v.IsDeleted).OrderByRank().ToList(); //by property name
            }

            lookupCache.Add(p.Id, sourceLookup);
          }

          var lookup = lookupCache[p.Id];

          try
          {
            ILookupItem newProp;
            if (p.Name == "Type")
            {
              newProp = lookup.First(l => l.Code == value && l.ParentId == null);
              typeId = newProp.Id;
            }
            else if (p.Name == "SubType")
            {
              newProp = lookup.First(l => l.Code == value && l.ParentId == typeId);
            }
            else
            {
              newProp = lookup.First(l => l.Code == value);
            }

            if (!oldComponent.IsPropertyValid(p.Name) || !String.Equals(oldComponent.ComponentProperties[p.Name].Value, newProp.Id.ToString(), StringComparison.CurrentCultureIgnoreCase))
            {
              var suggestion = new ComponentPropertySuggestion
              {
                SuggestionId = Guid.NewGuid(),
                IsNew = true,
                Type = p.Type,
                ComponentId = oldComponent.ComponentId,
                ChangeReasonId = changeReason.Id,
                Name = p.Name,
                SuggestedDate = effectiveDate,
                SuggestedValue = newProp.Id.ToString(),
                SuggesterId = _freedomContext.CurrentTech.Id,
                LookupType = p.Name,
                SuggestionEnteredById = _freedomContext.CurrentTech.Id
              };
              suggestions.Add(suggestion);
            }
          }
          catch (Exception e)
          {
            Log.Error($"Problem getting lookup Id for {column.ColumnName} {value}: {e.GetInnerMostException(true).Message}", e);
          }
        }
        else
        {
          // A stored route sequence that differs only by trailing zeros is not proposed: a stored
          // "12.50" trims to "12.5" and matches a cell of "12.5".
          if (p.Name == "RouteSequence")
          {
            if (
              // If old component exists in db prop is valid and value is different
              (!oldComponent.IsPropertyValid(p.Name) || oldComponent.ComponentProperties[p.Name].Value != value)
              // A stored value that only differs by trailing zeros is not a change
              && !(oldComponent.IsPropertyValid(p.Name) && oldComponent.ComponentProperties[p.Name].Value.TrimEnd('0', '.') == value)
            )
            {
              var suggestion = new ComponentPropertySuggestion
              {
                SuggestionId = Guid.NewGuid(),
                IsNew = true,
                Type = p.Type,
                ComponentId = oldComponent.ComponentId,
                ChangeReasonId = changeReason.Id,
                Name = p.Name,
                SuggestedDate = effectiveDate,
                SuggestedValue = value,
                SuggesterId = _freedomContext.CurrentTech.Id,
                SuggestionEnteredById = _freedomContext.CurrentTech.Id
              };
              suggestions.Add(suggestion);
            }
          }
          else if (!oldComponent.IsPropertyValid(p.Name) || oldComponent.ComponentProperties[p.Name].Value != value)
          {
            var suggestion = new ComponentPropertySuggestion
            {
              SuggestionId = Guid.NewGuid(),
              IsNew = true,
              Type = p.Type,
              ComponentId = oldComponent.ComponentId,
              ChangeReasonId = changeReason.Id,
              Name = p.Name,
              SuggestedDate = effectiveDate,
              SuggestedValue = value,
              SuggesterId = _freedomContext.CurrentTech.Id,
              SuggestionEnteredById = _freedomContext.CurrentTech.Id
            };
            suggestions.Add(suggestion);
          }
        }
      }

      // The component is moved to this flag whenever its stored flag differs or is missing.
      var flagProp = properties.First(p => p.Name == "Flag");
      if (!oldComponent.IsPropertyValid(flagProp.Name) || (!String.Equals(oldComponent.ComponentProperties[flagProp.Name].Value, Flag.Id.ToString(), StringComparison.CurrentCultureIgnoreCase)))
      {
        //we are changing to the flag this tag is next to so it lines up w/ what the tag is supposed to be attached to
        var flagSuggestion = new ComponentPropertySuggestion
        {
          SuggestionId = Guid.NewGuid(),
          IsNew = true,
          Type = flagProp.Type,
          ComponentId = oldComponent.ComponentId,
          ChangeReasonId = changeReason.Id,
          Name = flagProp.Name,
          SuggestedDate = effectiveDate,
          SuggestedValue = Flag.Id.ToString(),
          SuggesterId = _freedomContext.CurrentTech.Id,
          LookupType = flagProp.Name,
          SuggestionEnteredById = _freedomContext.CurrentTech.Id
        };
        suggestions.Add(flagSuggestion);
      }
      var profileProp = properties.First(p => p.Name == "ComponentProfile");
      if (!oldComponent.IsPropertyValid(profileProp.Name) || (!String.Equals(oldComponent.ComponentProperties[profileProp.Name].Value, activeProfile.Id.ToString(), StringComparison.CurrentCultureIgnoreCase)))
      {
        var flagSuggestion = new ComponentPropertySuggestion
        {
          SuggestionId = Guid.NewGuid(),
          IsNew = true,
          Type = profileProp.Type,
          ComponentId = oldComponent.ComponentId,
          ChangeReasonId = changeReason.Id,
          Name = profileProp.Name,
          SuggestedDate = effectiveDate,
          SuggestedValue = activeProfile.Id.ToString(),
          SuggesterId = _freedomContext.CurrentTech.Id,
          LookupType = profileProp.Name,
          SuggestionEnteredById = _freedomContext.CurrentTech.Id
        };
        suggestions.Add(flagSuggestion);
      }

      // The row's active-why code must match exactly one item in ActiveWhys, or Single throws.
      var activeWhy = ActiveWhys.Single(a => a.Code == (string)row[ActiveWhyLabel]);
      if (!oldComponent.IsPropertyValid("ProfileChangeReasonId") || !(string.Equals(oldComponent.ComponentProperties["ProfileChangeReasonId"].Value, activeWhy.Id.ToString(), StringComparison.CurrentCultureIgnoreCase)))
      {
        var suggestion = new ComponentPropertySuggestion
        {
          SuggestionId = Guid.NewGuid(),
          IsNew = true,
          Type = "Guid",
          ComponentId = oldComponent.ComponentId,
          ChangeReasonId = changeReason.Id,
          Name = "ProfileChangeReasonId",
          SuggestedDate = effectiveDate,
          SuggestedValue = activeWhy.Id.ToString(),
          SuggesterId = _freedomContext.CurrentTech.Id,
          LookupType = "ProfileChangeReasonId",
          SuggestionEnteredById = _freedomContext.CurrentTech.Id
        };
        suggestions.Add(suggestion);
      }


      //if the current tech is an approver, they can also approve the suggestions.
      if (_freedomContext.CurrentTech.IsApprover)
      {
        foreach (var suggestion in suggestions)
        {
          suggestion.ApprovalEnteredById = _freedomContext.CurrentTech.Id;
          suggestion.ApproverId = _freedomContext.CurrentTech.Id;
          suggestion.ApprovedDate = effectiveDate;
        }
      }

      return suggestions;
    }

    private async Task SaveStateAsync()
    {
      // Runs the save on the thread pool so serialization and the database write happen off the
      // calling thread.
      await Task.Run(SaveState);
    }

    private void SaveState()
    {
      Log.Info("Saving State");
      lock (_stateLock)
      {
        // The flag is checked and set under the lock, so a second concurrent call returns without
        // saving.
        if (_stateSaving) return;
        _stateSaving = true;
      }
      try
      {
        // With no rows both values stay null, and saving them clears the flag's stored grid and
        // carry state.
        string json = null; //Clears the saved state when there are no rows.
        string json2 = null;
        if (TagTable != null && TagTable.HasRows)
        {
          // Rows are serialized as their underlying ExpandoObjects, the same shape that
          // OnNavigatedToAsync deserializes.
          json = JsonConvert.SerializeObject(new List<ExpandoObject>(TagTable.Rows.Select(r => r.Expando)));
          json2 = JsonConvert.SerializeObject(CarriedProperties);
          var j = new
          {
            JSON = json,
            CarriedProperties
          };
          // An archive copy of grid and carried properties is kept only when rows exist.
          _objectBackupService.Archive(j, $"DocumentTag");
        }

        _databaseProvider.GetMobileDatabase().Flags.SaveFlagState(Flag.Id, json, json2);
      }
      catch (Exception e)
      {
        // Save errors are only logged; the finally block still releases the flag so later saves
        // can run.
        Log.Error(e);
      }
      finally
      {
        lock (_stateLock)
        {
          _stateSaving = false;
        }

        Log.Info("Saving State done");
      }
    }

    /// <summary>
    /// Records the tapped row as the selection, then decides whether to offer carried edits: not
    /// when there are none, when the same tag is tapped again, or when the row is ready or
    /// documented.
    /// </summary>
    private bool ShouldPromptForCarriedEdits(IDictionary<string, object> row)
    {
      var lastRow = _lastRow;
      _lastRow = row;
      if (CarriedProperties == null || !CarriedProperties.Any()) return false;
      if (lastRow != null && lastRow[TagLabel] == row[TagLabel]) return false;
      if ((string)row[ReadyLabel] == DocumentingStatus.Documented || (string)row[ReadyLabel] == DocumentingStatus.Ready) return false;
      // No prompt when every carried value already equals the row's cell, counting a filled
      // route-sequence cell as a match; for example, a carried location description already
      // present and a route sequence already set.
      if (CarriedProperties.All(c => object.Equals(c.Value, row[c.FieldName]) || (c.FieldName == RouteSequenceFieldName && !string.IsNullOrEmpty(row[c.FieldName] as string))))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// The view's entry point for a tapped cell; it selects the row, may offer carried edits, and
    /// otherwise dispatches on the column to the matching editor, saving afterwards.
    /// </summary>
    public async void EditField(IDictionary<string, object> row, string columnName)
    {
      Log.Info($"Trying Edit Field  {columnName}");
      try
      {
        if (ShouldPromptForCarriedEdits(row))
        {
          var result = await _dialogService.ShowYesNoAsync(AppResources.ApplyCarriedEditsQ, AppResources.WouldYouLikeToApplyCarriedEditsToThisRowQ);
          if (result == DialogResult.Yes)
          {
            ApplyCarriedEdits(row);
            await SaveStateAsync();
          }
          // After the carried-edits prompt the method returns whatever the answer, so the tap that
          // raised the prompt does not open the field editor.
          return;
        }

        // With a location fix every tap refreshes the row's latitude and longitude before any
        // other check, documented rows included.
        if (_locationService.HasLocationFix)
        {
          var loc = _locationService.AverageLocation;
          row[LatitudeLabel] = loc.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
          row[LongitudeLabel] = loc.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if ((string)row[ReadyLabel] == DocumentingStatus.Documented)
        {
          _dialogService.ShowOk(AppResources.ReferenceOnly, AppResources.ThisComponentIsAlreadyDocumentedAndDisplayedForReference);
          return;
        }

        // Going to ready requires IsRowValid to pass; going back to not ready is always allowed,
        // and the count follows either way.
        if (columnName == ReadyLabel)
        {
          //toggle ready value
          if ((string)row[columnName] == DocumentingStatus.NotReady)
          {
            //Need to check that we don't have any missing values...
            //Popup warning about not possible to do...
            var result = IsRowValid(row);
            if (result != string.Empty)
            {
              _dialogService.ShowOk(AppResources.FailedValidation, AppResources.ThisRowFailedValidationCannotBeReady + ":\n" + result);
              return;
            }
          }

          if ((string)row[columnName] == DocumentingStatus.NotReady)
          {
            row[columnName] = DocumentingStatus.Ready;
            TotalReady++;
          }
          else
          {
            row[columnName] = DocumentingStatus.NotReady;
            TotalReady--;
          }
        }
        else if (columnName == ActiveWhyLabel)
        {
          await HandleActiveWhyEdit(row, columnName);
        }
        else if (columnName == LocationDescriptionLabel)
        {
          await HandleLocationDescriptionEdit(row);
        }
        else if (columnName == OldTagLabel)
        {
          await HandleOldTagEdit(row);
        }
        else if (columnName == LatitudeLabel || columnName == LongitudeLabel)
        {
          if (_locationService.HasLocationFix)
          {
            var message = $"{AppResources.LocationSetTo} {row[LatitudeLabel]} {row[LongitudeLabel]}";
            _dialogService.ShowOk(AppResources.LocationSet, message);
          }
          else
          {
            _dialogService.ShowOk(AppResources.GPSSignalTooPoor, AppResources.LocationAccuracyLowRightNowSoCannotBeSet);
          }
        }
        else
        {
          await HandleRegularFieldEdit(row, columnName);
        }
        await SaveStateAsync();
      }
      catch (Exception e)
      {
        // Errors are only logged, and the success line below is written even after one.
        Log.Error($"Problem editing field {columnName} on row {row[TagLabel]} of flag {Flag.Id}: {e.GetInnerMostException(true).Message}", e);
      }
      Log.Info($"Edit Field Success");
    }

    /// <summary>
    /// Lets the user pick an active-why code; a blank or cancelled entry changes nothing, and a
    /// carried edit updates or adds the carried value for this column.
    /// </summary>
    private async Task HandleActiveWhyEdit(IDictionary<string, object> row, string field)
    {
      // Change Why Reason, choices will be initialized with active why one time in OnNavigatedTo.
      var package = new SmartFlagPropertyEditDialogPackage { Title = AppResources.Edit + " " + field, CanCarryEdit = true };
      package.Choices = ActiveWhys.Select(a => a.Code).ToList();

      var result = await _dialogService.ShowDialogAsync("SmartFlagPropertyEditDialog", new DialogParameters { { SmartFlagPropertyEditDialogPackage.Key, package } });

      if (result.Parameters == null || !result.Parameters.TryGetValue(SmartFlagPropertyEditDialogPackage.Key, out package) || String.IsNullOrWhiteSpace(package.Entry))
      {
        return;
      }

      row[field] = package.Entry;

      if (package.CarryEdit)
      {
        var c = CarriedProperties.FirstOrDefault(p => p.FieldName == field);
        if (c != null)
        {
          c.Value = package.Entry;
        }
        else
        {
          CarriedProperties.Add(new CarriedPropertyViewModel(EventAggregator, field, package.Entry));
        }
      }
    }

    /// <summary>
    /// The dialog returns the new text under "LocationDescription" and the carry choice under
    /// "CarryEdit"; a null text cancels. CheckReady runs after the change, as it does for other
    /// edits.
    /// </summary>
    private async Task HandleLocationDescriptionEdit(IDictionary<string, object> row)
    {
      var result = await _dialogService.ShowDialogAsync("LocationDescriptionEditorDialog",
        new EditLocationDescriptionPropertyPackage
        {
          CanCarryEdit = true,
          LocationDescription = row[LocationDescriptionLabel].ToString(),
          SkipChangeReason = true
        });
      if (result.Parameters == null || !result.Parameters.TryGetValue("LocationDescription", out string value) || value == null) return;
      row[LocationDescriptionLabel] = value;
      CheckReady(row);
      if (result.Parameters.TryGetValue("CarryEdit", out bool carryEdit) && carryEdit)
      {
        var c = CarriedProperties.FirstOrDefault(p => p.FieldName == LocationDescriptionLabel);
        if (c != null)
        {
          c.Value = value;
        }
        else
        {
          CarriedProperties.Add(new CarriedPropertyViewModel(EventAggregator, LocationDescriptionLabel, value));
        }
      }
    }

    /// <summary>
    /// Opens the value editor for a plain column, with choices for lookups and booleans and a
    /// numeric entry for other non-string types, then writes the result and clears cells that
    /// depend on it.
    /// </summary>
    private async Task HandleRegularFieldEdit(IDictionary<string, object> row, string field)
    {
      var property = Properties.FirstOrDefault(p => p.Label == field);
      // The tag column cannot be carried, so each row keeps its own tag.
      var package = new SmartFlagPropertyEditDialogPackage { Title = AppResources.Edit + " " + field, Entry = row[field] as string, CanCarryEdit = field != TagLabel };
      // Lookup choices use the same three sources as component creation, the first unranked until
      // filtered below; no source at all ends the edit silently.
      if (property != null && property.Type.ToLower() == "guid")
      {
        //need to make lookup choose ability options...
        var list = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(PickListHelper.GetPickListName(property)))?.Where(p => !p.IsDeleted).ToList(); //from pick list
        list = list ?? (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(property.Label))?.Where(p => !p.IsDeleted).OrderByRank().ToList(); //by label source
        list = list ?? (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(property.Name))?.Where(p => !p.IsDeleted).OrderByRank().ToList(); //by property name

        if (list == null)
          return;

        if (property.Source == "ComponentType" && property.Name == "Type")
        {
          //Only top level types show up here
          list = list.Where(p => !p.ParentId.HasValue && p.Id != Guid.Empty).OrderByRank().ToList();
        }
        else if (property.Source == "ComponentType" && String.Equals(property.Name, "SubType", StringComparison.CurrentCultureIgnoreCase))
        {
          // SubType needs a Type in the row and offers only that type's children; with no type, no
          // matching type, or no children the user is told, or the edit ends.
          var typeProp = Properties.First(p => p.Name == "Type");
          var type = row[typeProp.Label];
          if (type == null || string.IsNullOrWhiteSpace((string)type))
          {
            _dialogService.ShowOk(AppResources.SelectTypeFirst, AppResources.YouMustSelectTypeBeforeSubType);
            return;
          }
          var typeProp2 = list.FirstOrDefault(p => p.Code == (string)type && !p.IsDeleted && p.ParentId == null);
          if (typeProp2 == null)
          {
            return;
          }
          list = list.Where(p => !p.IsDeleted && p.ParentId == typeProp2.Id).OrderByRank().ToList();
          if (!list.Any())
          {
            _dialogService.ShowOk(AppResources.NoSubTypesAvailable, $"{AppResources.ThereAreNoSubTypesAvailableForType} {type}");
            return;
          }
        }
        else
        {
          list = list.Where(v => v.Id != Guid.Empty).OrderByRank().ToList();
        }

        // The not-set choice comes first so a lookup can be cleared; it is stored as an empty cell
        // below.
        var strings = new List<string>() { AppResources.NotSetLTGT };
        strings.AddRange(list.Select(v => v.Code));
        package.Choices = strings;
        package.Message = AppResources.TypeInTextToFilterAvailableChoices;
      }
      else if (property.Type.ToLower() == "bool")
      {
        package.Choices = new List<string> { AppResources.Yes, AppResources.No };
      }
      else if (property.Type.ToLower() != "string")
      {
        package.IsNumeric = true;
      }

      var result = await _dialogService.ShowDialogAsync("SmartFlagPropertyEditDialog", new DialogParameters { { SmartFlagPropertyEditDialogPackage.Key, package } });

      if (result.Parameters == null || !result.Parameters.TryGetValue(SmartFlagPropertyEditDialogPackage.Key, out package) || string.IsNullOrWhiteSpace(package.Entry))
      {
        return;
      }

      row[field] = package.Entry == AppResources.NotSetLTGT ? "" : package.Entry;
      CheckReady(row);
      var subTypeLabel = Properties.First(p => p.Name.ToLower() == "SubType".ToLower()).Label;
      var typeLabel = Properties.First(p => p.Name.ToLower() == "Type".ToLower()).Label;
      // A new Type empties SubType, because the old subtype may belong to a different type.
      if (field == typeLabel)
      {
        //The Type Label has been changed, and thus the sub type label may no longer be valid.
        row[subTypeLabel] = string.Empty;
      }

      // A new location unit empties the old tag, since old tags are chosen per location unit.
      if (field == LunitLabel)
      {
        //The old tag value may no longer be valid, just empty it out.
        row[OldTagLabel] = string.Empty;
      }

      // A carried route sequence gets AutoLabel and is saved as the last route sequence when
      // numeric, so later rows continue from it.
      if (package.CarryEdit)
      {
        var p = CarriedProperties.FirstOrDefault(p => p.FieldName == field);
        if (p != null)
        {
          p.Value = package.Entry;
          if (field == RouteSequenceFieldName)
          {
            p.Value += AutoLabel;
            //Update the saved value for the route sequence.
            if (decimal.TryParse(package.Entry, out var sequence))
            {
              SetLastRouteSequence(sequence);
            }
          }
        }
        else if (field == RouteSequenceFieldName)
        {
          //Decimal number should be autocarried...
          CarriedProperties.Add(new CarriedPropertyViewModel(EventAggregator, field, package.Entry + AutoLabel));
          //Update the saved value for the route sequence.
          if (decimal.TryParse(package.Entry, out var sequence))
          {
            SetLastRouteSequence(sequence);
          }
        }
        else
        {
          CarriedProperties.Add(new CarriedPropertyViewModel(EventAggregator, field, package.Entry));
        }
      }
    }

    /// <summary>
    /// Table rows are checked through their underlying dictionary.
    /// </summary>
    private void CheckReady(ExpandoTableRow row)
    {
      CheckReady(row.Expando);
    }

    private async void CheckReady(IDictionary<string, object> row)
    {
      // Documented rows keep their status, and ready rows that fail validation fall back to not
      // ready.
      if ((string)row[ReadyLabel] == DocumentingStatus.Documented) return;
      var previousDocStatus = (string)row[ReadyLabel];

      string newReadyLabel = String.IsNullOrEmpty(IsRowValid(row)) ? DocumentingStatus.Ready : DocumentingStatus.NotReady;

      if (previousDocStatus != newReadyLabel)
      {
        row[ReadyLabel] = newReadyLabel;
        if (newReadyLabel == DocumentingStatus.Ready)
          TotalReady++;
        else
          TotalReady--;
      }

      // Flag-level validation runs after every check and may show a dialog; this method is async
      // void, so callers do not wait for it.
      await PassesFlagValidation(); //May popup an error message...
    }

    /// <summary>
    /// Checks that the flag properties are valid
    /// </summary>
    private async Task<bool> PassesFlagValidation()
    {
      // Only the first failing flag property shows a dialog and ends the check; CheckReady
      // discards the result.
      var allProps = (await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync())
        .Where(p => p.Type != "Guid[]" && p.IsRequired)
        .OrderBy(p => p.DisplayOrder);

      var guidProps = allProps.Where(p => p.Type.ToLower() == "guid" && p.IsRequired).OrderBy(p => p.DisplayOrder);

      foreach (var flagProperty in Flag.LookupProperties)
      {
        if (guidProps.Any(rD => rD.Id == flagProperty.Id) && flagProperty.Value.ToString() == NotSetLabel)
        {
          var format = guidProps.Where(i => i.Id == flagProperty.ComponentPropertyDefinitionId).Select(i => i.Name);
          await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, string.Join(", ", format));
          return false;
        }
      }

      var stringProps = allProps.Where(p => p.Type.ToLower() == "string" && p.IsRequired).OrderBy(p => p.DisplayOrder);

      foreach (var flagProperty in Flag.StringProperties)
      {
        if (stringProps.Any(rD => rD.Id == flagProperty.Id) && string.IsNullOrEmpty(flagProperty.Value))
        {
          var format = stringProps.Where(i => i.Id == flagProperty.ComponentPropertyDefinitionId).Select(i => i.Name);
          await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, string.Join(", ", format));
          return false;
        }
      }

      var boolProps = allProps.Where(p => p.Type.ToLower() == "boolean" && p.IsRequired).OrderBy(p => p.DisplayOrder);
      foreach (var flagProperty in Flag.BooleanProperties)
      {
        if (boolProps.Any(rD => rD.Id == flagProperty.ComponentPropertyDefinitionId) && flagProperty.Value.ToString() == NotSetLabel)
        {
          var format = boolProps.Where(i => i.Id == flagProperty.ComponentPropertyDefinitionId).Select(i => i.Name);
          await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, string.Join(", ", format));
          return false;
        }
      }

      var decimalProps = allProps.Where(p => p.Type.ToLower() == "decimal" && p.IsRequired).OrderBy(p => p.DisplayOrder);

      foreach (var flagProperty in Flag.DecimalProperties)
      {
        if (decimalProps.Any(rD => rD.Id == flagProperty.Id) && flagProperty.Value > 0)
        {
          var format = decimalProps.Where(i => i.Id == flagProperty.ComponentPropertyDefinitionId).Select(i => i.Name);
          await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, string.Join(", ", format));
          return false;
        }
      }

      var intProps = allProps.Where(p => p.Type.ToLower() == "integer" && p.IsRequired).OrderBy(p => p.DisplayOrder);

      foreach (var flagProperty in Flag.IntegerProperties)
      {
        if (intProps.Any(rD => rD.Id == flagProperty.Id) && flagProperty.Value > 0)
        {
          var format = intProps.Where(i => i.Id == flagProperty.ComponentPropertyDefinitionId).Select(i => i.Name);
          await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, string.Join(", ", format));
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Called when a user manually edits the old tag field. Allows the user to select from a list of unassociated Tags.
    /// </summary>
    /// <param name="row">the row that will be modified if this method is successful.</param>
    /// <exception cref="ArgumentException">Thrown if the passed in row is null.</exception>
    private async Task HandleOldTagEdit(IDictionary<string, object> row)
    {
      // Works out which tags in the row's location unit are free, offers them, and on confirmation
      // moves the chosen tag out of the pool and returns the previous one.
      if (row == null)
      {
        throw new ArgumentException("Row cannot be null.", nameof(row));
      }

      // A location unit is required because the pool of old tags is per location unit.
      if (!row.TryGetValue(LunitLabel, out var lUnitLookupDescriptor) || string.IsNullOrWhiteSpace(lUnitLookupDescriptor?.ToString()))
      {
        _dialogService.ShowOk(AppResources.UnableToChooseOldTag, AppResources.YouMustSelectLunitForThisTagBeforeOldTag);
        return;
      }

      var lunit = lUnitLookupDescriptor.ToString();
      List<string> availableOldTags;

      //Attempt to retrieve a list of all unassociated Tags.
      bool exists = _availableOldTags.TryGetValue(lunit, out availableOldTags);
      if (!exists)
      {
        var lookups = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit);
        var location = lookups.FirstOrDefault(l => l.Code == lunit);
        if (location != null)
        {
          var allTags = await _databaseProvider.GetMobileDatabase().Components.GetTagsAsync(location.Id);

          //Go through the displayed table for each row with this location,
          //and remove that row's OldTag from the current available tags.
          foreach (ExpandoTableRow row2 in TagTable.Rows)
          {
            // Old tags already used by rows in this location unit are removed, one occurrence
            // each, so a tag cannot be chosen twice.
            if (row2[LunitLabel].ToString() == lunit && !string.IsNullOrWhiteSpace(row2[OldTagLabel].ToString()))
            {
              allTags.Remove(row2[OldTagLabel].ToString());
            }
          }

          //Makes sure that no duplicated Tags are put into availableTags.
          var duplicates = allTags.GroupBy(t => t)
                                 .Where(g => g.Count() > 1)
                                 .Select(g => g.First())
                                 .ToList();
          allTags.RemoveAll(tag => duplicates.Contains(tag));

          _availableOldTags.Add(lunit, allTags);
          availableOldTags = allTags;
        }
        else
        {
          Log.Error($"Could not get location unit lookup for {lunit}");
          return;
        }
      }

      var package = new SmartFlagPropertyEditDialogPackage
      {
        Title = AppResources.OldTag,
        CanCarryEdit = false
      };

      // Check if there are both no more available tags, and if the row doesnt have an old tag.
      var containsOldTag = !string.IsNullOrWhiteSpace(row[OldTagLabel]?.ToString());
      // With an empty pool and no current old tag there is nothing to choose or clear.
      if (!availableOldTags.Any() && !containsOldTag)
      {
        //If there are no more available Tags, and not already an OldTag,
        //display an error message reporting this.
        _dialogService.ShowOk(AppResources.UnableToChooseOldTag, AppResources.ThereAreNoTagsInTheDatabaseToMatchTo);
        return;
      }

      // Add available Tags as choices for the user to select from.
      // If there is already an OldTag, add the option to clear it.
      package.Choices = new List<string>();
      if (containsOldTag)
      {
        package.Choices.Add(ClearLabel);
      }
      package.Choices.AddRange(availableOldTags.OrderBy(s => s, new NaturalComparer()));

      var result = await _dialogService.ShowDialogAsync("SmartFlagPropertyEditDialog", new DialogParameters { { SmartFlagPropertyEditDialogPackage.Key, package } });
      if (result.Parameters == null ||
         !result.Parameters.TryGetValue(SmartFlagPropertyEditDialogPackage.Key, out package) ||
         string.IsNullOrWhiteSpace(package.Entry))
      {
        return;
      }

      // If _clear label is selected, clear and return.
      if (package.Entry == ClearLabel)
      {
        var prevOldTag = row[OldTagLabel]?.ToString();
        row[OldTagLabel] = string.Empty;
        // If previous OldTag was not empty or whitespace, add it back to availableOldTags. 
        if (!string.IsNullOrWhiteSpace(prevOldTag))
        {
          _availableOldTags[lunit].Add(prevOldTag);
        }

        return;
      }
      else
      {
        var message = AppResources.AreYouSure;
        // Any other choice retags the row and needs a confirmation.
        var result2 = await _dialogService.ShowYesNoAsync(message, $"{string.Format(AppResources.YouAreAboutToRetagXtoY, package.Entry, row[TagLabel])}\n{AppResources.IsThisReallyWhatYouWantToDoQ}");
        if (result2 != DialogResult.Yes)
        {
          return;
        }
      }

      //Else, set the new OldTag, add back the previous OldTag and remove the new one from availableOldTags.
      var prevOldTag2 = row[OldTagLabel]?.ToString();
      if (package.Entry != ClearLabel)
      {
        row[OldTagLabel] = package.Entry;
        _availableOldTags[lunit].Remove(package.Entry);
        row[ActiveWhyLabel] = ReTagActiveWhy.Code;
      }
      else
      {
        row[OldTagLabel] = string.Empty;
        row[ActiveWhyLabel] = NewUnitActiveWhy.Code;

      }
      // If previous OldTag was not empty or whitespace, add it back to availableOldTags. 
      if (!string.IsNullOrWhiteSpace(prevOldTag2))
      {
        _availableOldTags[lunit].Add(prevOldTag2);
      }
    }

    /// <summary>
    /// Reads the stored last route sequence; the setting row is cached only when its value parses,
    /// and null is returned otherwise.
    /// </summary>
    private decimal? GetLastRouteSequence()
    {
      var s = _databaseProvider.GetMobileDatabase().SimpleSettings.Get("Flags", "LastRouteSequence");
      if (!string.IsNullOrEmpty(s.Value) && decimal.TryParse(s.Value, out var rs))
      {
        _routeSequenceSetting = s;
        return rs;
      }
      return null;
    }

    /// <summary>
    /// Writes the route sequence to the cached setting, or to a new setting with a fresh id when
    /// none was cached, then inserts or updates it.
    /// </summary>
    private void SetLastRouteSequence(decimal routeSequence)
    {
      if (_routeSequenceSetting == null)
      {
        _routeSequenceSetting = new SimpleSetting
        {
          Id = Guid.NewGuid(),
          PrimaryName = "Flags",
          SecondaryName = "LastRouteSequence",
          Type = "decimal",
          Value = routeSequence.ToString()
        };
      }
      else
      {
        _routeSequenceSetting.Value = routeSequence.ToString();
      }
      _databaseProvider.GetMobileDatabase().SimpleSettings.InsertOrUpdate(_routeSequenceSetting);
    }

    /// <summary>
    /// True when the flag holds a value of any kind for the definition with this label; false for
    /// unknown labels.
    /// </summary>
    public bool FlagHasProperty(string label)
    {
      var prop = Properties.FirstOrDefault(p => p.Label == label);
      if (prop == null) return false;

      if (Flag.BooleanProperties.Any(p => p.ComponentPropertyDefinitionId == prop.Id))
        return true;
      if (Flag.DateTimeProperties.Any(p => p.ComponentPropertyDefinitionId == prop.Id))
        return true;
      if (Flag.DecimalProperties.Any(p => p.ComponentPropertyDefinitionId == prop.Id))
        return true;
      if (Flag.StringProperties.Any(p => p.ComponentPropertyDefinitionId == prop.Id))
        return true;
      if (Flag.IntegerProperties.Any(p => p.ComponentPropertyDefinitionId == prop.Id))
        return true;
      if (Flag.LookupProperties.Any(p => p.ComponentPropertyDefinitionId == prop.Id))
        return true;

      return false;
    }

    /// <summary>
    /// Statuses are localized resource strings stored in the cells as text, so saved grids hold
    /// display text; OnNavigatedToAsync converts only bool and long values back into these strings.
    /// </summary>
    internal static class DocumentingStatus
    {
      internal static string NotReady = AppResources.NotReady;
      internal static string Ready = AppResources.Ready;
      internal static string Documented = AppResources.Documented;
    }
  }
}
