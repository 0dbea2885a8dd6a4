/*
 * Audio playback contract: play a named file, optionally looping, or stop.
 */
namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IAudioService
    {
        void Play(string filename, bool loop = false);
        void Stop();
    }
}
