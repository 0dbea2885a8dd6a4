/*
 * Wraps an editing view model in a Xamarin.Forms control that a parent page can configure through
 * bindable properties. The constructor takes the view model from the BindingContext the XAML sets
 * up, then pins RootView to it, so inner bindings keep that view model even when a parent assigns
 * its own BindingContext. Each bindable property's change callback forwards the new value into the
 * view model. Source lists are converted to string lists, and commands are passed through as they
 * are. The location description string is the only value that also flows back: the view model's
 * PropertyChanged event writes it to the bindable property, and both directions compare values
 * first so an update does not echo.
 */
using CyvoTro.Freedom.ViewModels.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationDescriptionEditor : ContentView{
        /// <summary>
        /// Captured once in the constructor; every callback below writes to this instance and never
        /// reads the current BindingContext.
        /// </summary>
        readonly LocationDescriptionEditorViewModel _viewModel;

        public LocationDescriptionEditor(){
            InitializeComponent();
            // The XAML must supply a LocationDescriptionEditorViewModel here; any other type makes
            // the cast yield null, and the event subscription two lines down then throws a
            // NullReferenceException.
            _viewModel = BindingContext as LocationDescriptionEditorViewModel;
            // An explicitly set BindingContext on RootView is not replaced by inheritance, so a
            // parent giving this control its own context does not redirect the inner bindings.
            RootView.BindingContext = _viewModel;
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        }

        #region Bindable Properties

        #region Ren Source

        /// <summary>
        /// Each item becomes its ToString text, so the view model receives a List&lt;string&gt;;
        /// for example [1, 2] becomes ["1", "2"]. A null or non-enumerable value gives null.
        /// </summary>
        private static void RenSourceChanged(BindableObject bindable, object oldValue, object newValue){
            ((LocationDescriptionEditor)bindable)._viewModel.RensSource = (newValue as IEnumerable<object>)?.Select(o => o.ToString()).ToList();
        }

        public IEnumerable<object> RensSource{
            get => (IEnumerable<object>)GetValue(RensSourceProperty);
            set => SetValue(RensSourceProperty, value);
        }

        public static readonly BindableProperty RensSourceProperty = BindableProperty.Create(nameof(RensSource), typeof(IEnumerable<object>), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: RenSourceChanged);

        #endregion

        #region SubRen Source

        /// <summary>
        /// Same conversion as for the ren source: items become strings, and null or non-enumerable
        /// input becomes null.
        /// </summary>
        private static void SubRenSourceChanged(BindableObject bindable, object oldValue, object newValue){
            ((LocationDescriptionEditor)bindable)._viewModel.SubRensSource = (newValue as IEnumerable<object>)?.Select(o => o.ToString()).ToList();
        }

        public IEnumerable<object> SubRensSource{
            get => (IEnumerable<object>)GetValue(SubRensSourceProperty);
            set => SetValue(SubRensSourceProperty, value);
        }

        public static readonly BindableProperty SubRensSourceProperty = BindableProperty.Create(nameof(SubRensSource), typeof(IEnumerable<object>), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: SubRenSourceChanged);

        #endregion

        #region New Ren Command

        /// <summary>
        /// A value that is not an ICommand reaches the view model as null; the view model receives
        /// the command itself rather than a copy.
        /// </summary>
        private static void NewRenCommandChanged(BindableObject bindable, object oldValue, object newValue){
            ((LocationDescriptionEditor)bindable)._viewModel.NewRenPassThroughCommand = newValue as ICommand;
        }

        public ICommand NewRenCommand{
            get => (ICommand)GetValue(NewRenCommandProperty);
            set => SetValue(NewRenCommandProperty, value);
        }

        public static readonly BindableProperty NewRenCommandProperty = BindableProperty.Create(nameof(NewRenCommand), typeof(ICommand), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: NewRenCommandChanged);

        #endregion

        #region New SubRen Command

        private static void NewSubRenCommandChanged(BindableObject bindable, object oldValue, object newValue){
            ((LocationDescriptionEditor)bindable)._viewModel.NewSubRenPassThroughCommand = newValue as ICommand;
        }

        public ICommand NewSubRenCommand{
            get => (ICommand)GetValue(NewSubRenCommandProperty);
            set => SetValue(NewSubRenCommandProperty, value);
        }

        public static readonly BindableProperty NewSubRenCommandProperty = BindableProperty.Create(nameof(NewSubRenCommand), typeof(ICommand), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: NewSubRenCommandChanged);

        #endregion

        #region Done Command

        private static void DoneCommandChanged(BindableObject bindable, object oldValue, object newValue){
            ((LocationDescriptionEditor)bindable)._viewModel.DoneCommand = newValue as ICommand;
        }

        public ICommand DoneCommand{
            get => (ICommand)GetValue(DoneCommandProperty);
            set => SetValue(DoneCommandProperty, value);
        }

        public static readonly BindableProperty DoneCommandProperty = BindableProperty.Create(nameof(DoneCommand), typeof(ICommand), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: DoneCommandChanged);

        #endregion

        #region Cancel Command

        private static void CancelCommandChanged(BindableObject bindable, object oldValue, object newValue){
            ((LocationDescriptionEditor)bindable)._viewModel.CancelCommand = newValue as ICommand;
        }

        public ICommand CancelCommand{
            get => (ICommand)GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        public static readonly BindableProperty CancelCommandProperty = BindableProperty.Create(nameof(CancelCommand), typeof(ICommand), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: CancelCommandChanged);

        #endregion

        #region Location Description String

        /// <summary>
        /// Pushes parent changes down; the string conversion turns null into null rather than into
        /// an empty string.
        /// </summary>
        private static void LocationDescriptionStringChanged(BindableObject bindable, object oldValue, object newValue){
            var vm = ((LocationDescriptionEditor)bindable)._viewModel;
            var value = newValue?.ToString();
            // Skipping equal values breaks the round trip: setting the view model raises
            // PropertyChanged, which would otherwise write back into this property again.
            if (vm.LocationDescriptionString != value){
                vm.LocationDescriptionString = value;
            }
        }

        public string LocationDescriptionString{
            get => (string)GetValue(LocationDescriptionStringProperty);
            set => SetValue(LocationDescriptionStringProperty, value);
        }

        /// <summary>
        /// TwoWay by default, so text changed inside the view model reaches the parent's bound
        /// source without the parent asking for it.
        /// </summary>
        public static readonly BindableProperty LocationDescriptionStringProperty = BindableProperty.Create(nameof(LocationDescriptionString), typeof(string), typeof(LocationDescriptionEditor), null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: LocationDescriptionStringChanged);

        #endregion

        /// <summary>
        /// Mirrors the view model's changes up to the bindable property; any other property name
        /// falls through the switch and is ignored.
        /// </summary>
        private void ViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e){
            switch (e.PropertyName){
                // nameof on this control's property yields "LocationDescriptionString", which
                // matches only because the view model's property has the same name.
                case nameof(LocationDescriptionString):
                {
                    var vm = (LocationDescriptionEditorViewModel)sender;
                    // Without this check, the assignment would fire
                    // LocationDescriptionStringChanged, which would then compare again and stop;
                    // the check ends the cycle one step earlier.
                    if (vm.LocationDescriptionString != LocationDescriptionString){
                        LocationDescriptionString = vm.LocationDescriptionString;
                    }
                }
                    break;
            }
        }

        #endregion

        /// <summary>
        /// This reads _viewModel rather than BindingContext, so EditText still runs after a
        /// parent has replaced BindingContext with another type.
        /// </summary>
        private void Entry_OnFocused(object sender, FocusEventArgs e){
            // Runs on every focus event, so EditText is called again each time the entry regains
            // focus, not once per editing session.
            _viewModel?.EditText();
        }
    }
}
