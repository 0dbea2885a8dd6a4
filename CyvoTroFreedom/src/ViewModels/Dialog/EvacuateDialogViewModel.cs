/*
 * Hosts a dialog whose state is an UpdatableDialogPackage supplied by the opener, plus an optional
 * "UIAction" delegate. OnDialogOpened binds the package's CloseCommand to Close, and Close hands
 * the same package back under UpdatableDialogPackage.Key.
 */
using System;
using EventAggregator = Prism.Events.IEventAggregator;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.NavigationParameters;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Controllers;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
	internal class EvacuateDialogViewModel : BindableBase, IDialogAware
	{
		private UpdatableDialogPackage _package;
		private Action<Action> _uiAction;

		public event Action<IDialogParameters> RequestClose;

		public UpdatableDialogPackage Package
		{
			get => _package;
			set => SetProperty(ref _package, value);
		}

		public bool CanCloseDialog()
		{
			return true;
		}

		public void OnDialogClosed() { }

		public void Close()
		{
			// RequestClose is raised only inside the supplied UI action; if no "UIAction"
			// parameter was passed, _uiAction is null and this call does nothing.
			_uiAction?.Invoke(() =>
			{
				RequestClose?.Invoke(new DialogParameters
				{
					{
						UpdatableDialogPackage.Key, Package
					}
				});
			});
		}

		public void OnDialogOpened(IDialogParameters parameters)
		{
			if (parameters.TryGetValue(UpdatableDialogPackage.Key, out UpdatableDialogPackage package))
			{
				Package = package;

				parameters.TryGetValue("UIAction", out Action<Action> uiAction);
				_uiAction = uiAction;

				Package.CloseCommand = new DelegateCommand(Close);
			}
			else
			{
				// Without a package the dialog asks to close at once with no result.
				RequestClose?.Invoke(null);
			}
		}

		public EvacuateDialogViewModel() { }
	}
}
