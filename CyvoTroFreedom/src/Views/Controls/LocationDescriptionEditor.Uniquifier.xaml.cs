/*
 * Builds, in code, the visual tree for the uniquifier editor: a centered title, a row with -1/+1
 * step buttons around a toggle button, and a grid of position toggle buttons. Every button routes
 * its action through one of two bound commands, either IncrementUniquifierCommand or
 * UniquifierCommand, and passes a string parameter identifying itself. All bindings resolve
 * against the BindingContext taken from the nearest ancestor StackLayout. Each button's toggled
 * state is bound to its own property, so the view model drives which buttons appear selected.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
    {
        private sealed partial class UniquifierTemplate
        {
            internal object LoadDataTemplate()
            {
                // Rows 0 and 1 size to their content, and row 2 takes the remaining height for the
                // position grid.
                var root = new Grid
                {
                    RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Star }
                        }
                };
                // Bind the root's BindingContext to that of the nearest StackLayout above it, so
                // every relative path below resolves against that ancestor's context.
                root.SetBinding(BindableObject.BindingContextProperty,
                    new Binding("BindingContext", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StackLayout))));

                // Not given a row, so the title lands in row 0.
                root.Children.Add(new Label { Text = "Uniquifier", HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center });

                // The parameter is the string "-1", not a number, and is sent to the same command
                // as the +1 button.
                var decrementButton = new Button { Text = "-1", CommandParameter = "-1" };
                decrementButton.SetBinding(Button.CommandProperty, new Binding("IncrementUniquifierCommand"));

                // The toggle button sends "Num" to UniquifierCommand, the same command the
                // position buttons use.
                var fromButton = new BinaryStateButton { CornerRadius = 15, WidthRequest = 152, CommandParameter = "Num" };
                fromButton.SetBinding(Button.TextProperty, new Binding("UniquifierFromButtonText"));
                fromButton.SetBinding(Button.CommandProperty, new Binding("UniquifierCommand"));
                fromButton.SetBinding(BinaryStateButton.ToggledProperty, new Binding("UniquifierFromToggled"));

                var incrementButton = new Button { Text = "+1", CommandParameter = "1" };
                incrementButton.SetBinding(Button.CommandProperty, new Binding("IncrementUniquifierCommand"));

                var inner = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Children = { decrementButton, fromButton, incrementButton }
                };
                Grid.SetRow(inner, 1);
                root.Children.Add(inner);

                // Nine toggles in a compass-like layout: L/N/R across the top, W and E beside an
                // empty centre cell, and S below. Top/Middle/Bottom sit in the fourth column,
                // which takes the spare width.
                var positions = new Grid
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    RowDefinitions =
                        {
                            new RowDefinition(),
                            new RowDefinition(),
                            new RowDefinition()
                        },
                    ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Star }
                        },
                    Children =
                        {
                            CreatePositionButton(0, 0, "L", "UniquifierLToggled"),
                            CreatePositionButton(0, 1, "N", "UniquifierNToggled"),
                            CreatePositionButton(0, 2, "R", "UniquifierRToggled"),
                            CreatePositionButton(0, 3, "Top", "UniquifierTopToggled", 100),
                            CreatePositionButton(1, 0, "W", "UniquifierWToggled"),
                            CreatePositionButton(1, 2, "E", "UniquifierEToggled"),
                            CreatePositionButton(1, 3, "Middle", "UniquifierMiddleToggled", 100),
                            CreatePositionButton(2, 1, "S", "UniquifierSToggled"),
                            CreatePositionButton(2, 3, "Bottom", "UniquifierBottomToggled", 100)
                        }
                };
                Grid.SetRow(positions, 2);
                root.Children.Add(positions);

                return root;
            }

            /// <summary>
            /// The label text doubles as the command parameter, so pressing "W" sends "W" to
            /// UniquifierCommand.
            /// </summary>
            private static BinaryStateButton CreatePositionButton(int row, int column, string text, string toggledPath, double? widthRequest = null)
            {
                var button = new BinaryStateButton { CornerRadius = 15, Text = text, CommandParameter = text };
                // Only the Top/Middle/Bottom buttons pass a width (100); the compass buttons keep
                // their default size.
                if (widthRequest.HasValue)
                    button.WidthRequest = widthRequest.Value;
                Grid.SetRow(button, row);
                Grid.SetColumn(button, column);
                button.SetBinding(Button.CommandProperty, new Binding("UniquifierCommand"));
                // Coral is the background used for the toggled state.
                button.SetValue(BinaryStateButton.ToggleStateBackgroundColorProperty, Color.Coral);
                // Each button's toggled state comes from its own property, e.g.
                // "UniquifierWToggled" for W.
                button.SetBinding(BinaryStateButton.ToggledProperty, new Binding(toggledPath));
                return button;
            }
        }
    }
}
