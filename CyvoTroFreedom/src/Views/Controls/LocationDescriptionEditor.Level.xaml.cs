/*
 * Builds a level picker in code: a two-row grid with a "Level" caption above a vertical stack
 * holding a Top button, a row of step buttons around a numeric entry, and a Ground button. Every
 * button sends its CommandParameter string to IncrementLevelCommand on the grid's binding context,
 * which is borrowed from the nearest ancestor StackLayout. The entry's text and the two buttons'
 * toggle states are bound to that same context.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Cyvotro.Common;
using CyvoTro.Freedom.ViewModels;
using Prism.Commands;
using Telerik.XamarinForms.Input;


namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
    {
        private static View CreateLevelView()
        {
            var levelGrid = new Grid();
            // Takes the BindingContext of the nearest StackLayout ancestor, so every relative
            // binding below resolves against that ancestor's context.
            levelGrid.SetBinding(BindingContextProperty, new Binding("BindingContext", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StackLayout))));
            // The auto-sized first row holds the caption, and the star row gives the remaining
            // height to the controls.
            levelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            levelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            levelGrid.Children.Add(new Label
            {
                Text = "Level",
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center
            });

            var levelStack = new StackLayout { VerticalOptions = LayoutOptions.Center };
            Grid.SetRow(levelStack, 1);

            var topButton = new BinaryStateButton { CornerRadius = 15, WidthRequest = 100, Text = "Top", CommandParameter = "Top" };
            // The command receives either a word ("Top", "Ground") or a signed number as text, so
            // both kinds arrive as strings.
            topButton.SetBinding(Button.CommandProperty, new Binding("IncrementLevelCommand"));
            topButton.SetBinding(BinaryStateButton.ToggledProperty, new Binding("TopButtonToggled"));
            levelStack.Children.Add(topButton);

            var stepStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            stepStack.Children.Add(CreateStepButton("-5", "-5"));
            stepStack.Children.Add(CreateStepButton("-1", "-1"));

            var levelEntry = new RadEntry();
            levelEntry.SetValue(RadEntry.KeyboardProperty, Keyboard.Numeric);
            // Two-way binding sends typed text to Level and shows any change the command makes to
            // it.
            levelEntry.SetBinding(RadEntry.TextProperty, new Binding("Level", BindingMode.TwoWay));
            levelEntry.HorizontalOptions = LayoutOptions.Start;
            levelEntry.VerticalOptions = LayoutOptions.Center;
            levelEntry.SetValue(RadEntry.HorizontalTextAlignmentProperty, TextAlignment.Center);
            levelEntry.SetValue(RadEntry.PaddingProperty, new Thickness(2, 0));
            levelEntry.SetValue(RadEntry.FontSizeProperty, 14d);
            levelEntry.MinimumWidthRequest = 50;
            // The fixed 50-unit width together with Start alignment keeps the entry from
            // stretching between the step buttons.
            levelEntry.WidthRequest = 50;
            stepStack.Children.Add(levelEntry);

            stepStack.Children.Add(CreateStepButton("+1", "1"));
            stepStack.Children.Add(CreateStepButton("+5", "5"));
            levelStack.Children.Add(stepStack);

            var groundButton = new BinaryStateButton { CornerRadius = 15, WidthRequest = 100, Text = "Ground", CommandParameter = "Ground" };
            groundButton.SetBinding(Button.CommandProperty, new Binding("IncrementLevelCommand"));
            groundButton.SetBinding(BinaryStateButton.ToggledProperty, new Binding("GroundButtonToggled"));
            levelStack.Children.Add(groundButton);

            levelGrid.Children.Add(levelStack);
            return levelGrid;
        }

        /// <summary>
        /// Creates plain Buttons with no toggle state; the label and parameter differ only in sign,
        /// so "+1" sends "1".
        /// </summary>
        private static Button CreateStepButton(string text, string parameter)
        {
            var button = new Button { Text = text, CommandParameter = parameter };
            button.SetBinding(Button.CommandProperty, new Binding("IncrementLevelCommand"));
            return button;
        }
    }
}
