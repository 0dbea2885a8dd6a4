/*
 * Shows a component's details with an edit mode that can be toggled. OnDialogOpened reads the
 * component, the edit flag and the carried edits from the parameters, falling back to null or
 * false when a key is absent. CloseCommand returns the current CarriedEdits in
 * ComponentDetailsDialogNavigationParameters. OnDialogClosed publishes
 * ComponentDetailsNavigatedAwayEvent after the base close handling runs.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.NavigationParameters;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class ComponentDetailsDialogViewModel : DialogViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private IComponent _component;
        private bool _isEdit;
        /// <summary>
        /// Starts as an empty dictionary, but OnDialogOpened replaces it and sets null when no
        /// "CarriedEdits" parameter is given.
        /// </summary>
        private Dictionary<ComponentDefinitionProperty, string> _carriedEdits = new Dictionary<ComponentDefinitionProperty, string>();


        public ICommand CloseCommand { get; }
        public ICommand EditCommand { get; }

        public IComponent Component
        {
            get => _component;
            set => SetProperty(ref _component, value);
        }

        public bool IsEdit
        {
            get => _isEdit;
            set => SetProperty(ref _isEdit, value);
        }
        public Dictionary<ComponentDefinitionProperty, string> CarriedEdits
        {
            get => _carriedEdits;
            set => SetProperty(ref _carriedEdits, value);
        }

        public ComponentDetailsDialogViewModel(ILoggingService log, IEventAggregator eventAggregator) : base(log)
        {
            _eventAggregator = eventAggregator;
            // Passes the CarriedEdits reference held at close time, so changes made to that
            // dictionary reach the caller.
            CloseCommand = new DelegateCommand(() => Close(new ComponentDetailsDialogNavigationParameters() { CarriedEdits = CarriedEdits }));
            // Each execution flips IsEdit, so the same command switches edit mode on and off.
            EditCommand = new DelegateCommand(() => IsEdit = !IsEdit);
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            Component = parameters.GetSafeValue("Component", (IComponent)null);
            IsEdit = parameters.GetSafeValue("IsEdit", false);
            // The null fallback means CarriedEdits can be null after opening, and the close result
            // then carries null.
            CarriedEdits = parameters.GetSafeValue("CarriedEdits", (Dictionary<ComponentDefinitionProperty, string>)null);
        }


        public override void OnDialogClosed()
        {
            base.OnDialogClosed();
            // Published after the base close handling, on every close of this dialog.
            _eventAggregator.GetEvent<ComponentDetailsNavigatedAwayEvent>().Publish();
        }
    }
}
