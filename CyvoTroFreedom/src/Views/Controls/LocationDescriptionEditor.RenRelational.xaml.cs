/*
 * Builds in code the "REN Relational" panel of the location description editor. It has a title, a
 * row of increment buttons around a numeric feet entry, and a grid of direction toggles. Every
 * control binds by property path to a BindingContext copied from the nearest ancestor StackLayout.
 * That view model supplies the feet value, the increment and direction commands, the toggle states
 * and most direction labels. All increment buttons share one command and differ only by their
 * string parameter; all direction buttons share another command and pass their direction name.
 */
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
    {
        /// <summary>
        /// Returns a three-row grid: the title in row 0, the feet editor in row 1 and the direction
        /// grid in row 2, which takes the remaining height.
        /// </summary>
        private static View CreateRenRelationalView()
        {
            var root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            // Each path below, such as RenFeetFrom or RenRelationalCommand, resolves against this
            // context, so the panel only works when hosted inside a StackLayout whose
            // BindingContext exposes those members.
            root.SetBinding(BindableObject.BindingContextProperty,
                new Binding("BindingContext", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StackLayout))));

            root.Children.Add(new Label
            {
                Text = "REN Relational",
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center
            });

            var feetFromPanel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            // The title label sets no row, so it sits in row 0 and this panel goes under it.
            Grid.SetRow(feetFromPanel, 1);

            // The parameter is passed to the command as a string, for example "-5", so the command
            // receives text rather than a number.
            feetFromPanel.Children.Add(CreateIncrementButton("-5", "-5"));
            feetFromPanel.Children.Add(CreateIncrementButton("-1", "-1"));

            var feetFromEntry = new RadEntry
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
            // The binding is two-way, so typed digits go back to RenFeetFrom and changes made by
            // the increment command show up in the entry.
            feetFromEntry.SetBinding(RadEntry.TextProperty, "RenFeetFrom", BindingMode.TwoWay);
            feetFromPanel.Children.Add(feetFromEntry);

            feetFromPanel.Children.Add(CreateIncrementButton("+1", "1"));
            feetFromPanel.Children.Add(CreateIncrementButton("+5", "5"));
            root.Children.Add(feetFromPanel);

            // Columns 0 to 2 form a compass laid out as NW N NE / W _ E / SW S SE, with cell (1,1)
            // left empty as its centre; column 3 holds Above, Below and Side.
            var directionGrid = new Grid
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
                }
            };
            Grid.SetRow(directionGrid, 2);

            // NW is the only direction created with highlightToggled false, so it keeps the
            // default toggled background instead of Coral.
            var northWestButton = CreateDirectionButton(0, 0, 60, "NW", "RenNwToggled", false);
            northWestButton.SetBinding(Button.TextProperty, "RenNwLabel");
            // While RenSideToggled matches the value "True", NW's font drops to 12, which appears
            // to give room to the bound RenNwLabel text in that state.
            var sideFontTrigger = new DataTrigger(typeof(BinaryStateButton))
            {
                Binding = new Binding("RenSideToggled"),
                Value = "True"
            };
            sideFontTrigger.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 12d });
            northWestButton.Triggers.Add(sideFontTrigger);
            directionGrid.Children.Add(northWestButton);

            var northButton = CreateDirectionButton(0, 1, 49, "N", "RenNToggled", true);
            northButton.SetBinding(Button.TextProperty, "RenNLabel");
            directionGrid.Children.Add(northButton);

            var northEastButton = CreateDirectionButton(0, 2, 60, "NE", "RenNeToggled", true);
            northEastButton.SetBinding(Button.TextProperty, "RenNeLabel");
            directionGrid.Children.Add(northEastButton);

            // Above, Below and Side have fixed text instead of a bound label and are wider, at 88
            // units against 60 for corners and 49 for N and S.
            var aboveButton = CreateDirectionButton(0, 3, 88, "Above", "RenAboveToggled", true);
            aboveButton.Text = "Above";
            directionGrid.Children.Add(aboveButton);

            var westButton = CreateDirectionButton(1, 0, 60, "W", "RenWToggled", true);
            westButton.SetBinding(Button.TextProperty, "RenWLabel");
            directionGrid.Children.Add(westButton);

            var eastButton = CreateDirectionButton(1, 2, 60, "E", "RenEToggled", true);
            eastButton.SetBinding(Button.TextProperty, "RenELabel");
            directionGrid.Children.Add(eastButton);

            var belowButton = CreateDirectionButton(1, 3, 88, "Below", "RenBelowToggled", true);
            belowButton.Text = "Below";
            directionGrid.Children.Add(belowButton);

            var southWestButton = CreateDirectionButton(2, 0, 60, "SW", "RenSwToggled", true);
            southWestButton.SetBinding(Button.TextProperty, "RenSwLabel");
            directionGrid.Children.Add(southWestButton);

            var southButton = CreateDirectionButton(2, 1, 49, "S", "RenSToggled", true);
            southButton.SetBinding(Button.TextProperty, "RenSLabel");
            directionGrid.Children.Add(southButton);

            var southEastButton = CreateDirectionButton(2, 2, 60, "SE", "RenSeToggled", true);
            southEastButton.SetBinding(Button.TextProperty, "RenSeLabel");
            directionGrid.Children.Add(southEastButton);

            var sideButton = CreateDirectionButton(2, 3, 88, "Side", "RenSideToggled", true);
            sideButton.Text = "Side";
            directionGrid.Children.Add(sideButton);

            root.Children.Add(directionGrid);
            return root;
        }

        /// <summary>
        /// Every increment button binds to IncrementRenFeetFromCommand; only the parameter tells
        /// the command by how much to change the feet value.
        /// </summary>
        private static Button CreateIncrementButton(string text, string parameter)
        {
            var button = new Button { Text = text, CommandParameter = parameter };
            button.SetBinding(Button.CommandProperty, "IncrementRenFeetFromCommand");
            return button;
        }

        /// <summary>
        /// Places the button in the given cell and binds its Command to the shared
        /// RenRelationalCommand, with the direction name as the parameter. Its Toggled state is
        /// bound to toggledPath, so the view model decides which directions show as on.
        /// </summary>
        private static BinaryStateButton CreateDirectionButton(int row, int column, double width, string parameter, string toggledPath, bool highlightToggled)
        {
            var button = new BinaryStateButton
            {
                WidthRequest = width,
                CornerRadius = 15,
                CommandParameter = parameter
            };
            Grid.SetRow(button, row);
            Grid.SetColumn(button, column);
            button.SetBinding(Button.CommandProperty, "RenRelationalCommand");
            // When highlightToggled is false, ToggleStateBackgroundColor is left at whatever
            // BinaryStateButton defines.
            if (highlightToggled)
                button.SetValue(BinaryStateButton.ToggleStateBackgroundColorProperty, Color.Coral);
            button.SetBinding(BinaryStateButton.ToggledProperty, toggledPath);
            return button;
        }
    }
}
