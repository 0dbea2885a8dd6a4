/*
 * Builds one panel of this dialog in code, for filtering, choosing and adjusting a "SubRen" entry,
 * and binds each control by property name to LocationDescriptionEditorDialogViewModel. Two rows of
 * toggle buttons all send to one relational command, told apart only by their command parameter.
 * Below them come a filter entry with a list, three quick-pick entries and a uniquifier row. No
 * binding sets a Source, so the controls resolve against whatever BindingContext the panel
 * inherits, which must expose these properties. Two static helpers repeat the shared toggle-button
 * and entry wiring.
 */
using Prism;
using Prism.Ioc;
using Prism.Modularity;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyvoTro.Freedom.ViewModels.Dialog;

namespace CyvoTro.Freedom.Views.Dialog
{
	public partial class LocationDescriptionEditorDialog : Frame
	{
		/// <summary>
		/// Returns a vertical stack of six rows in a fixed order: two relational rows, the filter
		/// row, the list, the quick picks and the uniquifier row. The caller has to place the
		/// result where the view model is the BindingContext.
		/// </summary>
		private View CreateSubRenLayout ()
		{
			var relationalRow = new StackLayout { Orientation = StackOrientation.Horizontal };
			// W and E take their labels from the view model, while Below has fixed text. Every
			// button in both rows passes its own string to SubRenRelationalCommand, so that
			// command must handle "W", "E", "Below", "SW", "S", "SE" and "Side".
			relationalRow.Children.Add (CreateBoundToggleButton (nameof (LocationDescriptionEditorDialogViewModel.SubRenWLabel), null,
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "W",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenWToggled)));
			relationalRow.Children.Add (CreateBoundToggleButton (nameof (LocationDescriptionEditorDialogViewModel.SubRenELabel), null,
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "E",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenEToggled)));
			relationalRow.Children.Add (CreateBoundToggleButton (null, "Below",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "Below",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenBelowToggled)));

			var lowerRelationalRow = new StackLayout { Orientation = StackOrientation.Horizontal };
			lowerRelationalRow.Children.Add (CreateBoundToggleButton (nameof (LocationDescriptionEditorDialogViewModel.SubRenSwLabel), null,
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "SW",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenSwToggled)));
			lowerRelationalRow.Children.Add (CreateBoundToggleButton (nameof (LocationDescriptionEditorDialogViewModel.SubRenSLabel), null,
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "S",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenSToggled)));
			lowerRelationalRow.Children.Add (CreateBoundToggleButton (nameof (LocationDescriptionEditorDialogViewModel.SubRenSeLabel), null,
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "SE",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenSeToggled)));
			lowerRelationalRow.Children.Add (CreateBoundToggleButton (null, "Side",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenRelationalCommand), "Side",
				nameof (LocationDescriptionEditorDialogViewModel.SubRenSideToggled)));

			var filterEntry = new Entry ();
			// TwoWay pushes each keystroke into SubRenFilter. The list reads
			// SubRensFilteredSource, so the view model does the filtering.
			filterEntry.SetBinding (Entry.TextProperty, nameof (LocationDescriptionEditorDialogViewModel.SubRenFilter), BindingMode.TwoWay);

			var newSubRenButton = new Button { Text = "New" };
			newSubRenButton.SetBinding (Button.CommandProperty, nameof (LocationDescriptionEditorDialogViewModel.NewSubRenCommand));

			var filterRow = new StackLayout { Orientation = StackOrientation.Horizontal };
			filterRow.Children.Add (filterEntry);
			filterRow.Children.Add (newSubRenButton);

			var subRenList = new ListView ();
			subRenList.SetBinding (ListView.ItemsSourceProperty, nameof (LocationDescriptionEditorDialogViewModel.SubRensFilteredSource));
			// TwoWay lets a tap set SelectedSubRen and also lets the view model move the
			// highlighted row.
			subRenList.SetBinding (ListView.SelectedItemProperty, nameof (LocationDescriptionEditorDialogViewModel.SelectedSubRen), BindingMode.TwoWay);

			var quickPickRow = new StackLayout { Orientation = StackOrientation.Horizontal };
			// Each quick-pick entry edits its own text property and runs its own command when the
			// user presses return.
			quickPickRow.Children.Add (CreateQuickPickEntry (nameof (LocationDescriptionEditorDialogViewModel.SubRenQp1),
				nameof (LocationDescriptionEditorDialogViewModel.SubRenQp1Command)));
			quickPickRow.Children.Add (CreateQuickPickEntry (nameof (LocationDescriptionEditorDialogViewModel.SubRenQp2),
				nameof (LocationDescriptionEditorDialogViewModel.SubRenQp2Command)));
			quickPickRow.Children.Add (CreateQuickPickEntry (nameof (LocationDescriptionEditorDialogViewModel.SubRenQp3),
				nameof (LocationDescriptionEditorDialogViewModel.SubRenQp3Command)));

			// Both buttons share IncrementUniquifierCommand and pass the step as the string "-1"
			// or "1", not as a number, so the command has to parse it.
			var decrementButton = new Button { Text = "-", CommandParameter = "-1" };
			decrementButton.SetBinding (Button.CommandProperty, nameof (LocationDescriptionEditorDialogViewModel.IncrementUniquifierCommand));

			var incrementButton = new Button { Text = "+", CommandParameter = "1" };
			incrementButton.SetBinding (Button.CommandProperty, nameof (LocationDescriptionEditorDialogViewModel.IncrementUniquifierCommand));

			var uniquifierRow = new StackLayout { Orientation = StackOrientation.Horizontal };
			uniquifierRow.Children.Add (decrementButton);
			// "From", "L" and "N" go to UniquifierCommand, a different command from the one the
			// -/+ buttons use.
			uniquifierRow.Children.Add (CreateBoundToggleButton (nameof (LocationDescriptionEditorDialogViewModel.UniquifierFromButtonText), null,
				nameof (LocationDescriptionEditorDialogViewModel.UniquifierCommand), "From",
				nameof (LocationDescriptionEditorDialogViewModel.UniquifierFromToggled)));
			uniquifierRow.Children.Add (incrementButton);
			uniquifierRow.Children.Add (CreateBoundToggleButton (null, "L",
				nameof (LocationDescriptionEditorDialogViewModel.UniquifierCommand), "L",
				nameof (LocationDescriptionEditorDialogViewModel.UniquifierLToggled)));
			uniquifierRow.Children.Add (CreateBoundToggleButton (null, "N",
				nameof (LocationDescriptionEditorDialogViewModel.UniquifierCommand), "N",
				nameof (LocationDescriptionEditorDialogViewModel.UniquifierNToggled)));

			var layout = new StackLayout ();
			layout.Children.Add (relationalRow);
			layout.Children.Add (lowerRelationalRow);
			layout.Children.Add (filterRow);
			layout.Children.Add (subRenList);
			layout.Children.Add (quickPickRow);
			layout.Children.Add (uniquifierRow);
			return layout;
		}

		/// <summary>
		/// Binds the text to textPath when that path is non-null; otherwise it sets the literal
		/// text, so if both are null the button shows nothing. The command is bound to commandPath,
		/// and commandParameter stays fixed.
		/// </summary>
		private static Button CreateBoundToggleButton (string textPath, string text, string commandPath, string commandParameter, string toggledPath)
		{
			var button = new Button { CommandParameter = commandParameter };
			if (textPath != null)
				button.SetBinding (Button.TextProperty, textPath);
			else
				button.Text = text;
			button.SetBinding (Button.CommandProperty, commandPath);

			// While the value at toggledPath equals true, the trigger paints the background
			// Color.Accent. When the value stops matching, the trigger removes that setter and the
			// default background returns.
			var toggledTrigger = new DataTrigger (typeof (Button)) { Binding = new Binding (toggledPath), Value = true };
			toggledTrigger.Setters.Add (new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Accent });
			button.Triggers.Add (toggledTrigger);
			return button;
		}

		/// <summary>
		/// Text is bound TwoWay to textPath. The command at commandPath runs when the user presses
		/// return in the entry.
		/// </summary>
		private static Entry CreateQuickPickEntry (string textPath, string commandPath)
		{
			var entry = new Entry ();
			entry.SetBinding (Entry.TextProperty, textPath, BindingMode.TwoWay);
			entry.SetBinding (Entry.ReturnCommandProperty, commandPath);
			return entry;
		}
	}
}
