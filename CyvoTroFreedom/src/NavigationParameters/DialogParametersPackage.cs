using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// Base of the packages passed as the dialog parameters themselves: each property is also
    /// readable by its name as a parameter key (GetValue, TryGetValue, the indexer), as the
    /// dialogs read them, and a package filled key by key (NavigationParameterExtensions.As) reads
    /// its properties from those keys. Parameters cannot be replaced once added, so a key holds the
    /// first value set other than its type's default, and an absent key stands for the default;
    /// the properties always give the latest value set.
    /// </summary>
    public abstract class DialogParametersPackage : DialogParameters
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        protected T Get<T>([CallerMemberName] string key = null)
        {
            return _values.TryGetValue(key, out var value) ? (T)value : GetValue<T>(key);
        }

        protected void Set<T>(T value, [CallerMemberName] string key = null)
        {
            _values[key] = value;
            if (!EqualityComparer<T>.Default.Equals(value, default) && !ContainsKey(key))
            {
                Add(key, value);
            }
        }
    }
}
