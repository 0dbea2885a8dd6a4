// Stands in for Prism's ViewModelLocationProvider: finds a view's view model type and creates it.
using System;
using System.Collections.Generic;

namespace Prism.Mvvm
{
    /// <summary>Maps views to view models: explicit registrations first, else the naming convention
    /// (Ns.Views.[Sub.]X -> Ns.ViewModels.[Sub.]XViewModel, or XViewModel for a view named XView).</summary>
    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<string, Type> _registrations = new Dictionary<string, Type>();
        private static Func<object, Type, object> _factory = (view, type) => Activator.CreateInstance(type);

        /// <summary>Sets how view models are created (the application resolves them from its container).</summary>
        public static void SetDefaultViewModelFactory(Func<object, Type, object> factory)
        {
            _factory = factory;
        }

        public static void Register<TView, TViewModel>()
        {
            Register(typeof(TView).ToString(), typeof(TViewModel));
        }

        public static void Register(string viewTypeName, Type viewModelType)
        {
            lock (_registrations)
            {
                _registrations[viewTypeName] = viewModelType;
            }
        }

        /// <summary>Creates the view model of <paramref name="view"/> and hands it to <paramref name="setDataContext"/>;
        /// does nothing when no view model type is found.</summary>
        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContext)
        {
            var viewModelType = GetViewModelType(view.GetType());
            if (viewModelType != null)
            {
                setDataContext(view, _factory(view, viewModelType));
            }
        }

        private static Type GetViewModelType(Type viewType)
        {
            lock (_registrations)
            {
                if (_registrations.TryGetValue(viewType.ToString(), out var registered))
                {
                    return registered;
                }
            }
            var viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            var suffix = viewName.EndsWith("View") ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewName + suffix);
        }
    }
}
