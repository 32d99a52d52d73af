// Stand-in for Plugin.Maui.Audio (AudioManager, IAudioPlayer): takes the sound stream and prints that it played; the playback ends at once.
namespace Plugin.Maui.Audio
{
    public interface IAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;
        void Play();
    }

    public interface IAudioManager
    {
        IAudioPlayer CreatePlayer(Stream audioStream);
    }

    public class AudioManager : IAudioManager
    {
        public static IAudioManager Current { get; } = new AudioManager();

        public IAudioPlayer CreatePlayer(Stream audioStream)
        {
            var ms = new MemoryStream();
            audioStream.CopyTo(ms);
            return new Player(ms.ToArray());
        }

        sealed class Player(byte[] sound) : IAudioPlayer
        {
            public event EventHandler? PlaybackEnded;
            public void Play() { Console.WriteLine($"! Son joué ({sound.Length} octets)"); PlaybackEnded?.Invoke(this, EventArgs.Empty); }
            public void Dispose() { }
        }
    }
}
