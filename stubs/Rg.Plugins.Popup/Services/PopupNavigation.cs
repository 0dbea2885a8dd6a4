// Stands in for Rg.Plugins.Popup's PopupNavigation: the stack of open popups (the last is on top).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    /// <summary>The open popups, last on top; a host shows the top one over the current page.</summary>
    public class PopupNavigation
    {
        private static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly List<PopupPage> _stack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (_stack)
                {
                    return _stack.ToArray();
                }
            }
        }

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            page.Parent = Application.Current;
            lock (_stack)
            {
                _stack.Add(page);
            }
            // The platform's popup renderer gives the page and its views a platform and lays
            // them out over the whole screen.
            foreach (var element in page.Descendants().Prepend(page).OfType<VisualElement>())
            {
                IsPlatformEnabled.SetValue(element, true);
            }
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage top;
            lock (_stack)
            {
                top = _stack.Count > 0 ? _stack[_stack.Count - 1] : null;
            }
            return top == null ? Task.CompletedTask : RemovePageAsync(top, animate);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            foreach (var page in PopupStack)
            {
                await RemovePageAsync(page, animate);
            }
        }

        /// <summary>Removes <paramref name="page"/> from the stack; nothing happens when it is not on it.</summary>
        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            bool removed;
            lock (_stack)
            {
                removed = _stack.Remove(page);
            }
            if (removed)
            {
                page.Parent = null;
            }
            return Task.CompletedTask;
        }
    }
}
