/*
 * Forwards each clip to SoundMgr.PlaySoundOnCam and returns its AudioSource, which the player uses
 * for timing.
 */
using TalreLin.BigNumbers.Sound;
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech.Test
{
    public class TestSceneAudioPlayerBridge : INumberSentenceToSpeechAudioPlayerBridge
    {
        public AudioSource PlaySound(AudioClip audioClip)
        {
            return SoundMgr.PlaySoundOnCam(audioClip, 1f, false, 0f);
        }
    }
}
