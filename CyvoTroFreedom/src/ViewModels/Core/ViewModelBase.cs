/*
 * Base view model for Prism pages: it keeps the navigation service and logger passed to the
 * constructor, writes a debug line tagged with the concrete type name at each lifecycle step, and
 * exposes commands for forward and back navigation. Every lifecycle callback except Destroy
 * overwrites Parameters, so subclasses see whichever parameter set arrived last. Both navigation
 * helpers run the Prism call on the main thread, switching to it when called from another thread,
 * and log failures.
 */
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Essentials;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
namespace CyvoTro.Freedom.ViewModels.Core
{
    public class ViewModelBase : BindableBase, IInitialize, INavigationAware, IDestructible
    {
        private string _title;
        protected INavigationService NavigationService { get; }
        protected ILoggingService Log { get; }
        protected INavigationParameters Parameters { get; set; }
        private string TypeName { get; }
        public string Title
        {
            get => _title;
            set =>SetProperty(ref _title, value);
        }

        public ViewModelBase(INavigationService navigationService
            ,ILoggingService loggingService)
        {
            NavigationService = navigationService;
            Log = loggingService;
            // The command lambdas do not hand the returned tasks back to the command, so any
            // failure shows up only through the logging inside Navigate and NavigateBack.
            NavigateCommand = new DelegateCommand<string>(async s => await Navigate(s));
            BackCommand = new DelegateCommand(async () => await NavigateBack());
            // GetType gives the runtime subclass, so a derived FooViewModel logs 'FooViewModel',
            // not 'ViewModelBase'.
            TypeName = GetType().Name;
            Log.Debug($"Created instance of ViewModel '{TypeName}'");
        }

        public virtual void Initialize(INavigationParameters parameters)
        {
            Parameters = parameters;
            Log.Debug($"Initialized ViewModel '{TypeName}'");
        }

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
            Parameters = parameters;
            Log.Debug($"Navigated from ViewModel '{TypeName}'");
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
            var path = NavigationService.GetNavigationUriPath();
            // The stack is logged unless the path is exactly "/MenuPage".
            if(path != "/MenuPage") Log.Debug($"Navigation Stack: {path}");
            Parameters = parameters;
            // The task is discarded, so the following debug line is written before the async work
            // finishes, and exceptions from an override are not observed here.
            _ = OnNavigatedToAsync(parameters);
            Log.Debug($"Navigated to ViewModel '{TypeName}'");
        }
        /// <summary>
        /// Override to run async work after arriving on a page; the base version starts no work.
        /// </summary>
        protected virtual Task OnNavigatedToAsync(INavigationParameters parameters) => null;

        public virtual void Destroy()
        {
            Log.Debug($"Destroyed ViewModel '{TypeName}'");
        }

        public virtual async Task NavigateBack(Prism.Navigation.NavigationParameters parameters = null)
        {
            if (MainThread.IsMainThread)
            {
                try
                {
                    var result = await NavigationService.GoBackAsync(parameters);
                    // A failed result that carries no exception is not logged on this path, unlike
                    // in Navigate.
                    if (!result.Success
                        && result.Exception != null)
                    {
                        Log.Error($"Problem navigating back: {result.Exception.Message}", result.Exception);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Problem navigating back: {e.Message}", e);
                }
            }
            else
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        var result = await NavigationService.GoBackAsync(parameters);
                    if (!result.Success
                        && result.Exception != null) Log.Error($"Problem navigating back: {result.Exception.Message}", result.Exception);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Problem navigating back: {e.Message}", e);
                    }
                });
            }
        }

        public async Task Navigate(string path, Prism.Navigation.NavigationParameters parameters = null)
        {
            // Appends the suffix when missing: "Settings" becomes "SettingsPage", while
            // "SettingsPage" is left as is.
            if (!path.EndsWith("Page", StringComparison.CurrentCulture))
                path += "Page";
            try
            {
                INavigationResult result = null;
                if (MainThread.IsMainThread)
                {
                   result = await NavigationService.NavigateAsync(path, parameters);
                } else {
                    // The lambda assigns the captured result, and awaiting InvokeOnMainThreadAsync
                    // ensures the assignment has happened before the checks below.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        result = await NavigationService.NavigateAsync(path, parameters);
                    });
                }
                    
                // A failure that carries an exception logs its message; a failure without one gets
                // a generic message.
                if (!result.Success && result.Exception != null)
                    Log.Error($"Navigation to {path} failed! {result.Exception?.Message}", result.Exception);
                else if (!result.Success)
                    Log.Error($"Navigation to {path} failed for an unknown reason");
            }
            catch (Exception e)
            {
                Log.Error($"Navigation to {path} failed! {e.Message}", e);
            }
        }

        public DelegateCommand<string> NavigateCommand { get; }
        /// <summary>
        /// Virtual so a subclass can supply its own back behaviour.
        /// </summary>
        public virtual ICommand BackCommand { get; }
    }
}
