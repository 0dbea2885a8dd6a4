// Stands in for Telerik's RadPopup (Telerik.XamarinForms.Primitives): content attached to a view, shown while IsOpen.
using System;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    /// <summary>
    /// A popup attached to a view through the attached property <c>RadPopup.Popup</c>. It inherits
    /// that view's binding context; a host shows its Content while <see cref="IsOpen"/> is true.
    /// </summary>
    public class RadPopup : ContentView
    {
        public static readonly BindableProperty PopupProperty =
            BindableProperty.CreateAttached("Popup", typeof(RadPopup), typeof(RadPopup), null, propertyChanged: OnPopupChanged);

        /// <summary>
        /// Setting IsOpen only stores the flag and the stub opens nothing, unlike Telerik's
        /// RadPopup, which displays its content over the page while open.
        /// </summary>
        public static readonly BindableProperty IsOpenProperty =
            BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(RadPopup), false, BindingMode.TwoWay);

        public static readonly BindableProperty IsModalProperty =
            BindableProperty.Create(nameof(IsModal), typeof(bool), typeof(RadPopup), false);

        public static readonly BindableProperty OutsideBackgroundColorProperty =
            BindableProperty.Create(nameof(OutsideBackgroundColor), typeof(Color), typeof(RadPopup), Color.Default);

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public bool IsModal
        {
            get { return (bool)GetValue(IsModalProperty); }
            set { SetValue(IsModalProperty, value); }
        }

        public Color OutsideBackgroundColor
        {
            get { return (Color)GetValue(OutsideBackgroundColorProperty); }
            set { SetValue(OutsideBackgroundColorProperty, value); }
        }

        public static RadPopup GetPopup(BindableObject view)
        {
            return (RadPopup)view.GetValue(PopupProperty);
        }

        public static void SetPopup(BindableObject view, RadPopup popup)
        {
            view.SetValue(PopupProperty, popup);
        }

        private static void OnPopupChanged(BindableObject view, object oldValue, object newValue)
        {
            view.BindingContextChanged -= OnTargetBindingContextChanged;
            if (newValue is RadPopup popup && view is Element target)
            {
                LogicalChild.Adopt(target, popup);
                view.BindingContextChanged += OnTargetBindingContextChanged;
            }
        }

        private static void OnTargetBindingContextChanged(object sender, EventArgs e)
        {
            var view = (BindableObject)sender;
            var popup = GetPopup(view);
            if (popup != null)
            {
                SetInheritedBindingContext(popup, view.BindingContext);
            }
        }
    }
}
