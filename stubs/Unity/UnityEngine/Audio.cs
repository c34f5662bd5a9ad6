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
        private float startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        private bool isPlayingValue;

        public bool isPlaying => isPlayingValue && clip != null && (loop || Time.realtimeSinceStartup - startedAt < clip.length);

        public float time => isPlaying ? Time.realtimeSinceStartup - startedAt : 0f;

        public void Play()
        {
            if (clip == null) return;
            startedAt = Time.realtimeSinceStartup;
            isPlayingValue = true;
            lock (Application.ScreenOutput)
                Application.ScreenOutput.WriteLine("Audio: plays '" + clip.name + "' (" + clip.length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s)");
        }

        public void PlayDelayed(float delay) => Runtime.Schedule(() => true, Play);

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            var previous = clip;
            clip = oneShot;
            Play();
            clip = previous ?? oneShot;
        }

        public void Stop()
        {
            if (isPlayingValue && clip != null)
                lock (Application.ScreenOutput)
                    Application.ScreenOutput.WriteLine("Audio: stops '" + clip.name + "'");
            isPlayingValue = false;
        }

        public void Pause() => isPlayingValue = false;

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

    /// <summary>Keeps the triggers and parameters it is given; nothing is animated.</summary>
    public sealed class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, object> parameters = new System.Collections.Generic.Dictionary<string, object>();

        public string LastTrigger { get; private set; }

        public void SetTrigger(string name)
        {
            LastTrigger = name;
            parameters[name] = true;
        }

        public void ResetTrigger(string name) => parameters.Remove(name);

        public void SetBool(string name, bool value) => parameters[name] = value;

        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;

        public void SetFloat(string name, float value) => parameters[name] = value;

        public void SetInteger(string name, int value) => parameters[name] = value;

        public void Play(string stateName) => LastTrigger = stateName;
    }
}
