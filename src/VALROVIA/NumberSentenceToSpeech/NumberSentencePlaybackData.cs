/*
 * Holds one sentence's playback state, which the player advances each frame: the decomposed words,
 * the index of the word playing, its start and end times in real time, and the AudioSource in use.
 * It also keeps the preloaded clips keyed by path and a cancellation source for the player's wait
 * loop.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    // this class stores all the information to play a sentence
    public class NumberSentencePlaybackData
    {
        /// <summary>
        /// Static counter shared by all instances; each constructor pre-increments it, so the first
        /// sentence gets Id 1 and the player can return this value as the newest sentence's Id.
        /// </summary>
        public static int TotalSentencesCreated;
        public AudioSource AudioSource { get; set; }
        public float CurrentWordStartTime { get; set; }
        public float CurrentWordEndTime { get; set; }
        public int CurrentWordToPlay { get; set; }
        public int Id { get; }
        public bool IsSentencePlaybackInProgress { get; set; }
        public Dictionary<string, AudioClip> LoadedWebAudio { get; set; }
        public Dictionary<string, AudioClip> LoadedAddressableAudio { get; set; }
        public List<NumberInfo> Words { get; set; }
        public CancellationTokenSource PlaybackCancellationTokenSource { get; }

        public NumberSentencePlaybackData(List<NumberInfo> decomposedNumberInfoList)
        {
            Id = ++TotalSentencesCreated;
            Words = decomposedNumberInfoList;
            // With an end time of 0 the word counts as complete at once, so a first word that
            // fails to start is passed over on the next update.
            CurrentWordEndTime = 0;
            CurrentWordToPlay = 0;
            IsSentencePlaybackInProgress = true;
            LoadedWebAudio = new Dictionary<string, AudioClip>();
            LoadedAddressableAudio = new Dictionary<string, AudioClip>();
            PlaybackCancellationTokenSource = new CancellationTokenSource();
        }

        public bool IsCurrentWordPlaybackComplete()
        {
            // A word counts as done 50 ms before its end time, e.g. a 0.8 s clip started at 10.0 s
            // is complete from 10.75 s, so the next word starts that much early.
            var offset = 0.05f;
            return Time.realtimeSinceStartup >= CurrentWordEndTime - offset;
        }

        public AudioClip GetAudioClipForNumber(NumberInfo numberInfo)
        {
            // Web-loaded clips win over addressable ones with the same Path; null comes back when
            // neither dictionary holds it.
            if (LoadedWebAudio.ContainsKey(numberInfo.Path))
            {
                return LoadedWebAudio[numberInfo.Path];
            }

            if (LoadedAddressableAudio.ContainsKey(numberInfo.Path))
            {
                return LoadedAddressableAudio[numberInfo.Path];
            }

            Debug.LogError("not preloaded loaded:" + numberInfo.Path);
            return null;
        }
    }
}
