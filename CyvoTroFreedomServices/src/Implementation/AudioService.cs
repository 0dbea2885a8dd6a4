/*
 * Plays a sound from an embedded resource through a player that is created only when first needed,
 * replacing any sound already playing. Play calls Stop first. Stop stops and disposes both the
 * player and the resource stream and clears them, so the Player getter builds a fresh player for
 * every Play. The lock guards creation and teardown of these shared fields.
 */
using CyvoTro.Freedom.Services.Interfaces;
using Plugin.SimpleAudioPlayer;
using System.IO;
using System.Reflection;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class AudioService : IAudioService
    {
        private object _syncLock = new object();

        private ISimpleAudioPlayer _player;
        private ISimpleAudioPlayer Player
        {
            get
            {
                lock (_syncLock)
                {
                    if (_player is null)
                    {
                        _player = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                    }
                    return _player;
                }
            }
        }

        private Stream _currentStream;

        public void Play(string filename, bool loop = false)
        {
            Stop();

            // The resource is looked up in the assembly that called Play, so filename must be a
            // manifest resource name from the caller's assembly.
            var assembly = Assembly.GetCallingAssembly();

            lock (_syncLock)
            {
                _currentStream = assembly.GetManifestResourceStream(filename);
            }

            Player.Load(_currentStream);
            Player.Loop = loop;
            Player.Volume = 1.0;
            Player.Play();
        }

        public void Stop()
        {
            lock (_syncLock)
            {
                if (_player is object)
                {
                    _player.Stop();
                    _player.Dispose();
                    _player = null;
                }

                if (_currentStream is object) {
                    _currentStream.Dispose();
                    _currentStream = null;
                }
            }
        }
    }
}
