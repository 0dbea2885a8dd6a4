// Part of the Android host (stands in for the device's screen): reads the Xamarin.Forms page or dialog on screen as numbered text lines, and does what a finger does on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.Host;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SignaturePad.Forms;
using Telerik.XamarinForms.DataGrid;
using Telerik.XamarinForms.Input;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    /// <summary>One numbered line on screen: its text, the element it shows and what a tap on it does.</summary>
    internal sealed class Line
    {
        public string Text;
        public string Indent;
        public Element Element;
        public Action<string> Tap;
    }

    /// <summary>The screen of the device; every member runs on the main thread.</summary>
    internal static class Screen
    {
        /// <summary>
        /// A list on a device scrolls to reach every row. Here only the first 100 rows of a list
        /// view, collection or grid become lines. Later rows cannot be tapped and are only counted
        /// in a closing "more rows" line.
        /// </summary>
        private const int MaxRows = 100;
        private static readonly Dictionary<(object Owner, object Item), View> _templated = new Dictionary<(object, object), View>();
        private static List<Page> _appeared = new List<Page>();
        private static RadPopup _popup;

        /// <summary>A page on screen has a platform: its pending alerts go out (VisualElement.IsPlatformEnabled, set by renderers on a device).</summary>
        private static readonly PropertyInfo _isPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static List<Line> _rendered = new List<Line>();

        /// <summary>The numbered lines last printed: the ones a user's numbers refer to.</summary>
        public static List<Line> Lines { get; private set; } = new List<Line>();

        /// <summary>The pages on screen from the root down (modal top, flyout or detail, navigation's current page).</summary>
        public static List<Page> Pages()
        {
            var pages = new List<Page>();
            var main = Xamarin.Forms.Application.Current?.MainPage;
            if (main == null || !(AndroidDevice.CurrentActivity is FormsAppCompatActivity))
            {
                return pages;
            }

            var page = main.Navigation.ModalStack.LastOrDefault() ?? main;
            while (page != null)
            {
                pages.Add(page);
                if (page is FlyoutPage flyout && (flyout.IsPresented || Split(flyout)))
                {
                    pages.Add(flyout.Flyout);
                }

                page = page is FlyoutPage f ? f.Detail : (page as IPageContainer<Page>)?.CurrentPage;
            }

            return pages;
        }

        /// <summary>Sends Disappearing to pages that left the screen and Appearing to those that came, as the device's platform does.</summary>
        /// <returns>True when the pages on screen changed.</returns>
        public static bool UpdateAppearing()
        {
            var now = Pages().Concat(PopupNavigation.Instance.PopupStack).ToList();
            foreach (var page in Enumerable.Reverse(_appeared).Where(p => !now.Contains(p)))
            {
                page.SendDisappearing();
            }

            foreach (var page in now.Where(p => !_appeared.Contains(p)))
            {
                _isPlatformEnabled.SetValue(page, true);
                page.SendAppearing();
            }

            var changed = !now.SequenceEqual(_appeared);
            _appeared = now;
            return changed;
        }

        /// <summary>The title line and the numbered lines of what is on screen.</summary>
        public static string Render(out string body)
        {
            var lines = new List<Line>();
            var popups = new List<RadPopup>();
            var pages = Pages();
            var dialog = PopupNavigation.Instance.PopupStack.LastOrDefault();
            var top = (Page)dialog ?? pages.LastOrDefault();
            string title;
            _popup = null;
            if (top == null)
            {
                title = AndroidDevice.CurrentActivity?.GetType().Name ?? "no app";
            }
            else
            {
                if (dialog != null)
                {
                    Walk(dialog, lines, popups, null, "");
                }
                else
                {
                    WalkPage(pages[0], lines, popups);
                }

                title = dialog != null
                    ? "dialog " + (dialog.GetType() == typeof(PopupPage) ? dialog.Content?.GetType().Name : dialog.GetType().Name)
                    : $"{top.Title} ({string.Join(" > ", pages.Select(p => p.GetType().Name))})";
                var menu = pages.OfType<FlyoutPage>().LastOrDefault();
                if (menu != null && dialog == null)
                {
                    title += Split(menu) ? " [menu beside page]" : menu.IsPresented ? " [menu open]" : " [menu closed]";
                }

                _popup = popups.LastOrDefault();
                if (_popup != null)
                {
                    lines.Clear();
                    Walk(_popup.Content, lines, popups, null, "");
                    title += " > popup";
                }
            }

            _rendered = lines;
            var text = new StringBuilder();
            for (var i = 0; i < lines.Count; i++)
            {
                text.AppendLine($"{i + 1,3}. {lines[i].Indent}{lines[i].Text}");
            }

            body = text.ToString();
            return $"== {AndroidDevice.CurrentActivity?.GetType().Name}: {title} ==";
        }

        /// <summary>The last render was printed: commands now refer to its numbers.</summary>
        public static void Printed()
        {
            Lines = _rendered;
        }

        /// <summary>A flyout page shows its menu while presented, beside its detail page in split view, else its detail page.</summary>
        private static void WalkPage(Page page, List<Line> lines, List<RadPopup> popups)
        {
            if (page is FlyoutPage flyout)
            {
                var split = Split(flyout);
                if (flyout.IsPresented || split)
                {
                    Add(lines, $"-- {flyout.Flyout.Title} --", flyout.Flyout, "");
                    WalkPage(flyout.Flyout, lines, popups);
                }

                if (split)
                {
                    Add(lines, $"-- {((flyout.Detail as IPageContainer<Page>)?.CurrentPage ?? flyout.Detail).Title} --", flyout.Detail, "");
                }

                if (split || !flyout.IsPresented)
                {
                    WalkPage(flyout.Detail, lines, popups);
                }
            }
            else if (page is IPageContainer<Page> container)
            {
                // The navigation bar shows the page's title view (the app's title bar) above the page.
                var titleView = NavigationPage.GetTitleView(container.CurrentPage);
                if (titleView != null && titleView.IsVisible)
                {
                    Walk(titleView, lines, popups, null, "");
                }

                WalkPage(container.CurrentPage, lines, popups);
            }
            else
            {
                Walk(page, lines, popups, null, "");
            }
        }

        /// <summary>On a landscape tablet the menu stays open beside the detail page.</summary>
        private static bool Split(FlyoutPage flyout)
        {
            return ((IFlyoutPageController)flyout).ShouldShowSplitMode;
        }

        private static Line Add(List<Line> lines, string text, Element element, string indent, Action<string> tap = null)
        {
            var line = new Line { Text = text, Element = element, Indent = indent, Tap = tap };
            lines.Add(line);
            return line;
        }

        private static void Walk(Element element, List<Line> lines, List<RadPopup> popups, Line row, string indent)
        {
            if (element == null || element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }

            var popup = RadPopup.GetPopup(element);
            if (popup?.IsOpen == true)
            {
                popups.Add(popup);
            }

            var off = element is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
            var turned = element is VisualElement t && t.Rotation % 360 != 0 ? $" (rotated {t.Rotation:0}°)" : "";
            var tap = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()
                ? new Action<string>(_ => view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList().ForEach(g => g.SendTapped(view)))
                : null;
            switch (element)
            {
                case Label label:
                    var text = (label.FormattedText?.ToString() ?? label.Text) + turned;
                    if (tap != null)
                    {
                        Add(lines, "[tap] " + text, label, indent, tap);
                    }
                    else if (row != null)
                    {
                        row.Text += string.IsNullOrWhiteSpace(text) ? "" : (row.Text.Length > 0 ? " | " : "") + text;
                    }
                    else if (!string.IsNullOrWhiteSpace(text))
                    {
                        Add(lines, text, label, indent);
                    }

                    return;
                case Image image when tap == null && turned.Length > 0:
                    Add(lines, Name(null, image.AutomationId, image.Source) + turned, image, indent);
                    return;
                case Entry entry:
                    Add(lines, $"[entry {entry.Placeholder}] {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}{off}", entry, indent);
                    return;
                case Editor editor:
                    Add(lines, $"[editor {editor.Placeholder}] {editor.Text}{off}", editor, indent);
                    return;
                case Button button:
                    Add(lines, $"[button] {Name(button.Text, button.AutomationId, button.ImageSource)}{off}", button, indent, _ => Click(button));
                    return;
                case Xamarin.Forms.ImageButton imageButton:
                    Add(lines, $"[button] {Name(null, imageButton.AutomationId, imageButton.Source)}{off}", imageButton, indent, _ => Click(imageButton));
                    return;
                case Switch toggle:
                    Add(lines, $"[switch {(toggle.IsToggled ? "on" : "off")}]{off}", toggle, indent, _ => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case CheckBox check:
                    Add(lines, $"[{(check.IsChecked ? "x" : " ")}] check box{off}", check, indent, _ => check.IsChecked = !check.IsChecked);
                    return;
                case Picker picker:
                    Add(lines, $"[picker {picker.Title}] {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}  ({string.Join(" | ", picker.Items)}){off}", picker, indent);
                    return;
                case RadSegmentedControl segments:
                    var choices = segments.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                    Add(lines, $"[choice] {choices.ElementAtOrDefault(segments.SelectedIndex)}  ({string.Join(" | ", choices)}){off}", segments, indent);
                    return;
                case DatePicker date:
                    Add(lines, $"[date] {date.Date:yyyy-MM-dd}{off}", date, indent);
                    return;
                case TimePicker time:
                    Add(lines, $"[time] {time.Time}{off}", time, indent);
                    return;
                case RadDateTimePicker dateTime:
                    Add(lines, $"[date] {dateTime.Date:yyyy-MM-dd HH:mm}{off}", dateTime, indent);
                    return;
                case RadNumericInput number:
                    Add(lines, $"[number] {number.Value}{off}", number, indent);
                    return;
                case SignaturePadView pad:
                    Add(lines, $"[signature pad] {(pad.IsBlank ? "blank" : pad.Strokes.Count() + " strokes")}", pad, indent);
                    return;
                case ListView list:
                    ListRows(list, lines, popups, indent);
                    return;
                case ItemsView items:
                    TemplateRows(items, items.ItemsSource, items.ItemTemplate, lines, popups, indent);
                    return;
                case RadSlideView slides:
                    TemplateRows(slides, slides.ItemsSource, slides.ItemTemplate, lines, popups, indent);
                    return;
                case RadDataGrid grid:
                    GridRows(grid, lines, popups, indent);
                    return;
                case RadTabView tabs:
                    foreach (var item in tabs.Items)
                    {
                        Add(lines, $"[tab{(item == tabs.SelectedItem ? " *" : "")}] {item.HeaderText}", tabs, indent, _ => tabs.SelectedItem = item);
                    }

                    Walk(tabs.SelectedItem?.Content, lines, popups, row, indent);
                    return;
                case RadExpander expander:
                    if (!string.IsNullOrWhiteSpace(expander.HeaderText))
                    {
                        Add(lines, expander.HeaderText, expander, indent);
                    }

                    Walk(expander.Header, lines, popups, row, indent);
                    break;
            }

            var tapLine = tap == null ? null : Add(lines, "", element, indent, tap);
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Walk(child, lines, popups, tapLine ?? row, indent);
            }

            if (tapLine != null)
            {
                tapLine.Text = "[tap] " + (tapLine.Text.Length > 0 ? tapLine.Text : Name(null, element.AutomationId, (element as Image)?.Source));
            }
        }

        private static void ListRows(ListView list, List<Line> lines, List<RadPopup> popups, string indent)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (var i = 0; i < Math.Min(cells.Count, MaxRows); i++)
            {
                if (!list.IsGroupingEnabled)
                {
                    var index = i;
                    CellRow(list, cells[i], lines, popups, indent, _ => list.NotifyRowTapped(index, cells[index]));
                    continue;
                }

                CellRow(list, cells[i], lines, popups, indent, null);
                var group = cells.GetGroup(i);
                for (var j = 0; j < group.Count; j++)
                {
                    var (groupIndex, inGroup) = (i, j);
                    CellRow(list, group[j], lines, popups, indent, _ => list.NotifyRowTapped(groupIndex, inGroup, group[inGroup]));
                }
            }

            More(cells.Count, lines, list, indent);
        }

        private static void CellRow(ListView list, Cell cell, List<Line> lines, List<RadPopup> popups, string indent, Action<string> tap)
        {
            var marker = tap == null ? "-- " : list.SelectedItem != null && Equals(list.SelectedItem, cell.BindingContext) ? "* " : "- ";
            var row = Add(lines, "", list, indent + "  ", tap);
            switch (cell)
            {
                case TextCell text:
                    row.Text = text.Text + (string.IsNullOrEmpty(text.Detail) ? "" : " | " + text.Detail);
                    break;
                case SwitchCell toggle:
                    row.Text = $"{toggle.Text} [switch {(toggle.On ? "on" : "off")}]";
                    row.Tap = _ => toggle.On = !toggle.On;
                    break;
                case ViewCell viewCell:
                    Walk(viewCell.View, lines, popups, row, indent + "    ");
                    break;
            }

            row.Text = marker + (string.IsNullOrWhiteSpace(row.Text) ? cell.BindingContext?.ToString() : row.Text);
        }

        private static void TemplateRows(View owner, IEnumerable source, DataTemplate template, List<Line> lines, List<RadPopup> popups, string indent)
        {
            var items = source?.Cast<object>().ToList() ?? new List<object>();
            foreach (var item in items.Take(MaxRows))
            {
                var collection = owner as SelectableItemsView;
                var selected = collection != null && (Equals(collection.SelectedItem, item) || collection.SelectedItems?.Contains(item) == true);
                var row = Add(lines, "", owner, indent + "  ", _ => Select(collection, item));
                var view = Materialize(owner, item, template);
                if (view == null)
                {
                    row.Text = item?.ToString();
                }
                else
                {
                    Walk(view, lines, popups, row, indent + "    ");
                }

                row.Text = (selected ? "* " : "- ") + (string.IsNullOrWhiteSpace(row.Text) ? item?.ToString() : row.Text);
            }

            More(items.Count, lines, owner, indent);
        }

        private static void GridRows(RadDataGrid grid, List<Line> lines, List<RadPopup> popups, string indent)
        {
            var columns = grid.Columns.Where(c => c.IsVisible).ToList();
            Add(lines, "[grid] " + string.Join(" | ", columns.Select(c => c.HeaderText)), grid, indent);
            var items = (grid.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            foreach (var item in items.Take(MaxRows))
            {
                var row = Add(lines, "", grid, indent + "  ", column => grid.TapCell(item, Column(columns, column)));
                var cells = new List<string>();
                foreach (var column in columns)
                {
                    var cell = new Line { Text = "" };
                    if (column is DataGridTypedColumn typed)
                    {
                        cell.Text = Convert.ToString(typed.GetValue(item), CultureInfo.CurrentCulture);
                    }
                    else if (column is DataGridTemplateColumn templated)
                    {
                        Walk(Materialize(grid, (item, column), templated.CellContentTemplate), lines, popups, cell, indent + "    ");
                    }

                    cells.Add(cell.Text);
                }

                row.Text = (Equals(grid.SelectedItem, item) ? "* " : "- ") + string.Join(" | ", cells);
            }

            More(items.Count, lines, grid, indent);
        }

        private static void More(int count, List<Line> lines, Element owner, string indent)
        {
            if (count > MaxRows)
            {
                Add(lines, $"  ... {count - MaxRows} more rows", owner, indent);
            }
        }

        /// <summary>The view a template makes for an item, made once and kept, bound to the item and parented to its list.</summary>
        private static View Materialize(View owner, object key, DataTemplate template)
        {
            if (template == null)
            {
                return null;
            }

            if (!_templated.TryGetValue((owner, key), out var view))
            {
                var item = key is ValueTuple<object, DataGridColumn> cell ? cell.Item1 : key;
                var content = (template is DataTemplateSelector selector ? selector.SelectTemplate(item, owner) : template).CreateContent();
                view = content as View ?? (content as ViewCell)?.View;
                if (view == null)
                {
                    return null;
                }

                view.Parent = owner;
                view.BindingContext = item;
                _templated[(owner, key)] = view;
            }

            return view;
        }

        private static DataGridColumn Column(List<DataGridColumn> columns, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return columns.FirstOrDefault();
            }

            return int.TryParse(name, out var index) && index >= 1 && index <= columns.Count
                ? columns[index - 1]
                : columns.FirstOrDefault(c => string.Equals(c.HeaderText, name, StringComparison.OrdinalIgnoreCase))
                  ?? throw new UsageException($"The grid has no column '{name}'.");
        }

        private static void Select(SelectableItemsView view, object item)
        {
            if (view?.SelectionMode == SelectionMode.Single)
            {
                view.SelectedItem = item;
            }
            else if (view?.SelectionMode == SelectionMode.Multiple && !view.SelectedItems.Remove(item))
            {
                view.SelectedItems.Add(item);
            }
        }

        private static string Name(string text, string automationId, ImageSource image)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return automationId ?? (image as FileImageSource)?.File ?? (image as UriImageSource)?.Uri?.Segments.Last() ?? "(no text)";
        }

        private static void Click(IButtonController button)
        {
            button.SendPressed();
            button.SendReleased();
            button.SendClicked();
        }

        /// <summary>A tap on line <paramref name="n"/>; <paramref name="argument"/> names a grid column.</summary>
        public static void Tap(int n, string argument)
        {
            var line = Get(n);
            if (line.Tap == null)
            {
                throw new UsageException($"{n} does nothing when tapped.");
            }

            line.Tap(argument);
        }

        /// <summary>Typing into an entry or editor (focused, text set, completed, left), or setting a date, time or number.</summary>
        public static void Type(int n, string text)
        {
            var element = Get(n).Element;
            switch (element)
            {
                case InputView input:
                    ((IVisualElementController)input).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                    // A keyboard on a device changes Text once per keystroke, raising TextChanged
                    // each time. Here Text is set in one step between a focus and an unfocus, so
                    // handlers see a single change from the old text to the whole new one.
                    input.Text = text;
                    (input as IEntryController)?.SendCompleted();
                    (input as IEditorController)?.SendCompleted();
                    ((IVisualElementController)input).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                    break;
                case DatePicker date:
                    // A device's date picker takes its date from a calendar dialog. Here the typed
                    // text is parsed in the current culture and set as the date with no dialog.
                    date.Date = DateTime.Parse(text, CultureInfo.CurrentCulture);
                    break;
                case TimePicker time:
                    time.Time = TimeSpan.Parse(text, CultureInfo.CurrentCulture);
                    break;
                case RadDateTimePicker dateTime:
                    dateTime.Date = string.IsNullOrWhiteSpace(text) ? (DateTime?)null : DateTime.Parse(text, CultureInfo.CurrentCulture);
                    break;
                case RadNumericInput number:
                    number.Value = string.IsNullOrWhiteSpace(text) ? (double?)null : double.Parse(text, CultureInfo.CurrentCulture);
                    break;
                default:
                    throw new UsageException($"{n} takes no text.");
            }
        }

        /// <summary>Choosing an option of a picker or segmented control, by its text or its 0-based index.</summary>
        public static void Pick(int n, string choice)
        {
            var element = Get(n).Element;
            var options = element is Picker picker ? picker.Items.Cast<object>().ToList()
                : (element as RadSegmentedControl)?.ItemsSource?.Cast<object>().ToList()
                  ?? throw new UsageException($"{n} is not a picker.");
            // On a device the option is chosen in the picker's dialog. Here the index is set
            // directly. A number counts as an index only when no option's text matches it: with
            // options "1" and "2", the choice "1" matches the text of index 0, so index 0 is
            // picked, not index 1.
            var index = options.FindIndex(o => string.Equals(o?.ToString(), choice, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && (!int.TryParse(choice, out index) || index < 0 || index >= options.Count))
            {
                throw new UsageException($"{n} has no option '{choice}'.");
            }

            if (element is Picker p)
            {
                p.SelectedIndex = index;
            }
            else
            {
                ((RadSegmentedControl)element).SelectedIndex = index;
            }
        }

        public static void Check(int n, bool on)
        {
            switch (Get(n).Element)
            {
                case Switch toggle:
                    toggle.IsToggled = on;
                    break;
                case CheckBox check:
                    check.IsChecked = on;
                    break;
                default:
                    throw new UsageException($"{n} is not a switch or check box.");
            }
        }

        /// <summary>A stroke across the first signature pad on screen.</summary>
        public static void Sign()
        {
            var pad = Lines.Select(l => l.Element).OfType<SignaturePadView>().FirstOrDefault()
                      ?? throw new UsageException("No signature pad is on screen.");
            // A finger on a device can draw any path. Here every call adds the same five-point
            // zigzag from (10,40) to (130,40), so each call gives the pad one more stroke of that
            // one shape.
            pad.AddStroke(new[] { new Point(10, 40), new Point(40, 10), new Point(70, 40), new Point(100, 10), new Point(130, 40) });
        }

        /// <summary>The back key: the open popup closes, else the Android device gets it.</summary>
        public static void Back()
        {
            var dialog = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (AndroidDevice.Dialogs.Count == 0 && dialog != null)
            {
                // A popup closes on back unless its page overrides OnBackButtonPressed to keep it (Rg.Plugins.Popup's rule).
                var own = dialog.GetType().GetMethod("OnBackButtonPressed", BindingFlags.Instance | BindingFlags.NonPublic).DeclaringType;
                if (!own.IsSubclassOf(typeof(PopupPage)) || !dialog.SendBackButtonPressed())
                {
                    PopupNavigation.Instance.RemovePageAsync(dialog);
                }
            }
            else if (AndroidDevice.Dialogs.Count == 0 && _popup?.IsOpen == true)
            {
                _popup.IsOpen = false;
            }
            else
            {
                AndroidDevice.Back();
            }
        }

        /// <summary>Opens or closes the flyout menu of the page on screen.</summary>
        public static void Menu()
        {
            var flyout = Pages().OfType<FlyoutPage>().LastOrDefault() ?? throw new UsageException("No menu is on screen.");
            if (Split(flyout))
            {
                throw new UsageException("The menu stays open beside the page (split view).");
            }

            flyout.IsPresented = !flyout.IsPresented;
        }

        private static Line Get(int n)
        {
            if (n < 1 || n > Lines.Count)
            {
                throw new UsageException($"There is no line {n}.");
            }

            if (Lines[n - 1].Element is VisualElement visual && !visual.IsEnabled)
            {
                throw new UsageException($"{n} is disabled.");
            }

            return Lines[n - 1];
        }
    }

    /// <summary>A command the host cannot carry out; it is reported and the host goes on.</summary>
    internal sealed class UsageException : Exception
    {
        public UsageException(string message)
            : base(message)
        {
        }
    }
}
