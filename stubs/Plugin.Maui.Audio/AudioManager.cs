// Stand-in for Plugin.Maui.Audio (AudioManager, IAudioPlayer): takes the sound stream and prints that it played.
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

        public IAudioPlayer CreatePlayer(Stream audioStream)
        {
            var ms = new MemoryStream();
            audioStream.CopyTo(ms);
            return new Player(ms.ToArray());
        }

        sealed class Player(byte[] sound) : IAudioPlayer
        {
            public void Play() => Console.WriteLine($"! Son joué ({sound.Length} octets)");
        }
    }
}
