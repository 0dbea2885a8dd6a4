/*
 * Builds, in code, the view tree for a "SubREN" section: a title row above a stack holding a
 * filter row, a picker row and a quick-pick grid. Every bound control resolves its path against a
 * binding context that the root grid copies from its nearest StackLayout ancestor, so text,
 * selection and commands all come from that ancestor's context. Two static helpers supply the
 * quick-pick buttons and a style trigger that turns a button gray while it is disabled, which
 * happens when its bound command reports it cannot execute.
 */
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    public partial class LocationDescriptionEditor : ContentView
    {
        private sealed partial class SubRenTemplate
        {
            internal object LoadDataTemplate()
            {
                var root = new Grid();
                // The relative source copies the BindingContext of the closest StackLayout above
                // this grid in the visual tree, and children inherit it, so paths such as
                // SubRenFilter and SelectedSubRen resolve against that ancestor's context rather
                // than whatever context the template host would otherwise give.
                root.SetBinding(BindableObject.BindingContextProperty,
                    new Binding("BindingContext",
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StackLayout))));
                // Row 0 sizes to the title label, and row 1 takes all remaining height for the
                // content stack.
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

                var subRenLabel = new Label
                {
                    Text = "SubREN",
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                // No row is set, so the title stays in the default row 0.
                root.Children.Add(subRenLabel);

                var content = new StackLayout();
                Grid.SetRow(content, 1);

                var filterGrid = new Grid();
                // The filter label and New button size to their content, and the entry in the
                // middle column takes whatever width is left between them.
                filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var filterLabel = new Label
                {
                    Text = "Filter",
                    VerticalOptions = LayoutOptions.Center
                };
                // Column defaults to 0, placing the label before the entry.
                filterGrid.Children.Add(filterLabel);

                var filterEntry = new RadEntry
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(2, 0),
                    FontSize = 14,
                    MinimumWidthRequest = 50
                };
                Grid.SetColumn(filterEntry, 1);
                filterEntry.SetBinding(RadEntry.TextProperty, new Binding("SubRenFilter"));
                filterGrid.Children.Add(filterEntry);

                var newButton = new Button
                {
                    Text = "New",
                    WidthRequest = 60
                };
                Grid.SetColumn(newButton, 2);
                newButton.SetBinding(Button.CommandProperty, new Binding("NewSubRenCommand"));
                // Each button gets its own trigger instance from the factory instead of sharing
                // one object.
                newButton.Triggers.Add(CreateDisabledTrigger());
                filterGrid.Children.Add(newButton);

                content.Children.Add(filterGrid);

                var selectGrid = new Grid();
                selectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                selectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var selectLabel = new Label
                {
                    Text = "Select",
                    VerticalOptions = LayoutOptions.Center
                };
                selectGrid.Children.Add(selectLabel);

                var subRenPicker = new Picker
                {
                    HorizontalOptions = LayoutOptions.Fill
                };
                Grid.SetColumn(subRenPicker, 1);
                subRenPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("SubRensFilteredSource"));
                // TwoWay lets a choice in the picker write SelectedSubRen back to the context,
                // while a change made on the context still updates the picker.
                subRenPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedSubRen", BindingMode.TwoWay));
                selectGrid.Children.Add(subRenPicker);

                content.Children.Add(selectGrid);

                // This forms a 2x2 grid: the label takes cell (0,0) by default, and the three
                // buttons fill (0,1), (1,0) and (1,1) in that order.
                var quickPickGrid = new Grid();
                quickPickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                quickPickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                quickPickGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                quickPickGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

                var quickPickLabel = new Label
                {
                    Text = "Quick Pick",
                    VerticalOptions = LayoutOptions.Center
                };
                quickPickGrid.Children.Add(quickPickLabel);

                quickPickGrid.Children.Add(CreateQuickPickButton(0, 1, "SubRenQp1", "SubRenQp1Command"));
                quickPickGrid.Children.Add(CreateQuickPickButton(1, 0, "SubRenQp2", "SubRenQp2Command"));
                quickPickGrid.Children.Add(CreateQuickPickButton(1, 1, "SubRenQp3", "SubRenQp3Command"));

                content.Children.Add(quickPickGrid);

                root.Children.Add(content);
                return root;
            }

            /// <summary>
            /// Row and column are the button's Grid cell, and textPath and commandPath are binding
            /// paths resolved against the inherited context, so both the caption and the action of
            /// each quick pick come from that context.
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
                button.Triggers.Add(CreateDisabledTrigger());
                return button;
            }

            /// <summary>
            /// While IsEnabled is false the setter applies a gray background, and once the button
            /// is enabled again the trigger's setter is withdrawn and the previous background
            /// returns.
            /// </summary>
            private static Trigger CreateDisabledTrigger()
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
                return trigger;
            }
        }
    }
}
