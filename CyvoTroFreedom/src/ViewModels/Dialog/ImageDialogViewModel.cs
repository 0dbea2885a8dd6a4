/*
 * Shows one image, passed as a byte array under "Image" with null as the fallback value.
 * CloseCommand closes without returning parameters, and CanCloseDialog never blocks closing.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Extensions;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
	public class ImageDialogViewModel : BindableBase, IDialogAware
	{
		private byte[] _image;

		public event Action<IDialogParameters> RequestClose;

		public byte[] Image
		{
			get => _image;
			set => SetProperty(ref _image, value);
		}

		public DelegateCommand CloseCommand { get; }

		public bool CanCloseDialog()
		{
			return true;
		}

		public void OnDialogClosed() { }

		public void OnDialogOpened(IDialogParameters parameters)
		{
			Image = parameters.GetSafeValue<byte[]>("Image", null);
		}

		public ImageDialogViewModel()
		{
			CloseCommand = new DelegateCommand(() =>
			{
				RequestClose?.Invoke(null);
			});
		}
	}
}
