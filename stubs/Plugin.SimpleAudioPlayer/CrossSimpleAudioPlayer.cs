// Stands in for Plugin.SimpleAudioPlayer's CrossSimpleAudioPlayer: makes players, and says where players report to.
using System;

namespace Plugin.SimpleAudioPlayer
{
    public static class CrossSimpleAudioPlayer
    {
        /// <summary>Receives one line for each play and stop; standard output unless a host sets it.</summary>
        public static Action<string> Report { get; set; } = Console.WriteLine;

        public static ISimpleAudioPlayer CreateSimpleAudioPlayer()
        {
            return new ReportingAudioPlayer();
        }
    }
}
