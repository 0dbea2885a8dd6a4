/*
 * Builds the location-description part of an editor dialog in code. It is made of a two-way text
 * entry, three numeric stepper rows and a grid of direction toggles, all bound by property name to
 * LocationDescriptionEditorDialogViewModel. No binding names a source, so each one resolves
 * against the BindingContext the views inherit. AddStepper and CreateToggleButton both build on
 * CreateCommandButton, which binds a button's Command and fixes its CommandParameter as a string.
 * The view model's commands therefore receive step amounts or direction keys as text.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyvoTro.Freedom.ViewModels.Dialog;

namespace CyvoTro.Freedom.Views.Dialog
{
    public partial class LocationDescriptionEditorDialog : Frame
    {
        /// <summary>
        /// Returns a vertical StackLayout. It must be placed where the view model is the binding
        /// context, because every binding here is by path only.
        /// </summary>
        private View CreateLocationDescriptionSection()
        {
            var section = new StackLayout();

            var descriptionEntry = new Entry();
            descriptionEntry.SetBinding(Entry.TextProperty, nameof(LocationDescriptionEditorDialogViewModel.LocationDescriptionString), BindingMode.TwoWay);
            section.Children.Add(descriptionEntry);

            var levelRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Top and Ground share IncrementLevelCommand with the stepper next to them but pass
            // "Top" or "Ground" instead of a number. That one command therefore gets both named
            // and numeric parameters.
            levelRow.Children.Add(CreateToggleButton("Top", null, nameof(LocationDescriptionEditorDialogViewModel.IncrementLevelCommand), "Top", nameof(LocationDescriptionEditorDialogViewModel.TopButtonToggled)));
            AddStepper(levelRow, nameof(LocationDescriptionEditorDialogViewModel.IncrementLevelCommand), nameof(LocationDescriptionEditorDialogViewModel.Level));
            levelRow.Children.Add(CreateToggleButton("Ground", null, nameof(LocationDescriptionEditorDialogViewModel.IncrementLevelCommand), "Ground", nameof(LocationDescriptionEditorDialogViewModel.GroundButtonToggled)));
            section.Children.Add(levelRow);

            var bootsRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            AddStepper(bootsRow, nameof(LocationDescriptionEditorDialogViewModel.IncrementBootsCommand), nameof(LocationDescriptionEditorDialogViewModel.Boots));
            section.Children.Add(bootsRow);

            var feetFromRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            AddStepper(feetFromRow, nameof(LocationDescriptionEditorDialogViewModel.IncrementRenFeetFromCommand), nameof(LocationDescriptionEditorDialogViewModel.RenFeetFrom));
            section.Children.Add(feetFromRow);

            var relationalGrid = new Grid();
            const string relationalCommand = nameof(LocationDescriptionEditorDialogViewModel.RenRelationalCommand);
            // Grid children are added at column, row. Row 0 holds NW, N and NE, and row 1 holds W,
            // Above and E, which puts Above in the middle cell. All six send their key to the same
            // relational command.
            relationalGrid.Children.Add(CreateToggleButton(null, nameof(LocationDescriptionEditorDialogViewModel.RenNwLabel), relationalCommand, "NW", nameof(LocationDescriptionEditorDialogViewModel.RenNwToggled)), 0, 0);
            relationalGrid.Children.Add(CreateToggleButton(null, nameof(LocationDescriptionEditorDialogViewModel.RenNLabel), relationalCommand, "N", nameof(LocationDescriptionEditorDialogViewModel.RenNToggled)), 1, 0);
            relationalGrid.Children.Add(CreateToggleButton(null, nameof(LocationDescriptionEditorDialogViewModel.RenNeLabel), relationalCommand, "NE", nameof(LocationDescriptionEditorDialogViewModel.RenNeToggled)), 2, 0);
            // Above has fixed text, while the compass buttons take their labels from view-model
            // properties.
            relationalGrid.Children.Add(CreateToggleButton("Above", null, relationalCommand, "Above", nameof(LocationDescriptionEditorDialogViewModel.RenAboveToggled)), 1, 1);
            relationalGrid.Children.Add(CreateToggleButton(null, nameof(LocationDescriptionEditorDialogViewModel.RenWLabel), relationalCommand, "W", nameof(LocationDescriptionEditorDialogViewModel.RenWToggled)), 0, 1);
            relationalGrid.Children.Add(CreateToggleButton(null, nameof(LocationDescriptionEditorDialogViewModel.RenELabel), relationalCommand, "E", nameof(LocationDescriptionEditorDialogViewModel.RenEToggled)), 2, 1);
            section.Children.Add(relationalGrid);

            return section;
        }

        /// <summary>
        /// Appends -10, -1, the value entry, +1 and +10 in that order. For example, "--" sends the
        /// string "-10" to the command, which has to interpret the text.
        /// </summary>
        private static void AddStepper(StackLayout row, string commandPath, string valuePath)
        {
            row.Children.Add(CreateCommandButton("--", commandPath, "-10"));
            row.Children.Add(CreateCommandButton("-", commandPath, "-1"));

            var valueEntry = new Entry { Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.Center };
            // Two-way, so typed digits go back through the binding's conversion to the value
            // property.
            valueEntry.SetBinding(Entry.TextProperty, valuePath, BindingMode.TwoWay);
            row.Children.Add(valueEntry);

            row.Children.Add(CreateCommandButton("+", commandPath, "1"));
            row.Children.Add(CreateCommandButton("++", commandPath, "10"));
        }

        private static Button CreateCommandButton(string text, string commandPath, string parameter)
        {
            var button = new Button { Text = text, CommandParameter = parameter };
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }

        /// <summary>
        /// The fixed text is used only when textPath is null, since a text binding replaces it.
        /// </summary>
        private static Button CreateToggleButton(string text, string textPath, string commandPath, string parameter, string toggledPath)
        {
            var button = CreateCommandButton(text, commandPath, parameter);
            if (textPath != null)
            {
                button.SetBinding(Button.TextProperty, textPath);
            }

            // When the value at toggledPath equals true, the button gets the accent background and
            // white text. When the value stops matching, the trigger's setters are reverted.
            var toggledTrigger = new DataTrigger(typeof(Button))
            {
                Binding = new Binding(toggledPath),
                Value = true
            };
            toggledTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Accent });
            toggledTrigger.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
            button.Triggers.Add(toggledTrigger);

            return button;
        }
    }
}
