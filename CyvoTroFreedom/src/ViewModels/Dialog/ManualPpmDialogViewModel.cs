/*
 * Backs a Prism dialog for entering a PPM reading by hand, along with an analyzer and a probe
 * type. On open it loads the analyzers that allow manual entry from the mobile database. It
 * restores the last analyzer and probe type from the shared FreedomContext and applies optional
 * text and visibility settings from the dialog parameters. Typed text is parsed into Ppm, and Save
 * is enabled only once a number, an analyzer and a probe type are all present. Save returns them
 * to the caller under "PPM", "Analyzer" and "ProbeType". Choosing an analyzer writes it to the
 * context and publishes ManualAnalyzerSetEvent straight away, before any save.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class ManualPpmDialogViewModel : BindableBase, IDialogAware
    {
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Shared context that is read on open and written by the SelectedAnalyzer and
        /// SelectedProbeType setters, so the choices carry over to the next opening.
        /// </summary>
        private readonly FreedomContext _context;
        private readonly IEventAggregator _eventAggregator;
        private List<Analyzer> _manualAnalyzers;
        private Analyzer _selectedAnalyzer;
        private string _selectedProbeType = AppResources.Standard;
        private decimal? _ppm;
        private string _message;
        private string _ppmString;
        private string _title = AppResources.ManualPPMEntry;
        private string _cancelButtonText = AppResources.Cancel;
        private bool _showAnalyzerSelection = true;
        /// <summary>
        /// True only from the end of OnDialogOpened until OnDialogClosed; SelectedProbeType reads
        /// it so that it does not write to the context while the dialog is being set up.
        /// </summary>
        private bool _opened = false;
        private string _saveButtonText = AppResources.Save;

        public event Action<IDialogParameters> RequestClose;

        public ManualPpmDialogViewModel(IDatabaseProvider databaseProvider, FreedomContext context, IEventAggregator eventAggregator)
        {
            _databaseProvider = databaseProvider;
            _context = context;
            _eventAggregator = eventAggregator;

            CancelCommand = new DelegateCommand(() =>
            {
                // Closing with null parameters gives the caller no PPM, analyzer or probe type.
                RequestClose?.Invoke(null);
            });

            // ObservesCanExecute re-queries CanSave when a PropertyChanged event for CanSave is
            // raised. Because CanSave is a computed property, the setters raise that event
            // themselves.
            SaveCommand = new DelegateCommand(() =>
            {
                // With no subscriber to RequestClose, Save builds nothing and returns.
                var handler = RequestClose;
                if (handler == null) return;

                var dialogParameters = new DialogParameters();
                // Ppm.Value depends on the command being enabled only when CanSave holds, which
                // requires Ppm to be non-null.
                dialogParameters.Add("PPM", Ppm.Value);
                dialogParameters.Add("Analyzer", SelectedAnalyzer);
                dialogParameters.Add("ProbeType", SelectedProbeType);

                handler.Invoke(dialogParameters);
            }).ObservesCanExecute(() => CanSave);
        }

        public List<Analyzer> ManualAnalyzers
        {
            get => _manualAnalyzers;
            set => SetProperty(ref _manualAnalyzers, value);
        }

        public Analyzer SelectedAnalyzer
        {
            get => _selectedAnalyzer;
            set
            {
                SetProperty(ref _selectedAnalyzer, value);
                // The context update and the event are sent on every assignment, even when the
                // value is unchanged or null. On open, null happens when the stored analyzer is no
                // longer among the manual ones.
                _context.SelectedManualAnalyzer = SelectedAnalyzer;
                _eventAggregator.GetEvent<ManualAnalyzerSetEvent>().Publish(SelectedAnalyzer);
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public List<string> ProbeTypes { get; } = new List<string>()
        {
            AppResources.Standard,
            AppResources.Extension,
        };
        public string SelectedProbeType
        {
            get => _selectedProbeType;
            set
            {
                SetProperty(ref _selectedProbeType, value);
                // Restoring the probe type in OnDialogOpened runs before _opened is set, so it
                // does not write the same value back. Later changes by the user are stored in the
                // context.
                if (_opened)
                {
                    _context.ProbeType = value;
                }
                RaisePropertyChanged(nameof(CanSave));
            }
        }
        public string PpmString
        {
            get => _ppmString;
            set
            {
                SetProperty(ref _ppmString, value);
                // Uses the current culture's number format. For example, "12.5" gives 12.5 where
                // the period is the decimal separator, while "abc" or an empty string gives null
                // and disables Save.
                if (decimal.TryParse(PpmString, out var p))
                {
                    Ppm = p;
                }
                else
                {
                    Ppm = null;
                }
            }
        }
        public decimal? Ppm
        {
            get => _ppm;
            set
            {
                SetProperty(ref _ppm, value);
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        public string CancelButtonText
        {
            get => _cancelButtonText;
            set => SetProperty(ref _cancelButtonText, value);
        }
        public string SaveButtonText
        {
            get => _saveButtonText;
            set => SetProperty(ref _saveButtonText, value);
        }
        public string Message
        {
            get => _message;
            set
            {
                SetProperty(ref _message, value);
                RaisePropertyChanged(nameof(ShowMessage));
            }
        }
        /// <summary>
        /// True for any message that is not null or empty, including one made only of whitespace.
        /// </summary>
        public bool ShowMessage => !string.IsNullOrEmpty(Message);

        /// <summary>
        /// All three values must be set. Each of their setters raises a change for this property so
        /// the Save command refreshes.
        /// </summary>
        public bool CanSave => Ppm != null && SelectedAnalyzer != null && SelectedProbeType != null;
        public bool ShowAnalyzerSelection
        {
            get => _showAnalyzerSelection;
            set => SetProperty(ref _showAnalyzerSelection, value);
        }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand SaveCommand { get; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            _opened = false;
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The list is rebuilt from the database on every opening and keeps only analyzers with
            // AllowManualEntry set.
            ManualAnalyzers = _databaseProvider.GetMobileDatabase()
                .Analyzers
                .GetAll()
                .Where(a => a.AllowManualEntry)
                .ToList();
            // Matches on Id rather than by reference, because the list above holds newly loaded
            // objects. If the context has no analyzer, SelectedAnalyzer is not touched.
            if (_context.SelectedManualAnalyzer != null)
            {
                SelectedAnalyzer = ManualAnalyzers.FirstOrDefault(a => a.Id == _context.SelectedManualAnalyzer.Id);
            }
            // Falls back to the Standard probe type when the context has none stored.
            SelectedProbeType = _context.ProbeType ?? AppResources.Standard;
            // Each default passed here matches the field's initial value, so a parameter that is
            // left out keeps the usual caption or behavior.
            ShowAnalyzerSelection = parameters.GetSafeValue("ShowAnalyzerSelection", true);
            Message = parameters.GetSafeValue<string>("Message");
            SaveButtonText = parameters.GetSafeValue("SaveButtonText", AppResources.Save);
            CancelButtonText = parameters.GetSafeValue("CancelButtonText", AppResources.Cancel);
            Title = parameters.GetSafeValue("Title", AppResources.ManualPPMEntry);
            // Set last so that none of the setters above write to the context.
            _opened = true;
        }
    }
}
