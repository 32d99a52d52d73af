// Stand-in for Plugin.Maui.Audio (AudioManager, IAudioPlayer): takes the sound stream and records that it played.
namespace Plugin.Maui.Audio
{
    public interface IAudioPlayer
    {
        void Play();
    }

    public interface IAudioManager
    {
        IAudioPlayer CreatePlayer(Stream audioStream);
    }

    public class AudioManager : IAudioManager
    {
        public static IAudioManager Current { get; } = new AudioManager();

        /// <summary>The sounds played, in order: the bytes of each stream.</summary>
        public static readonly List<byte[]> Played = new();

        public IAudioPlayer CreatePlayer(Stream audioStream)
        {
            var ms = new MemoryStream();
            audioStream.CopyTo(ms);
            return new Player(ms.ToArray());
        }

        sealed class Player(byte[] sound) : IAudioPlayer
        {
            public void Play() { lock (Played) Played.Add(sound); Console.WriteLine($"! Son joué ({sound.Length} octets)"); }
        }
    }
}
