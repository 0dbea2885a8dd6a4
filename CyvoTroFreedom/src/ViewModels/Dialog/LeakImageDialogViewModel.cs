/*
 * Displays the LeakImage list passed under "LeakImages" and closes without returning parameters
 * when CloseCommand runs.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
	public class LeakImageDialogViewModel : BindableBase, IDialogAware
	{
		public event Action<IDialogParameters> RequestClose;

		public DelegateCommand CloseCommand { get; }

		public List<LeakImage> LeakImages { get; set; }

		public bool CanCloseDialog()
		{
			return true;
		}

		public void OnDialogClosed() { }

		public void OnDialogOpened(IDialogParameters parameters)
		{
			LeakImages = parameters.GetValue<List<LeakImage>>("LeakImages");
			// LeakImages is an auto-property with no change notification, so the event is raised
			// here for bindings to pick up the list set on open.
			RaisePropertyChanged(nameof(LeakImages));
		}

		public LeakImageDialogViewModel()
		{
			CloseCommand = new DelegateCommand(() =>
			{
				RequestClose?.Invoke(null);
			});
		}
	}
}
