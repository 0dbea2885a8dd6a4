// Stands in for Android.OS.Bundle (Mono.Android): a string-keyed set of values.
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>The value of <paramref name="key"/>, or null.</summary>
        public object Get(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        public string GetString(string key)
        {
            return Get(key) as string;
        }

        public void PutString(string key, string value)
        {
            _values[key] = value;
        }
    }
}
