using Xamarin.Forms;

namespace CyvoTro.Freedom.Util
{
    /// <summary>
    /// Attached animations for markup: Rotation="True" spins the element (one turn a second) until
    /// it is set back to false, which returns the element to its upright position.
    /// </summary>
    public static class AttachedAnimations
    {
        private const string RotationAnimationName = "AttachedAnimations.Rotation";

        public static readonly BindableProperty RotationProperty = BindableProperty.CreateAttached(
            "Rotation", typeof(bool), typeof(AttachedAnimations), false, propertyChanged: OnRotationChanged);

        public static bool GetRotation(BindableObject view)
        {
            return (bool)view.GetValue(RotationProperty);
        }

        public static void SetRotation(BindableObject view, bool value)
        {
            view.SetValue(RotationProperty, value);
        }

        private static void OnRotationChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is VisualElement element))
            {
                return;
            }

            element.AbortAnimation(RotationAnimationName);
            element.Rotation = 0;
            if ((bool)newValue)
            {
                new Animation(v => element.Rotation = v, 0, 360)
                    .Commit(element, RotationAnimationName, length: 1000, easing: Easing.Linear, repeat: () => GetRotation(element));
            }
        }
    }
}
