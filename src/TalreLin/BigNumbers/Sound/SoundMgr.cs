using UnityEngine;

namespace TalreLin.BigNumbers.Sound
{
    /// <summary>
    /// Plays clips from an audio source under the main camera.
    /// </summary>
    public static class SoundMgr
    {
        /// <summary>
        /// Plays the clip after the delay; a clip that does not loop has its object destroyed once it ends.
        /// </summary>
        public static AudioSource PlaySoundOnCam(AudioClip clip, float vol, bool loop, float delay)
        {
            var go = new GameObject("Sound " + (clip != null ? clip.name : "none"));
            var camera = Camera.main;
            if (camera != null)
            {
                go.transform.SetParent(camera.transform);
            }
            var audioSource = go.AddComponent<AudioSource>();
            audioSource.clip = clip;
            audioSource.volume = vol;
            audioSource.loop = loop;
            if (delay > 0f)
            {
                audioSource.PlayDelayed(delay);
            }
            else
            {
                audioSource.Play();
            }
            if (!loop && clip != null)
            {
                Object.Destroy(go, delay + clip.length);
            }
            return audioSource;
        }
    }
}
