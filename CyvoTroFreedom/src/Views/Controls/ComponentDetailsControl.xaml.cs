/*
 * Shows one component's details as a tab view plus a map, with the bindable properties forwarding
 * their values into the view model taken from the XAML BindingContext. Setting Component hands it
 * to the view model and then rebuilds the dynamic tabs from its ComponentPropertyTabs, while the
 * Image, History and Navigation tabs stay in place. The view model's PropertyChanged drives two
 * things: CarriedEdits is copied back out to the control, and once coordinates exist a single pin
 * is placed on the map. Tab selection is published through SelectedTab and can be set from outside
 * by header text, and the view model can ask for a tab to be re-laid-out through RefreshTabUi.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Controls;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;
using IComponent = CyvoTro.Freedom.Data.Models.IComponent;

namespace CyvoTro.Freedom.Views.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComponentDetailsControl : ContentView
    {
        public static readonly BindableProperty ComponentProperty = BindableProperty.Create(
            propertyName: "Component",
            returnType: typeof(IComponent),
            declaringType: typeof(ComponentDetailsControl),
            defaultValue: default(IComponent),
            propertyChanged: OnComponentChanged);
        private readonly ComponentDetailsControlViewModel _viewModel;
        /// <summary>
        /// Headers that GenerateTabs never removes, even when the view model has no tab with that
        /// header; they are matched against TabViewItem.HeaderText by string equality.
        /// </summary>
        private readonly string[] _staticTabs = new string[]
        {
            AppResources.Image,
            AppResources.History,
            AppResources.Navigation
        };

        public IComponent Component
        {
            get => (IComponent)GetValue(ComponentProperty);
            set => SetValue(ComponentProperty, value);
        }

        public static readonly BindableProperty IsEditProperty = BindableProperty.Create(
            propertyName: "IsEdit",
            returnType: typeof(bool),
            declaringType: typeof(ComponentDetailsControl),
            defaultValue: default(bool),
            propertyChanged: OnIsEditChanged);

        public bool IsEdit
        {
            get => (bool)GetValue(IsEditProperty);
            set => SetValue(IsEditProperty, value);
        }

        public static readonly BindableProperty CanCarryEditProperty = BindableProperty.Create(
            propertyName: "CanCarryEdit",
            returnType: typeof(bool),
            declaringType: typeof(ComponentDetailsControl),
            defaultValue: default(bool),
            propertyChanged: OnCanCarryEditChanged);

        public bool CanCarryEdit
        {
            get => (bool)GetValue(CanCarryEditProperty);
            set => SetValue(CanCarryEditProperty, value);
        }

        public static readonly BindableProperty AllowLocationDescriptionEditorProperty = BindableProperty.Create(
            propertyName: "AllowLocationDescriptionEditor",
            returnType: typeof(bool),
            declaringType: typeof(ComponentDetailsControl),
            defaultValue: default(bool),
            propertyChanged: OnAllowLocationDescriptionEditorChanged);

        public bool AllowLocationDescriptionEditor
        {
            get => (bool)GetValue(AllowLocationDescriptionEditorProperty);
            set => SetValue(AllowLocationDescriptionEditorProperty, value);
        }

        /// <summary>
        /// Has no propertyChanged callback, so values set from outside never reach the view model;
        /// the value only flows outward, copied in the constructor's handler when the view model
        /// raises CarriedEdits.
        /// </summary>
        public static readonly BindableProperty CarriedEditsProperty = BindableProperty.Create(
            propertyName: "CarriedEdits",
            returnType: typeof(Dictionary<ComponentDefinitionProperty, string>),
            declaringType: typeof(ComponentDetailsControl),
            defaultValue: default(Dictionary<ComponentDefinitionProperty, string>));

        public Dictionary<ComponentDefinitionProperty, string> CarriedEdits
        {
            get => (Dictionary<ComponentDefinitionProperty, string>)GetValue(CarriedEditsProperty);
            set => SetValue(CarriedEditsProperty, value);
        }

        public static readonly BindableProperty SelectedTabProperty = BindableProperty.Create(
            propertyName: "SelectedTab",
            returnType: typeof(string),
            declaringType: typeof(ComponentDetailsControl),
            defaultValue: default(string),
            propertyChanged: OnSelectedTabChanged);

        public string SelectedTab
        {
            get => (string)GetValue(SelectedTabProperty);
            set => SetValue(SelectedTabProperty, value);
        }

        public ComponentDetailsControl()
        {
            InitializeComponent();
            // After InitializeComponent the BindingContext must be a
            // ComponentDetailsControlViewModel: another type makes this cast throw, and null makes
            // the next line throw.
            _viewModel = (ComponentDetailsControlViewModel)BindingContext;
            _viewModel.RefreshTabUi = RefreshTabUi;
            map.UiSettings.CompassEnabled = true;
            map.UiSettings.MyLocationButtonEnabled = true;
            map.MyLocationEnabled = true;
            // Captured by the handler below and shared by every later coordinate change for the
            // life of the control, so only the first pin placement zooms the map.
            var mapMoved = false;
            _viewModel.PropertyChanged += (sender, args) =>
            {
                const string hasCoordinates = nameof(_viewModel.HasCoordinates);
                const string carriedEdits = nameof(_viewModel.CarriedEdits);
                if (args.PropertyName == carriedEdits)
                    CarriedEdits = _viewModel.CarriedEdits;
                // Reacts only while HasCoordinates is true; Latitude and Longitude are then cast
                // to double for the pin position, and Tag and ComponentId label and tag the pin.
                if (args.PropertyName == hasCoordinates && _viewModel.HasCoordinates)
                    Dispatcher.BeginInvokeOnMainThread(() =>
                    {
                        var component = new Pin
                        {
                            Type = PinType.Place,
                            Label = _viewModel.Tag,
                            Position = new Position((double)_viewModel.Latitude, (double)_viewModel.Longitude),
                            Tag = _viewModel.ComponentId,
                            IsVisible = true
                        };
                        // Clearing first leaves exactly one pin, the current component.
                        map.Pins.Clear();
                        map.Pins.Add(component);
                        // The first placement jumps to a 100 m radius around the pin; later ones
                        // only recenter and keep map.CameraPosition.Zoom, so a zoom the user chose
                        // survives coordinate updates.
                        if (!mapMoved)
                        {
                            mapMoved = true;
                            map.MoveToRegion(MapSpan.FromCenterAndRadius(component.Position, Distance.FromMeters(100)), false);
                        }
                        else
                        {
                            map.MoveCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(component.Position, map.CameraPosition.Zoom)));
                        }
                    });
            };
        }

        private static void OnComponentChanged(BindableObject bindable, object oldObjValue, object newObjValue)
        {
            var control = (ComponentDetailsControl)bindable;
            var newValue = (IComponent)newObjValue;
            // GenerateTabs reads _viewModel.ComponentPropertyTabs, so it must run after the view
            // model has received the new component; a null component is passed on unchanged.
            control._viewModel.SetComponent(newValue);
            control.GenerateTabs();
        }

        private static void OnIsEditChanged(BindableObject bindable, object oldObjValue, object newObjValue)
        {
            var control = (ComponentDetailsControl)bindable;
            var newValue = (bool)newObjValue;
            control._viewModel.IsEdit = newValue;
        }

        private static void OnCanCarryEditChanged(BindableObject bindable, object oldObjValue, object newObjValue)
        {
            var control = (ComponentDetailsControl)bindable;
            var newValue = (bool)newObjValue;
            control._viewModel.CanCarryEdit = newValue;
        }

        private static void OnAllowLocationDescriptionEditorChanged(BindableObject bindable, object oldObjValue, object newObjValue)
        {
            var control = (ComponentDetailsControl)bindable;
            var newValue = (bool)newObjValue;
            control._viewModel.AllowLocationDescriptionEditor = newValue;
        }

        private static void OnSelectedTabChanged(BindableObject bindable, object oldObjValue, object newObjValue)
        {
            var oldValue = (string)oldObjValue;
            var newValue = (string)newObjValue;
            // First below throws if no tab has the new header, including when it is null.
            if (oldValue == newValue)
                return;
            var control = (ComponentDetailsControl)bindable;
            control.PropertiesTabView.SelectedItem =
                control.PropertiesTabView.Items.First(t => t.HeaderText == newValue);
        }

        /// <summary>
        /// Works in two passes: add tabs for headers not yet present, then drop tabs that are
        /// neither in the view model nor static. Each new tab is inserted at index 0, so view model
        /// tabs A then B end up as B, A ahead of any existing items. A tab whose header already
        /// exists keeps its existing list view and BindingContext. Returns without changes when
        /// ComponentPropertyTabs is null.
        /// </summary>
        private void GenerateTabs()
        {
            var tabs = _viewModel.ComponentPropertyTabs;
            if (tabs == null)
                return;
            foreach (var componentPropertyTabViewModel in tabs)
            {
                if (PropertiesTabView.Items.All(i => i.HeaderText != componentPropertyTabViewModel.Header))
                {
                    var tabItem = new TabViewItem
                    {
                        HeaderText = componentPropertyTabViewModel.Header
                    };
                    var listView = new ComponentDetailsPropertyListView
                    {
                        BindingContext = componentPropertyTabViewModel
                    };
                    tabItem.Content = listView;
                    PropertiesTabView.Items.Insert(0, tabItem);
                }
            }

            // Iterates a snapshot because items are removed inside the loop; unsubscribing before
            // resubscribing keeps at most one handler per tab across repeated calls.
            foreach (var tabViewItem in PropertiesTabView.Items.ToArray())
            {
                tabViewItem.PropertyChanged -= TabViewItemOnPropertyChanged;
                if (tabs.All(t => t.Header != tabViewItem.HeaderText) && !_staticTabs.Contains(tabViewItem.HeaderText))
                    PropertiesTabView.Items.Remove(tabViewItem);
                else
                    tabViewItem.PropertyChanged += TabViewItemOnPropertyChanged;
            }

            // Selects the first item, which is the last inserted tab when any were added; throws
            // if the tab view has no items.
            PropertiesTabView.SelectedItem = PropertiesTabView.Items.First();
        }

        /// <summary>
        /// Runs for any property change of a subscribed tab, so a selected tab can set SelectedTab
        /// more than once; equal values are ignored by OnSelectedTabChanged.
        /// </summary>
        private void TabViewItemOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var tab = (TabViewItem)sender;
            if (tab.IsSelected)
                SelectedTab = tab.HeaderText;
            // Content swiping is off exactly while the Navigation tab is selected and back on when
            // it is deselected.
            if (tab.HeaderText == AppResources.Navigation && e.PropertyName == nameof(TabViewItem.IsSelected))
                PropertiesTabView.IsContentSwipingEnabled = !tab.IsSelected;
        }

        /// <summary>
        /// Finds the tab whose list view has this tab view model as BindingContext, by reference;
        /// First throws if none matches.
        /// </summary>
        private void RefreshTabUi(ComponentDetailsPropertyTabViewModel tab)
        {
            var listView = PropertiesTabView.Items.First(t => t.Content is ComponentDetailsPropertyListView li && li.BindingContext == tab);
            var content = listView.Content;
            // Detaching and reattaching the same content makes the tab view lay it out again
            // without building a new list view.
            listView.Content = null;
            listView.Content = content;
        }
    }
}
