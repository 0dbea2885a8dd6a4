/*
 * Builds the location description editor in code: a text editor, a list of seven description
 * templates (one column on phones, two elsewhere) and a Cancel and Save button row.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.Input;
using Telerik.XamarinForms.DataControls;
using Telerik.XamarinForms.DataControls.ListView;
using Prism.Mvvm;
using CyvoTro.Freedom.Views.Converters;
using CyvoTro.Freedom;
using CyvoTro.Freedom.Models;



namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
	{
        /// <summary>
        /// Holds the editor, the scrolling list and the buttons, and becomes Content.
        /// </summary>
        private StackLayout RootView;

        /// <summary>
        /// Builds the view in code. The editor and the Save parameter both bind
        /// LocationDescriptionString, and each button hides while its command is null.
        /// </summary>
        private void InitializeComponent()
        {
            var isNullConverter = new IsNullConverter();

            var pageResources = new ResourceDictionary();
            pageResources.Add("IsNullConverter", isNullConverter);

            var entryStyle = new Style(typeof(RadEntry)) { ApplyToDerivedTypes = true };
            entryStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 32d });
            var entryBorder = new Telerik.XamarinForms.Input.BorderStyle();
            entryBorder.SetValue(Telerik.XamarinForms.Input.BorderStyle.BorderColorProperty, Color.Gray);
            entryBorder.SetValue(Telerik.XamarinForms.Input.BorderStyle.BorderThicknessProperty, new Thickness(1d));
            entryStyle.Setters.Add(new Setter { Property = RadEntry.BorderStyleProperty, Value = entryBorder });
            entryStyle.Setters.Add(new Setter { Property = RadEntry.TextColorProperty, Value = Color.Black });
            pageResources.Add(entryStyle);

            ViewModelLocator.SetAutowireViewModel(this, true);
            Resources = pageResources;

            RootView = new StackLayout();

            var descriptionEditor = new Xamarin.Forms.Editor
            {
                Margin = new Thickness(5d, 5d, 5d, 0d),
                Keyboard = Keyboard.Plain,
                MinimumHeightRequest = 35d,
                HeightRequest = 65d,
                FontSize = 16d
            };
            descriptionEditor.SetBinding(Xamarin.Forms.Editor.TextProperty, new Binding("LocationDescriptionString", BindingMode.TwoWay));
            descriptionEditor.Focused += Entry_OnFocused;
            RootView.Children.Add(descriptionEditor);

            var listResources = new ResourceDictionary();

            var baseButtonStyle = new Style(typeof(Button)) { ApplyToDerivedTypes = true };
            baseButtonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 15 });
            baseButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 35d });
            baseButtonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
            baseButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.CadetBlue });
            baseButtonStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 45d });
            baseButtonStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
            baseButtonStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            baseButtonStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(-2d, 0d) });
            baseButtonStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(0d) });
            listResources.Add("BaseButtonStyle", baseButtonStyle);

            listResources.Add(new Style(typeof(Button)) { BasedOn = baseButtonStyle, ApplyToDerivedTypes = true });

            var toggleButtonStyle = new Style(typeof(BinaryStateButton)) { BasedOn = baseButtonStyle, ApplyToDerivedTypes = true };
            toggleButtonStyle.Setters.Add(new Setter { Property = BinaryStateButton.ToggleStateBackgroundColorProperty, Value = Color.Coral });
            listResources.Add(toggleButtonStyle);

            var labelStyle = new Style(typeof(Label)) { ApplyToDerivedTypes = true };
            labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            labelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
            listResources.Add(labelStyle);

            var descriptionList = new RadListView { BackgroundColor = Color.LightGray };
            descriptionList.Resources = listResources;

            var descriptionTemplates = new List<ControlTemplate>
            {
                new ControlTemplate(CreateLevelView),
                new ControlTemplate(CreateFeetFromBootsTemplate),
                new ControlTemplate(CreateRenRelationalView),
                new ControlTemplate(LoadRenTemplate),
                new ControlTemplate(typeof(SubRenRelationalView)),
                new ControlTemplate(new SubRenTemplate().LoadDataTemplate),
                new ControlTemplate(new UniquifierTemplate().LoadDataTemplate)
            };
            descriptionList.ItemsSource = descriptionTemplates;
            descriptionList.ItemTemplate = CreateItemTemplate();
            descriptionList.LayoutDefinition = new OnIdiom<ListViewLayoutBase>
            {
                Phone = new ListViewLinearLayout { VerticalItemSpacing = 1d },
                Default = new ListViewGridLayout { HorizontalItemSpacing = 1d, SpanCount = 2, VerticalItemSpacing = 1d }
            };

            var listScroller = new ScrollView { Content = descriptionList };
            RootView.Children.Add(listScroller);

            var buttonGrid = new Grid { MinimumHeightRequest = 35d };
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cancelButton = new Button { Text = "Cancel", HeightRequest = 35d, FontSize = 16d, Padding = new Thickness(0d) };
            Grid.SetColumn(cancelButton, 0);
            cancelButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));
            var cancelTrigger = new DataTrigger(typeof(Button))
            {
                Binding = new Binding("CancelCommand", converter: isNullConverter),
                Value = "True"
            };
            cancelTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            cancelButton.Triggers.Add(cancelTrigger);
            buttonGrid.Children.Add(cancelButton);

            var saveButton = new Button { Text = "Save", HeightRequest = 35d, FontSize = 16d, Padding = new Thickness(0d) };
            Grid.SetColumn(saveButton, 1);
            saveButton.SetBinding(Button.CommandProperty, new Binding("DoneCommand"));
            saveButton.SetBinding(Button.CommandParameterProperty, new Binding("LocationDescriptionString"));
            var saveTrigger = new DataTrigger(typeof(Button))
            {
                Binding = new Binding("DoneCommand", converter: isNullConverter),
                Value = "True"
            };
            saveTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            saveButton.Triggers.Add(saveTrigger);
            buttonGrid.Children.Add(saveButton);

            RootView.Children.Add(buttonGrid);

            Content = RootView;
        }
    }
}
