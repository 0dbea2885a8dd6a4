using System;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// A new reading of an analyzer.
    /// </summary>
    public class ReadingUpdatedEventArgs : EventArgs
    {
        public ReadingUpdatedEventArgs(double reading)
        {
            Reading = reading;
        }

        /// <summary>
        /// The reading in ppm.
        /// </summary>
        public double Reading { get; }
    }
}
