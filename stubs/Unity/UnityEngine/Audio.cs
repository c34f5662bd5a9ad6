// Stand-in for the engine's audio: a clip has a length; a source plays it for that long in frame
// time and prints what it plays on the device's screen. Nothing is heard.
using System.Linq;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    /// <summary>A blank placeholder clip: silence of a given length.</summary>
    public class AudioClip : Object
    {
        public const float DefaultLength = 0.3f;

        public float length { get; set; } = DefaultLength;

        public static AudioClip Create(string name, float length) => new AudioClip { name = name, length = length };
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        private bool isPlayingValue;

        public void Play()
        {
            if (clip == null) return;
            isPlayingValue = true;
            lock (Application.ScreenOutput)
                Application.ScreenOutput.WriteLine("Audio: plays '" + clip.name + "' (" + clip.length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s)");
        }

        public void PlayDelayed(float delay) => Runtime.Schedule(() => true, Play);

        public void Stop()
        {
            if (isPlayingValue && clip != null)
                lock (Application.ScreenOutput)
                    Application.ScreenOutput.WriteLine("Audio: stops '" + clip.name + "'");
            isPlayingValue = false;
        }

        /// <summary>Plays the clip from a new object at the position, removed when the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.Play();
            Object.Destroy(go, clip.length);
        }
    }

    /// <summary>Takes the triggers and parameters it is given; nothing is animated.</summary>
    public sealed class Animator : Behaviour
    {
        public void SetTrigger(string name)
        {
        }

        public void SetBool(string name, bool value)
        {
        }
    }
}
