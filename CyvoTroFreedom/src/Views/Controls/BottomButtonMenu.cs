using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// The bar of buttons at the bottom of a page or dialog: its Buttons (also its direct children
    /// in markup) share the width, side by side; hidden buttons give up their share.
    /// </summary>
    [ContentProperty(nameof(Buttons))]
    public class BottomButtonMenu : ContentView
    {
        private readonly StackLayout _layout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 0
        };

        public BottomButtonMenu()
        {
            var buttons = new ObservableCollection<View>();
            buttons.CollectionChanged += OnButtonsChanged;
            Buttons = buttons;
            Content = _layout;
        }

        public IList<View> Buttons { get; }

        private void OnButtonsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _layout.Children.Clear();
            foreach (var button in Buttons)
            {
                if (!button.IsSet(HorizontalOptionsProperty))
                {
                    button.HorizontalOptions = LayoutOptions.FillAndExpand;
                }

                _layout.Children.Add(button);
            }
        }
    }
}
