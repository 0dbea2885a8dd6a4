// Stands in for Prism.Forms' PrismApplicationBase: start-up order, container, modules, view-model wiring.
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism
{
    /// <summary>
    /// On construction: view models are resolved from the container (a page's view model gets a navigation
    /// service of its own page), then the platform's RegisterTypes, RegisterTypes, ConfigureModuleCatalog,
    /// InitializeModules and OnInitialized run in that order.
    /// </summary>
    public abstract class PrismApplicationBase : Application
    {
        private readonly IPlatformInitializer _platformInitializer;
        private readonly HashSet<Type> _initializedModules = new HashSet<Type>();
        private IContainerExtension _containerExtension;
        private IModuleCatalog _moduleCatalog;

        protected PrismApplicationBase(IPlatformInitializer platformInitializer = null)
        {
            _platformInitializer = platformInitializer;
            ConfigureViewModelLocator();
            Initialize();
            OnInitialized();
        }

        public IContainerProvider Container => _containerExtension;

        protected INavigationService NavigationService { get; set; }

        protected virtual void ConfigureViewModelLocator()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory((view, type) => view is Page page
                ? Container.Resolve(type, (typeof(INavigationService), CreateNavigationService(page)))
                : Container.Resolve(type));
        }

        protected virtual void Initialize()
        {
            _containerExtension = CreateContainerExtension();
            RegisterRequiredTypes(_containerExtension);
            _platformInitializer?.RegisterTypes(_containerExtension);
            RegisterTypes(_containerExtension);
            _moduleCatalog = Container.Resolve<IModuleCatalog>();
            ConfigureModuleCatalog(_moduleCatalog);
            NavigationService = CreateNavigationService(null);
            InitializeModules();
        }

        protected abstract IContainerExtension CreateContainerExtension();

        protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterInstance(typeof(IModuleCatalog), new ModuleCatalog());
            containerRegistry.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
            containerRegistry.Register(typeof(INavigationService), typeof(PageNavigationService));
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        /// <summary>Creates each catalogued module not yet loaded and calls its RegisterTypes, then OnInitialized.</summary>
        protected virtual void InitializeModules()
        {
            foreach (var moduleType in _moduleCatalog.Modules.Where(_initializedModules.Add).ToList())
            {
                var module = (IModule)_containerExtension.Resolve(moduleType);
                module.RegisterTypes(_containerExtension);
                module.OnInitialized(_containerExtension);
            }
        }

        protected abstract void OnInitialized();

        /// <summary>A navigation service that navigates from <paramref name="page"/> (from the app's current page when null).</summary>
        protected INavigationService CreateNavigationService(Page page)
        {
            var navigationService = Container.Resolve<INavigationService>();
            if (navigationService is IPageAware pageAware)
            {
                pageAware.Page = page;
            }
            return navigationService;
        }
    }
}
