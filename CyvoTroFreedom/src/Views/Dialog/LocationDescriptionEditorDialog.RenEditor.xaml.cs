/*
 * Builds the ren section of the location description editor in code instead of XAML, as a vertical
 * stack of rows of buttons, entries and a list. Every control binds by property-name string to
 * LocationDescriptionEditorDialogViewModel members, so state and actions live in the view model
 * and resolve against whatever BindingContext the controls inherit. CreateRenEditorLayout
 * assembles the rows, and three static helpers build the repeated direction, quick-phrase and
 * increment buttons.
 */
using CyvoTro.Freedom.ViewModels.Dialog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    /// <summary>
    /// Creates and controls the form that handles creating new rens
    /// </summary>
    public partial class LocationDescriptionEditorDialog : Xamarin.Forms.Frame
    {
        /// <summary>
        /// Returns a new view tree on each call, stacking the rows top to bottom in the order they
        /// are added at the end.
        /// </summary>
        private View CreateRenEditorLayout()
        {
            // The five ren direction buttons share RenRelationalCommand. Each sends its own
            // parameter ("Below", "SW", "S", "SE", "Side") so the command can tell them apart.
            // Below and Side have fixed text, while the three compass buttons take their text from
            // the label properties.
            var renDirections = new StackLayout { Orientation = StackOrientation.Horizontal };
            renDirections.Children.Add(CreateRelationalButton("Below", null, "Below",
                nameof(LocationDescriptionEditorDialogViewModel.RenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.RenBelowToggled)));
            renDirections.Children.Add(CreateRelationalButton(null,
                nameof(LocationDescriptionEditorDialogViewModel.RenSwLabel), "SW",
                nameof(LocationDescriptionEditorDialogViewModel.RenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.RenSwToggled)));
            renDirections.Children.Add(CreateRelationalButton(null,
                nameof(LocationDescriptionEditorDialogViewModel.RenSLabel), "S",
                nameof(LocationDescriptionEditorDialogViewModel.RenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.RenSToggled)));
            renDirections.Children.Add(CreateRelationalButton(null,
                nameof(LocationDescriptionEditorDialogViewModel.RenSeLabel), "SE",
                nameof(LocationDescriptionEditorDialogViewModel.RenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.RenSeToggled)));
            renDirections.Children.Add(CreateRelationalButton("Side", null, "Side",
                nameof(LocationDescriptionEditorDialogViewModel.RenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.RenSideToggled)));

            // TwoWay, so typing updates RenFilter and changes made by the view model show up in
            // the entry.
            var renFilterEntry = new Entry();
            renFilterEntry.SetBinding(Entry.TextProperty, nameof(LocationDescriptionEditorDialogViewModel.RenFilter), BindingMode.TwoWay);

            var newRenButton = new Button { Text = "New" };
            newRenButton.SetBinding(Button.CommandProperty, nameof(LocationDescriptionEditorDialogViewModel.NewRenCommand));

            var rensList = new ListView();
            // The list shows RensFilteredSource. The TwoWay selection lets both the user and the
            // view model set SelectedRen.
            rensList.SetBinding(ListView.ItemsSourceProperty, nameof(LocationDescriptionEditorDialogViewModel.RensFilteredSource));
            rensList.SetBinding(ListView.SelectedItemProperty, nameof(LocationDescriptionEditorDialogViewModel.SelectedRen), BindingMode.TwoWay);

            var quickPhrases = new StackLayout { Orientation = StackOrientation.Horizontal };
            quickPhrases.Children.Add(CreateQuickPhraseButton(
                nameof(LocationDescriptionEditorDialogViewModel.RenQp1),
                nameof(LocationDescriptionEditorDialogViewModel.RenQp1Command)));
            quickPhrases.Children.Add(CreateQuickPhraseButton(
                nameof(LocationDescriptionEditorDialogViewModel.RenQp2),
                nameof(LocationDescriptionEditorDialogViewModel.RenQp2Command)));
            quickPhrases.Children.Add(CreateQuickPhraseButton(
                nameof(LocationDescriptionEditorDialogViewModel.RenQp3),
                nameof(LocationDescriptionEditorDialogViewModel.RenQp3Command)));

            // This row reads -10, -1, entry, 1, 10. The four buttons step SubRenFeetFrom through
            // one shared command, and the entry allows direct numeric input.
            var subRenFeet = new StackLayout { Orientation = StackOrientation.Horizontal };
            subRenFeet.Children.Add(CreateIncrementButton("-10"));
            subRenFeet.Children.Add(CreateIncrementButton("-1"));
            var subRenFeetEntry = new Entry { Keyboard = Keyboard.Numeric };
            subRenFeetEntry.SetBinding(Entry.TextProperty, nameof(LocationDescriptionEditorDialogViewModel.SubRenFeetFrom), BindingMode.TwoWay);
            subRenFeet.Children.Add(subRenFeetEntry);
            subRenFeet.Children.Add(CreateIncrementButton("1"));
            subRenFeet.Children.Add(CreateIncrementButton("10"));

            var subRenDirections = new StackLayout { Orientation = StackOrientation.Horizontal };
            subRenDirections.Children.Add(CreateRelationalButton(null,
                nameof(LocationDescriptionEditorDialogViewModel.SubRenNwLabel), "NW",
                nameof(LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.SubRenNwToggled)));
            subRenDirections.Children.Add(CreateRelationalButton(null,
                nameof(LocationDescriptionEditorDialogViewModel.SubRenNLabel), "N",
                nameof(LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.SubRenNToggled)));
            subRenDirections.Children.Add(CreateRelationalButton(null,
                nameof(LocationDescriptionEditorDialogViewModel.SubRenNeLabel), "NE",
                nameof(LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand),
                nameof(LocationDescriptionEditorDialogViewModel.SubRenNeToggled)));
            // This button has no text and no CommandParameter, so SubRenRelationalCommand runs
            // with a null parameter, unlike the NW/N/NE buttons beside it.
            var nextSubRenButton = new Button();
            nextSubRenButton.SetBinding(Button.CommandProperty, nameof(LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand));
            subRenDirections.Children.Add(nextSubRenButton);

            var layout = new StackLayout();
            layout.Children.Add(renDirections);
            layout.Children.Add(renFilterEntry);
            layout.Children.Add(newRenButton);
            layout.Children.Add(rensList);
            layout.Children.Add(quickPhrases);
            layout.Children.Add(subRenFeet);
            layout.Children.Add(subRenDirections);
            return layout;
        }

        /// <summary>
        /// When labelPath is null the fixed text is kept. Otherwise the Text binding replaces it,
        /// so compass buttons pass null text. For example, passing "SW" with the label path
        /// RenSwLabel gives a button captioned by RenSwLabel that sends "SW" to the command.
        /// </summary>
        private static Button CreateRelationalButton(string text, string labelPath, string parameter, string commandPath, string toggledPath)
        {
            var button = new Button { Text = text, CommandParameter = parameter };
            if (labelPath != null)
                button.SetBinding(Button.TextProperty, labelPath);
            button.SetBinding(Button.CommandProperty, commandPath);

            // While the toggled property is true the background becomes Color.Accent. When it
            // turns false, the trigger restores the previous background, so no explicit reset is
            // needed.
            var toggledTrigger = new DataTrigger(typeof(Button)) { Binding = new Binding(toggledPath), Value = true };
            toggledTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Accent });
            button.Triggers.Add(toggledTrigger);
            return button;
        }

        /// <summary>
        /// Caption and action come from paired view model members, such as RenQp1 and
        /// RenQp1Command, so each quick phrase is set by the view model.
        /// </summary>
        private static Button CreateQuickPhraseButton(string textPath, string commandPath)
        {
            var button = new Button();
            button.SetBinding(Button.TextProperty, textPath, BindingMode.TwoWay);
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }

        /// <summary>
        /// The amount string serves as both caption and parameter. For example, the "-10" button
        /// sends the string "-10" to IncrementSubRenFeetFromCommand, which receives the text
        /// itself, not a number.
        /// </summary>
        private static Button CreateIncrementButton(string amount)
        {
            var button = new Button { Text = amount, CommandParameter = amount };
            button.SetBinding(Button.CommandProperty, nameof(LocationDescriptionEditorDialogViewModel.IncrementSubRenFeetFromCommand));
            return button;
        }
    }
}
