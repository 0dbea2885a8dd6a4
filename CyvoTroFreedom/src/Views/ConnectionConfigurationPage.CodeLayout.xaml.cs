/*
 * Builds the connection settings page in code as a scrolling stack of controls bound by name to
 * ConnectionConfigurationPageViewModel properties, with triggers hiding or disabling controls
 * while a boolean property is true.
 */
using System;
using CyvoTro.Freedom.ViewModels;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionConfigurationPage : ContentPage
    {
        RadCheckBox CloudCheckbox;

        public ConnectionConfigurationPage()
        {
            InitializeComponent();
        }

        void InitializeComponent()
        {
            var signInButton = new Button { Text = "Sign in with Microsoft" };
            signInButton.Triggers.Add(When(typeof(Button), nameof(ConnectionConfigurationPageViewModel.IsMsalBusy), IsEnabledProperty, false));
            signInButton.SetBinding(Button.CommandProperty, nameof(ConnectionConfigurationPageViewModel.MsalSignInCommand));
            signInButton.Triggers.Add(When(typeof(Button), nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft), IsVisibleProperty, false));

            var signedInLabel = new Label { Text = "Signed in as" };
            signedInLabel.SetBinding(IsVisibleProperty, nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft));

            var microsoftUserLabel = new Label { FontAttributes = FontAttributes.Bold };
            microsoftUserLabel.SetBinding(IsVisibleProperty, nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft));
            microsoftUserLabel.SetBinding(Label.TextProperty, "MicrosoftAuthenticationResult.Username");

            var signOutButton = new Button { Text = "Sign out" };
            signOutButton.SetBinding(IsVisibleProperty, nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft));
            signOutButton.Triggers.Add(When(typeof(Button), nameof(ConnectionConfigurationPageViewModel.IsMsalBusy), IsEnabledProperty, false));
            signOutButton.SetBinding(Button.CommandProperty, nameof(ConnectionConfigurationPageViewModel.MsalSignOutCommand));

            var userNameLabel = new Label { Text = "User name" };
            userNameLabel.Triggers.Add(When(typeof(Label), nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft), IsVisibleProperty, false));

            var userNameEntry = new Entry { Placeholder = "User name" };
            userNameEntry.Triggers.Add(When(typeof(Entry), nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft), IsVisibleProperty, false));
            userNameEntry.SetBinding(Entry.TextProperty, nameof(ConnectionConfigurationPageViewModel.UserName), BindingMode.TwoWay);

            var passwordLabel = new Label { Text = "Password" };
            passwordLabel.Triggers.Add(When(typeof(Label), nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft), IsVisibleProperty, false));

            var passwordEntry = new Entry { Placeholder = "Password", IsPassword = true, HorizontalOptions = LayoutOptions.FillAndExpand };
            passwordEntry.Triggers.Add(When(typeof(Entry), nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft), IsVisibleProperty, false));
            passwordEntry.Triggers.Add(When(typeof(Entry), nameof(ConnectionConfigurationPageViewModel.PasswordVisible), Entry.IsPasswordProperty, false));
            passwordEntry.SetBinding(Entry.TextProperty, nameof(ConnectionConfigurationPageViewModel.Password), BindingMode.TwoWay);

            var showPasswordButton = new Button { Text = "Show" };
            showPasswordButton.Triggers.Add(When(typeof(Button), nameof(ConnectionConfigurationPageViewModel.SignedInWithMicrosoft), IsVisibleProperty, false));
            showPasswordButton.SetBinding(Button.CommandProperty, nameof(ConnectionConfigurationPageViewModel.ShowPasswordCommand));

            var connectionNameEntry = new Entry { Placeholder = "Connection name" };
            connectionNameEntry.SetBinding(Entry.TextProperty, nameof(ConnectionConfigurationPageViewModel.ConnectionName), BindingMode.TwoWay);

            CloudCheckbox = new RadCheckBox { VerticalOptions = LayoutOptions.Center };
            CloudCheckbox.SetBinding(RadCheckBox.IsCheckedProperty, nameof(ConnectionConfigurationPageViewModel.ChateauCloud), BindingMode.TwoWay);

            var serviceUrlLabel = new Label { Text = "Service URL" };
            serviceUrlLabel.Triggers.Add(When(typeof(Label), nameof(ConnectionConfigurationPageViewModel.ChateauCloud), IsVisibleProperty, false));

            var serviceUrlEntry = new Entry { Placeholder = "Service URL", Keyboard = Keyboard.Url };
            serviceUrlEntry.SetBinding(Entry.TextProperty, nameof(ConnectionConfigurationPageViewModel.FreedomServiceUrl), BindingMode.TwoWay);
            serviceUrlEntry.Triggers.Add(When(typeof(Entry), nameof(ConnectionConfigurationPageViewModel.ChateauCloud), IsVisibleProperty, false));

            var busyIndicator = new ActivityIndicator();
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ConnectionConfigurationPageViewModel.IsBusy));
            busyIndicator.SetBinding(IsVisibleProperty, nameof(ConnectionConfigurationPageViewModel.IsBusy));

            var messageLabel = new Label { HorizontalTextAlignment = TextAlignment.Center };
            messageLabel.SetBinding(Label.TextProperty, nameof(ConnectionConfigurationPageViewModel.Message));

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = 20,
                    Spacing = 10,
                    Children =
                    {
                        signInButton,
                        signedInLabel,
                        microsoftUserLabel,
                        signOutButton,
                        userNameLabel,
                        userNameEntry,
                        passwordLabel,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { passwordEntry, showPasswordButton }
                        },
                        new Label { Text = "Connection name" },
                        connectionNameEntry,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                CloudCheckbox,
                                new Label { Text = "Cloud", VerticalOptions = LayoutOptions.Center }
                            }
                        },
                        serviceUrlLabel,
                        serviceUrlEntry,
                        busyIndicator,
                        messageLabel
                    }
                }
            };
        }

        static DataTrigger When(Type targetType, string path, BindableProperty property, object value)
        {
            // Fires only while the bound property equals true. For example, IsMsalBusy true sets
            // IsEnabled to false, and the setting reverts once it turns false.
            var trigger = new DataTrigger(targetType) { Binding = new Binding(path), Value = true };
            trigger.Setters.Add(new Setter { Property = property, Value = value });
            return trigger;
        }
    }
}
