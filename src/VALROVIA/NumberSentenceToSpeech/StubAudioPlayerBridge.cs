/*
 * Minimal audio bridge that plays each clip on a new AudioSource parented to the main camera and
 * returns it.
 */
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    public class StubAudioPlayerBridge : INumberSentenceToSpeechAudioPlayerBridge
    {
        private Transform mainCamera;
        
        public AudioSource PlaySound(AudioClip audioClip)
        {
            if (mainCamera == null)
            {
                mainCamera = Camera.main.transform;
            }
            // Each call creates a new GameObject under the camera, destroyed once its clip has
            // played.
            var go =  new GameObject();
            go.transform.SetParent(mainCamera);
            var audioSource = go.AddComponent<AudioSource>();
            audioSource.clip = audioClip;
            audioSource.Play();
            // A null clip gets no delay, and its AudioSource has no clip, which PlayNextWord
            // treats as a failed start.
            Object.Destroy(go, audioClip != null ? audioClip.length : 0f);
            return audioSource;
        }
    }
}
