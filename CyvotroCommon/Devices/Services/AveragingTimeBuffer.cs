using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// Readings with the time they were added, for averages and maxima over the latest span.
    /// </summary>
    public class AveragingTimeBuffer
    {
        private readonly TimeSpan _window;
        private readonly List<(DateTime Time, double Value)> _samples = new List<(DateTime, double)>();
        private readonly object _lock = new object();

        /// <param name="window">How long Truncate keeps readings.</param>
        public AveragingTimeBuffer(TimeSpan window)
        {
            _window = window;
        }

        public void Add(double value)
        {
            lock (_lock)
            {
                _samples.Add((DateTime.UtcNow, value));
            }
        }

        /// <summary>
        /// The average of the readings added within range of now; 0 when there are none.
        /// </summary>
        public double Average(TimeSpan range)
        {
            var values = Since(range);
            return values.Count == 0 ? 0 : values.Average();
        }

        /// <summary>
        /// The largest reading added within range of now; 0 when there are none.
        /// </summary>
        public double Max(TimeSpan range)
        {
            var values = Since(range);
            return values.Count == 0 ? 0 : values.Max();
        }

        /// <summary>
        /// Drops the readings older than the window.
        /// </summary>
        public void Truncate()
        {
            var oldest = DateTime.UtcNow - _window;
            lock (_lock)
            {
                _samples.RemoveAll(s => s.Time < oldest);
            }
        }

        private List<double> Since(TimeSpan range)
        {
            var oldest = DateTime.UtcNow - range;
            lock (_lock)
            {
                return _samples.Where(s => s.Time >= oldest).Select(s => s.Value).ToList();
            }
        }
    }
}
