/*
 * Edits five component-status filter flags in a dialog and returns them. OnDialogOpened seeds each
 * flag from the incoming parameters by name and clears IsBusy. CloseCommand runs the private
 * Close, which sets IsBusy, copies the flags into a FilterComponentStatusDialogParameters object
 * and passes it to the base class's Close.
 */
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Extensions;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
	internal class FilterComponentStatusDialogViewModel : DialogViewModelBase
	{
		private bool _filterLeaking;
		private bool _filterEdited;
		private bool _filterRepaired;
		private bool _filterMonitored;
		private bool _filterUnmonitored;
		private bool _isBusy;

		public bool FilterLeaking
		{
			get => _filterLeaking;
			set => SetProperty(ref _filterLeaking, value);
		}

		public bool FilterEdited
		{
			get => _filterEdited;
			set => SetProperty(ref _filterEdited, value);
		}

		public bool FilterRepaired
		{
			get => _filterRepaired;
			set => SetProperty(ref _filterRepaired, value);
		}

		public bool FilterMonitored
		{
			get => _filterMonitored;
			set => SetProperty(ref _filterMonitored, value);
		}

		public bool FilterUnmonitored
		{
			get => _filterUnmonitored;
			set => SetProperty(ref _filterUnmonitored, value);
		}

		public bool IsBusy
		{
			get => _isBusy;
			set => SetProperty(ref _isBusy, value);
		}

		public DelegateCommand CloseCommand { get; }

		public FilterComponentStatusDialogViewModel(ILoggingService log) : base(log)
		{
			CloseCommand = new DelegateCommand(Close);
		}

		private void Close()
		{
			// IsBusy stays true from here until the next OnDialogOpened sets it back to false.
			IsBusy = true;
			var parameters = new FilterComponentStatusDialogParameters
			{
				FilterEdited = FilterEdited,
				FilterLeaking = FilterLeaking,
				FilterMonitored = FilterMonitored,
				FilterRepaired = FilterRepaired,
				FilterUnmonitored = FilterUnmonitored
			};
			Close(parameters);
		}

		public override void OnDialogOpened(IDialogParameters parameters)
		{
			// Keys match the property names, and false is the fallback value given for each one.
			// For example, opening with only FilterLeaking=true passed is meant to turn Leaking on
			// and leave the other four off.
			FilterLeaking = parameters.GetSafeValue("FilterLeaking", false);
			FilterEdited = parameters.GetSafeValue("FilterEdited", false);
			FilterRepaired = parameters.GetSafeValue("FilterRepaired", false);
			FilterMonitored = parameters.GetSafeValue("FilterMonitored", false);
			FilterUnmonitored = parameters.GetSafeValue("FilterUnmonitored", false);

			IsBusy = false;
		}
	}
}
