using CyvoTro.Freedom.ViewModels;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComponentDetailsPage : ContentPage
    {
        private ComponentDetailsPageViewModel _componentDetailsPageViewModel;

        public ComponentDetailsPage()
        {
            InitializeComponent();
            // BindingContext is expected to be set by the compiled XAML during
            // InitializeComponent; if it is not a ComponentDetailsPageViewModel, the subscription
            // on the next line throws.
            _componentDetailsPageViewModel = BindingContext as ComponentDetailsPageViewModel;
            _componentDetailsPageViewModel.PropertyChanged += _componentDetailsPageViewModel_PropertyChanged;
        }

        private void _componentDetailsPageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //If on load finished and no inspections are assigned, change to option inspection required for action
            if (e.PropertyName == nameof(_componentDetailsPageViewModel.IsLoading))
            {
                if (!_componentDetailsPageViewModel.IsLoading)
                {
                    // Property changes can be raised from a background load, so tab selection is
                    // marshalled to the UI thread.
                    RunOnMain(() =>
                    {
                        // M21 wins whenever it has a reason, and is also the fallback when neither
                        // method has one, so the AVO tab opens only when AvoWhy is set and M21Why
                        // is null.
                        if (_componentDetailsPageViewModel.M21Why != null ||
                        _componentDetailsPageViewModel.AvoWhy == null)
                        {
                            //Default to M21 NEW method and on load of component. This will default to M21 or AVO if an inspection is already in process of being performed
                            InspectionTabView.SelectedItem = M21InspectionTab;
                        }
                        else
                        {
                            //Default to AVO METHOD Only and on load of component.
                            InspectionTabView.SelectedItem = AvoInspectionTab;
                        }
                    });
                }
            }
            //If last inspection was deleted and inspection was required for action then open the tab for M21 inspection
            else if (e.PropertyName == nameof(_componentDetailsPageViewModel.PreviousAvoResult))
            {
                // The M21 tab is reselected only when that method is required and no earlier M21
                // result remains.
                if (_componentDetailsPageViewModel.M21Why != null && //This tab is enabled already
                    _componentDetailsPageViewModel.Component.LastM21Inspection == null) //No previous1 insp result (this occurs on deleting the first VOC in sample)
                {
                    RunOnMain(() =>
                    {
                        InspectionTabView.SelectedItem = M21InspectionTab; //default to tab for m21 method
                    });
                }
            }
            //If last inspection was deleted and avo inspection was required for action then open the tab for avo inspection
            else if (e.PropertyName == nameof(_componentDetailsPageViewModel.SampleTime))
            {
                if (_componentDetailsPageViewModel.AvoWhy != null && //This tab is enabled already
                _componentDetailsPageViewModel.Component.LastAvoInspection == null) //No previous1 insp result (this occurs on deleting the first VOC in sample)
                {
                    RunOnMain(() =>
                    {
                        InspectionTabView.SelectedItem = AvoInspectionTab; //default to tab for avo method
                    });
                }
            }
        }

        private void RunOnMain(Action a)
        {
            // When already on the main thread, the action runs at once instead of being queued.
            if(Device.IsInvokeRequired)
                Device.BeginInvokeOnMainThread(a);
            else
                a();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!(BindingContext is ComponentDetailsPageViewModel))
            {
                return;
            }
            // Only the field is replaced; the PropertyChanged handler stays attached to the view
            // model taken in the constructor.
            _componentDetailsPageViewModel = (ComponentDetailsPageViewModel)BindingContext;
        }

        protected override bool OnBackButtonPressed()
        {
            _componentDetailsPageViewModel.MainPageNavigate();
            // Returning true cancels the default back navigation, so the view model's navigation
            // is the only one that happens.
            return true;
        }
    }
}
