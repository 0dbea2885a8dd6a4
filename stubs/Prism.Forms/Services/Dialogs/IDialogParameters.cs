// Stands in for Prism's IDialogParameters.
using System.Collections.Generic;

namespace Prism.Services.Dialogs
{
    /// <summary>Values passed to a dialog and back from it.</summary>
    public interface IDialogParameters : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; }
        void Add(string key, object value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
        bool TryGetValue<T>(string key, out T value);
    }
}
