// Stands in for Plugin.SimpleAudioPlayer's ISimpleAudioPlayer: loads one sound and plays or stops it.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer : IDisposable
    {
        /// <summary>Plays the sound again each time it ends.</summary>
        bool Loop { get; set; }

        /// <summary>Loudness from 0 to 1.</summary>
        double Volume { get; set; }

        /// <summary>Reads the sound from the stream; false when there is none.</summary>
        bool Load(Stream audioStream);

        void Play();

        void Stop();
    }
}
