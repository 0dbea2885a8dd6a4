using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// One poll of an analyzer: the reading and the device's properties as text.
    /// </summary>
    public class DataPolledEventArgs : EventArgs
    {
        public DataPolledEventArgs(double ppm, Dictionary<string, string> phxProperties)
        {
            Ppm = ppm;
            PhxProperties = phxProperties;
        }

        public double Ppm { get; }

        public Dictionary<string, string> PhxProperties { get; }

        /// <summary>
        /// The property's value, or null when the poll has none.
        /// </summary>
        public string GetPropertyOrDefault(string key)
        {
            return PhxProperties != null && PhxProperties.TryGetValue(key, out var value) ? value : null;
        }
    }
}
