/*
 * Shows an on/off state by swapping the button background. Both bindable properties call
 * UpdateBackground, which saves the normal color on the first switch to toggled and puts it back
 * when the button is untoggled.
 */
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// A button that shows an on/off state: while Toggled its background is
    /// ToggleStateBackgroundColor, otherwise its own BackgroundColor.
    /// </summary>
    public class BinaryStateButton : Button
    {
        public static readonly BindableProperty ToggledProperty = BindableProperty.Create(
            nameof(Toggled), typeof(bool), typeof(BinaryStateButton), false,
            propertyChanged: (bindable, oldValue, newValue) => ((BinaryStateButton)bindable).UpdateBackground());

        public static readonly BindableProperty ToggleStateBackgroundColorProperty = BindableProperty.Create(
            nameof(ToggleStateBackgroundColor), typeof(Color), typeof(BinaryStateButton), Color.Default,
            propertyChanged: (bindable, oldValue, newValue) => ((BinaryStateButton)bindable).UpdateBackground());

        /// <summary>
        /// True while the toggle color is showing; it keeps later updates from saving the toggle
        /// color as the normal one.
        /// </summary>
        private bool _showingToggleColor;
        private Color _untoggledBackgroundColor;

        public bool Toggled
        {
            get => (bool)GetValue(ToggledProperty);
            set => SetValue(ToggledProperty, value);
        }

        public Color ToggleStateBackgroundColor
        {
            get => (Color)GetValue(ToggleStateBackgroundColorProperty);
            set => SetValue(ToggleStateBackgroundColorProperty, value);
        }

        private void UpdateBackground()
        {
            if (Toggled)
            {
                // Only the first update while toggled saves the color; a later
                // ToggleStateBackgroundColor change just repaints.
                if (!_showingToggleColor)
                {
                    _untoggledBackgroundColor = BackgroundColor;
                    _showingToggleColor = true;
                }

                BackgroundColor = ToggleStateBackgroundColor;
            }
            else if (_showingToggleColor)
            {
                // Example: a CadetBlue button shows Coral when toggled and returns to CadetBlue
                // when untoggled. A BackgroundColor set while toggled is replaced here by the
                // saved color.
                _showingToggleColor = false;
                BackgroundColor = _untoggledBackgroundColor;
            }
        }
    }
}
