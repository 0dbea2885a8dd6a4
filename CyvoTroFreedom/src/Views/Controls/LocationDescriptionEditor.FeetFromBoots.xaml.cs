/*
 * Builds the "Feet from Boots" editor view: a centered label in an auto-height top row and, below
 * it, a horizontal row of four step buttons around a numeric entry. The entry binds two-way to
 * Boots, and each button binds to IncrementBootsCommand with its step as a string parameter.
 */
using System.Linq;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
    {
        internal static View CreateFeetFromBootsTemplate()
        {
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            // The grid takes its BindingContext from the nearest ancestor StackLayout, so every
            // binding below resolves against that object.
            grid.SetBinding(BindableObject.BindingContextProperty,
                new Binding("BindingContext", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StackLayout))));

            var label = new Label
            {
                Text = "Feet from Boots",
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            grid.Children.Add(label);

            var stack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            // Row 1 is the star-sized row; the label stays in row 0 by default.
            Grid.SetRow(stack, 1);

            // The order of adds sets the left-to-right order: -5, -1, entry, +1, +5.
            stack.Children.Add(CreateBootsButton("-5", "-5"));
            stack.Children.Add(CreateBootsButton("-1", "-1"));

            var entry = new RadEntry
            {
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(2, 0),
                FontSize = 14,
                MinimumWidthRequest = 50,
                WidthRequest = 50
            };
            // Two-way, so typed text is written back to Boots.
            entry.SetBinding(RadEntry.TextProperty, new Binding("Boots", BindingMode.TwoWay));
            stack.Children.Add(entry);

            // The label shows "+1", but the command receives "1", without the sign.
            stack.Children.Add(CreateBootsButton("+1", "1"));
            stack.Children.Add(CreateBootsButton("+5", "5"));

            grid.Children.Add(stack);
            return grid;
        }

        private static Button CreateBootsButton(string text, string parameter)
        {
            var button = new Button
            {
                Text = text,
                CommandParameter = parameter
            };
            // Resolved against the button's inherited context, which is the grid's.
            button.SetBinding(Button.CommandProperty, new Binding("IncrementBootsCommand"));
            return button;
        }
    }
}
