/*
 * Turns taps in a property list into selections on the tab view model that is the binding context.
 * A top-level tap sets the tab's selected property. A sub-item tap finds the property whose
 * sub-properties contain the tapped item and sets that property's selected sub-property. Both
 * handlers do nothing when the binding context is another type.
 */
using System;
using System.Linq;
using CyvoTro.Freedom.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComponentDetailsPropertyListView : ContentView
    {
        public ComponentDetailsPropertyListView()
        {
            InitializeComponent();
        }

        private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            var args = e as TappedEventArgs;

            if (BindingContext is not ComponentDetailsPropertyTabViewModel tabViewModel)
            {
                return;
            }

            // A missing parameter, or one of another type, sets the selection to null and so
            // clears it.
            tabViewModel.SelectedProperty = args?.Parameter as ComponentDetailsPropertyViewModel;
        }

        private void SubTapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            var args = e as TappedEventArgs;

            if (BindingContext is not ComponentDetailsPropertyTabViewModel tabViewModel)
            {
                return;
            }

            // If several properties contain the item, the first one in list order wins.
            var propertyViewModel = tabViewModel.Properties.FirstOrDefault(p => p.SubProperties.Contains(args?.Parameter));

            if (propertyViewModel == null)
            {
                return;
            }

            // The value goes through null first, even when the same sub-property is tapped again.
            if (propertyViewModel.SelectedSubProperty != null)
            {
                propertyViewModel.SelectedSubProperty = null;
            }

            propertyViewModel.SelectedSubProperty = args?.Parameter as ComponentDetailsPropertyViewModel;
        }
    }
}
