// Stands in for Prism.Plugin.Popups' PopupDialogService: a dialog view, bound to its view model, shown in a popup.
using System;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Prism.Plugin.Popups
{
    /// <summary>
    /// Resolves the dialog view registered under the name, wires its view model (which must be IDialogAware),
    /// calls OnDialogOpened and pushes the view in a popup. When the view model raises RequestClose and
    /// CanCloseDialog allows it, the popup is removed, OnDialogClosed is called and the callback gets the
    /// parameters. A failure reaches the callback as the result's Exception.
    /// </summary>
    public class PopupDialogService : IDialogService
    {
        private readonly IContainerProvider _container;

        public PopupDialogService(IContainerProvider container)
        {
            _container = container;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            // Popups are built and shown on the main thread, also when a background task asks for one.
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(() => ShowDialog(name, parameters, callback));
                return;
            }

            try
            {
                var view = _container.Resolve(typeof(object), name) as View
                    ?? throw new InvalidOperationException($"'{name}' is not registered as a dialog view.");
                if (ViewModelLocator.GetAutowireViewModel(view) == null)
                {
                    ViewModelLocator.SetAutowireViewModel(view, true);
                }
                if (!(view.BindingContext is IDialogAware dialogAware))
                {
                    throw new InvalidOperationException($"The view model of dialog '{name}' must implement IDialogAware.");
                }
                dialogAware.OnDialogOpened(parameters ?? new DialogParameters());
                var popup = new PopupPage { Content = view };
                Action<IDialogParameters> requestClose = null;
                requestClose = async result =>
                {
                    result ??= new DialogParameters();
                    try
                    {
                        if (!dialogAware.CanCloseDialog())
                        {
                            return;
                        }
                        dialogAware.RequestClose -= requestClose;
                        await PopupNavigation.Instance.RemovePageAsync(popup);
                        dialogAware.OnDialogClosed();
                    }
                    catch (Exception ex)
                    {
                        callback?.Invoke(new DialogResult { Exception = ex, Parameters = result });
                        return;
                    }
                    callback?.Invoke(new DialogResult { Parameters = result });
                };
                dialogAware.RequestClose += requestClose;
                PopupNavigation.Instance.PushAsync(popup);
            }
            catch (Exception ex)
            {
                callback?.Invoke(new DialogResult { Exception = ex, Parameters = new DialogParameters() });
            }
        }

        private sealed class DialogResult : IDialogResult
        {
            public Exception Exception { get; set; }
            public IDialogParameters Parameters { get; set; }
            public ButtonResult Result { get; set; }
        }
    }
}
