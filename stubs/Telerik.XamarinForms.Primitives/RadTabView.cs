// Stands in for Telerik's RadTabView (Telerik.XamarinForms.Primitives): tabs with one selected; its Content is the selected tab's view.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    /// <summary>
    /// A set of tabs (<see cref="Items"/>), one selected at a time. The selected tab's view is this
    /// view's Content; every tab's view inherits this view's binding context.
    /// </summary>
    public class RadTabView : ContentView
    {
        /// <summary>
        /// Only the selected tab's view is shown, as Content. The stub draws no tab headers, unlike
        /// Telerik's RadTabView, which shows a header strip for switching tabs.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(TabViewItem), typeof(RadTabView), null, BindingMode.TwoWay,
                propertyChanged: OnSelectedItemChanged);

        public static readonly BindableProperty IsContentPreservedProperty =
            BindableProperty.Create(nameof(IsContentPreserved), typeof(bool), typeof(RadTabView), false);

        /// <summary>
        /// This flag is only stored and nothing in the stub swipes, while Telerik's RadTabView lets
        /// the user swipe between tab contents when it is true.
        /// </summary>
        public static readonly BindableProperty IsContentSwipingEnabledProperty =
            BindableProperty.Create(nameof(IsContentSwipingEnabled), typeof(bool), typeof(RadTabView), true);

        public RadTabView()
        {
            Items.CollectionChanged += OnItemsChanged;
        }

        public ObservableCollection<TabViewItem> Items { get; } = new ObservableCollection<TabViewItem>();

        public TabViewItem SelectedItem
        {
            get { return (TabViewItem)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public bool IsContentPreserved
        {
            get { return (bool)GetValue(IsContentPreservedProperty); }
            set { SetValue(IsContentPreservedProperty, value); }
        }

        public bool IsContentSwipingEnabled
        {
            get { return (bool)GetValue(IsContentSwipingEnabledProperty); }
            set { SetValue(IsContentSwipingEnabledProperty, value); }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var item in Items)
            {
                SetInheritedBindingContext(item, BindingContext);
                if (item.Content != null)
                {
                    SetInheritedBindingContext(item.Content, BindingContext);
                }
            }
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (TabViewItem item in e.OldItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                    if (item == SelectedItem)
                    {
                        SelectedItem = Items.FirstOrDefault();
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (TabViewItem item in e.NewItems)
                {
                    item.PropertyChanged += OnItemPropertyChanged;
                    SetInheritedBindingContext(item, BindingContext);
                    LogicalChild.Adopt(this, item.Content);
                }
            }

            if (SelectedItem == null)
            {
                SelectedItem = Items.FirstOrDefault();
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (TabViewItem)sender;
            if (e.PropertyName == TabViewItem.ContentProperty.PropertyName)
            {
                LogicalChild.Adopt(this, item.Content);
                if (item == SelectedItem)
                {
                    ShowContentOf(item);
                }
            }
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tabView = (RadTabView)bindable;
            if (oldValue is TabViewItem oldItem)
            {
                oldItem.IsSelected = false;
            }

            tabView.ShowContentOf(newValue as TabViewItem);
            if (newValue is TabViewItem newItem)
            {
                newItem.IsSelected = true;
            }
        }

        private void ShowContentOf(TabViewItem item)
        {
            var previous = Content;
            Content = item?.Content;
            // ContentView drops the parent of the view it no longer shows; the tab keeps it.
            if (previous != null && previous != Content && Items.Any(i => i.Content == previous))
            {
                LogicalChild.Adopt(this, previous);
            }
        }
    }
}
