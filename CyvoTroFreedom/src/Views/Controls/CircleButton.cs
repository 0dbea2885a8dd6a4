using System;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// A round button showing only a picture, given by ImageSource2 (a file name in markup);
    /// BorderColor, BorderWidth and Command are the Button's own.
    /// </summary>
    public class CircleButton : Button
    {
        public static readonly BindableProperty ImageSource2Property = BindableProperty.Create(
            nameof(ImageSource2), typeof(ImageSource), typeof(CircleButton), null,
            propertyChanged: (bindable, oldValue, newValue) => ((CircleButton)bindable).ImageSource = (ImageSource)newValue);

        public ImageSource ImageSource2
        {
            get => (ImageSource)GetValue(ImageSource2Property);
            set => SetValue(ImageSource2Property, value);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0)
            {
                CornerRadius = (int)(Math.Min(width, height) / 2);
            }
        }
    }
}
