// Stands in for Plugin.SimpleAudioPlayer's platform player: keeps the loaded sound and reports play and stop through CrossSimpleAudioPlayer.Report.
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    internal class ReportingAudioPlayer : ISimpleAudioPlayer
    {
        private byte[] _sound;
        private bool _isPlaying;

        public bool Loop { get; set; }

        public double Volume { get; set; } = 0.5;

        public bool Load(Stream audioStream)
        {
            Stop();
            _sound = null;
            if (audioStream == null)
            {
                return false;
            }

            using (var memory = new MemoryStream())
            {
                audioStream.CopyTo(memory);
                _sound = memory.ToArray();
            }

            return _sound.Length > 0;
        }

        public void Play()
        {
            if (_sound == null)
            {
                return;
            }

            _isPlaying = true;
            // No sound is played in this stub; only a line goes to Report. The plugin's platform
            // players actually play the loaded sound.
            CrossSimpleAudioPlayer.Report?.Invoke($"audio: play {_sound.Length} bytes, loop {(Loop ? "on" : "off")}, volume {Volume:0.##}");
        }

        public void Stop()
        {
            if (_isPlaying)
            {
                _isPlaying = false;
                CrossSimpleAudioPlayer.Report?.Invoke("audio: stop");
            }
        }

        public void Dispose()
        {
            Stop();
            _sound = null;
        }
    }
}
