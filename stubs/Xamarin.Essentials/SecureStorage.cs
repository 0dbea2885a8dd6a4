// Stands in for Xamarin.Essentials' SecureStorage (the device keystore): the values are kept in one JSON file under the app's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly object _lock = new object();

        /// <summary>The folder of the storage file; a host sets it to the app's data folder.</summary>
        public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "Freedom.Essentials");

        private static string FilePath => Path.Combine(Folder, "securestorage.json");

        /// <summary>The value stored under the key, or null.</summary>
        public static Task<string> GetAsync(string key)
        {
            lock (_lock)
            {
                return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            lock (_lock)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }

            return Task.CompletedTask;
        }

        /// <summary>Removes the key; false when it was not stored.</summary>
        public static bool Remove(string key)
        {
            lock (_lock)
            {
                var values = Read();
                if (!values.Remove(key))
                {
                    return false;
                }

                Write(values);
                return true;
            }
        }

        private static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        private static void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }
}
