using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// A button showing a picture with its text: above the text unless ImageLocation says otherwise.
    /// Text, TextColor, TextTransform, FontSize, ImageSource (a file name in markup) and Command
    /// are the Button's own.
    /// </summary>
    public class ImageButton : Button
    {
        public static readonly BindableProperty ImageLocationProperty = BindableProperty.Create(
            nameof(ImageLocation), typeof(ImageLocation), typeof(ImageButton), ImageLocation.AboveText,
            propertyChanged: (bindable, oldValue, newValue) => ((ImageButton)bindable).UpdateContentLayout());

        public ImageButton()
        {
            UpdateContentLayout();
        }

        public ImageLocation ImageLocation
        {
            get => (ImageLocation)GetValue(ImageLocationProperty);
            set => SetValue(ImageLocationProperty, value);
        }

        private void UpdateContentLayout()
        {
            ButtonContentLayout.ImagePosition position;
            switch (ImageLocation)
            {
                case ImageLocation.LeftOfText:
                    position = ButtonContentLayout.ImagePosition.Left;
                    break;
                case ImageLocation.RightOfText:
                    position = ButtonContentLayout.ImagePosition.Right;
                    break;
                case ImageLocation.BelowText:
                    position = ButtonContentLayout.ImagePosition.Bottom;
                    break;
                default:
                    position = ButtonContentLayout.ImagePosition.Top;
                    break;
            }

            ContentLayout = new ButtonContentLayout(position, ContentLayout?.Spacing ?? 4);
        }
    }
}
