// Stands in for Prism's INavigationParameters.
using System.Collections.Generic;

namespace Prism.Navigation
{
    /// <summary>Values passed along with a navigation.</summary>
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; }
        void Add(string key, object value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
        bool TryGetValue<T>(string key, out T value);
    }
}
