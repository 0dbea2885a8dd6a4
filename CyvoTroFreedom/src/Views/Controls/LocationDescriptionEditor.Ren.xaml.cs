/*
 * Builds a layout in code for editing one value of a location description: a centred title, a
 * filter row, a selection row and a grid of quick-pick buttons. LoadRenTemplate assembles the
 * tree, and CreateQuickPickButton and AddDisabledTrigger configure its buttons. Every binding uses
 * a path relative to one shared binding context taken from an enclosing StackLayout. Through that
 * context, the filter text, the picker's item source and selection, and the commands of the New
 * and quick-pick buttons all reach the same object.
 */
using Prism.Common;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
    {
        private static View LoadRenTemplate()
        {
            var root = new Grid();
            // The root copies the BindingContext of its nearest StackLayout ancestor, and its
            // children inherit it, so every path below resolves against that object; outside a
            // StackLayout these bindings find no source.
            root.SetBinding(BindableObject.BindingContextProperty,
                new Binding("BindingContext", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StackLayout))));
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            root.Children.Add(new Label
            {
                Text = "REN",
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center
            });

            var body = new StackLayout();
            // The body sits in the star-height row, so it gets all the height left after the
            // auto-sized title row.
            Grid.SetRow(body, 1);

            var filterGrid = new Grid();
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // The filter entry takes the star column, so it absorbs the width left between the
            // label and the fixed 60-unit New button.
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            filterGrid.Children.Add(new Label
            {
                Text = "Filter",
                VerticalOptions = LayoutOptions.Center
            });

            var filterEntry = new RadEntry
            {
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Thickness(2d, 0d),
                FontSize = 14d,
                MinimumWidthRequest = 50d
            };
            Grid.SetColumn(filterEntry, 1);
            filterEntry.SetBinding(RadEntry.TextProperty, new Binding("RenFilter"));
            filterGrid.Children.Add(filterEntry);

            var newButton = new Button
            {
                Text = "New",
                WidthRequest = 60d
            };
            Grid.SetColumn(newButton, 2);
            newButton.SetBinding(Button.CommandProperty, new Binding("NewRenCommand"));
            AddDisabledTrigger(newButton);
            filterGrid.Children.Add(newButton);

            body.Children.Add(filterGrid);

            var selectGrid = new Grid();
            selectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            selectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            selectGrid.Children.Add(new Label
            {
                Text = "Select",
                VerticalOptions = LayoutOptions.Center
            });

            var renPicker = new Picker
            {
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(renPicker, 1);
            renPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("RensFilteredSource"));
            // TwoWay makes a pick in the list write back to SelectedRen, and a change to
            // SelectedRen in the context update the picker.
            renPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedRen", BindingMode.TwoWay));
            selectGrid.Children.Add(renPicker);

            body.Children.Add(selectGrid);

            var quickPickGrid = new Grid();
            quickPickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            quickPickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            quickPickGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            quickPickGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // The label is given no row or column, so it lands in cell (0,0), the one cell the
            // three quick-pick buttons leave free.
            quickPickGrid.Children.Add(new Label
            {
                Text = "Quick Pick",
                VerticalOptions = LayoutOptions.Center
            });

            // The arguments are row first, then column: these three calls fill cells (0,1), (1,0)
            // and (1,1) of the 2x2 grid.
            quickPickGrid.Children.Add(CreateQuickPickButton(0, 1, "RenQp1", "RenQp1Command"));
            quickPickGrid.Children.Add(CreateQuickPickButton(1, 0, "RenQp2", "RenQp2Command"));
            quickPickGrid.Children.Add(CreateQuickPickButton(1, 1, "RenQp3", "RenQp3Command"));

            body.Children.Add(quickPickGrid);

            root.Children.Add(body);
            return root;
        }

        /// <summary>
        /// Sets the button's grid cell and binds its text and command to the given paths on the
        /// inherited context. The command's CanExecute then drives IsEnabled, which the gray
        /// trigger reacts to.
        /// </summary>
        private static Button CreateQuickPickButton(int row, int column, string textPath, string commandPath)
        {
            var button = new Button
            {
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetRow(button, row);
            Grid.SetColumn(button, column);
            button.SetBinding(Button.TextProperty, new Binding(textPath));
            button.SetBinding(Button.CommandProperty, new Binding(commandPath));
            AddDisabledTrigger(button);
            return button;
        }

        /// <summary>
        /// The trigger applies its gray background only while IsEnabled is false. When the button
        /// is enabled again, the trigger reverts it to its previous background.
        /// </summary>
        private static void AddDisabledTrigger(Button button)
        {
            var trigger = new Trigger(typeof(Button))
            {
                Property = VisualElement.IsEnabledProperty,
                Value = false
            };
            trigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = Color.Gray
            });
            button.Triggers.Add(trigger);
        }
    }
}
