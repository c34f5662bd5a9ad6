/*
 * Coordinates number speech: it loads the config from Resources, builds the clip provider and
 * decomposer, and forwards language setup to the decomposer. Each play request decomposes the
 * sentence, wraps it in a NumberSentencePlaybackData with its clips loaded, starts the first word
 * and adds the sentence to the playing list. A per-sentence await polls UpdateSentencePlayback on
 * every Update; that method starts each next word once the current one's end time passes and
 * unloads finished sentences. Public calls return early while the decomposer is not initialized,
 * and sentences are addressed by Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    // This is the main class in this module
    // It coordinates decomposition into playable sounds and their playback
    public class NumberSentenceToSpeechPlayer : INumberSentenceToSpeechPlayer
    {
        /// <summary>
        /// One field shared by all sentences: each new playback overwrites it, and PlayNextWord
        /// invokes whichever callback was stored last.
        /// </summary>
        private Action<int> startPlayCallBack;
        private INumberSentenceToSpeechAudioPlayerBridge audioPlayerBridge;
        private NumberSentenceDecomposer decomposer;
        private NumberSentenceAudioClipProvider audioClipProvider;
        public NumberSentenceDecomposer Decomposer => decomposer;
        public NumberSentenceAudioClipProvider AudioClipProvider => audioClipProvider;

        /// <summary>
        /// Sentences started and not yet finished or aborted; UpdateSentencePlayback and every
        /// Id-based query work on this list.
        /// </summary>
        private List<NumberSentencePlaybackData> sentencesCurrentlyPlaying = new List<NumberSentencePlaybackData>();

        public NumberSentenceToSpeechPlayer(INumberSentenceToSpeechAudioPlayerBridge audioPlayerBridge)
        {
            if (audioPlayerBridge == null)
            {
                throw new Exception("AudioPlayerBridge is null");
            }
            this.audioPlayerBridge = audioPlayerBridge;
            
            // Needs an asset named NumberSentenceToSpeechConfig in a Resources folder, or
            // construction throws.
            var config = Resources.Load<NumberSentenceToSpeechConfig>("NumberSentenceToSpeechConfig");
            if (config == null)
            {
                throw new Exception("Missing NumberSentenceToSpeechConfig. Create one on the Resources folder");
            }

            audioClipProvider = new NumberSentenceAudioClipProvider();
            decomposer = new NumberSentenceDecomposer(config, audioClipProvider);
        }
        

        public async UniTask<string> InitializeLanguage(CultureInfo culture)
        {
            return await decomposer.InitializeLanguage(culture);
        }

        private bool CheckInitialized()
        {
            if (!decomposer.IsInitialized)
            {
                Debug.Log("not initialized or initialization in progress (downloading remote language pack)");
            }

            return decomposer.IsInitialized;
        }

        public async UniTask<NumberSentencePlaybackData> CreateSentence(List<string> numberSentence, Option endingStyle = Option.BASE)
        {
            if (!CheckInitialized())
            {
                return null;
            }
            
            var result = decomposer.DecomposeSentenceIntoNumberInfos(numberSentence, endingStyle);
            var sentencePlaybackData = new NumberSentencePlaybackData(result);
            // Clips are loaded through the provider before the sentence is handed back for
            // playback.
            return await audioClipProvider.LoadAudioClipsForSentence(sentencePlaybackData);
        }

        public int PlayNumberSentence(List<string> numberSentence, Option endingStyle = Option.BASE,
            Action<int> startPlayCallback = null)
        {
            if (!CheckInitialized())
            {
                return -1;
            }
            // The task runs unawaited, but its synchronous start reaches the
            // NumberSentencePlaybackData constructor before the first await, so
            // TotalSentencesCreated already equals the new sentence's Id when it is returned
            // below.
            PlayNumberSentenceTask(numberSentence, endingStyle, startPlayCallback).Forget();
            return NumberSentencePlaybackData.TotalSentencesCreated;
        }
        
        public int PlayNumberSentence(NumberSentencePlaybackData sentencePlaybackData, Action<int> startPlayCallback = null)
        {
            if (!CheckInitialized())
            {
                return -1;
            }
            
            PlayNumberSentenceTask(sentencePlaybackData, startPlayCallback).Forget(); 
            return sentencePlaybackData.Id;
        }

        public int PlayNumber(int numberToPlay, Option option = Option.BASE, Action<int> startPlayCallback = null)
        {
            if (!CheckInitialized())
            {
                return -1;
            }
            var numberSentence = new List<string>();
            numberSentence.Add(numberToPlay.ToString());
            PlayNumberSentence(numberSentence, option, startPlayCallback);
            // The same counter value the nested call returned, i.e. the new sentence's Id.
            return NumberSentencePlaybackData.TotalSentencesCreated;
        }

        private async UniTask<int> PlayNumberSentenceTask(List<string> numberSentence, Option endingStyle = Option.BASE, Action<int> startPlayCallback = null)
        {
            var sentencePlaybackData = await CreateSentence(numberSentence, endingStyle);
            return await PlayNumberSentenceTask(sentencePlaybackData, startPlayCallback);
        }

        private async UniTask<int> PlayNumberSentenceTask(NumberSentencePlaybackData sentencePlaybackData, Action<int> startPlayCallback = null)
        {
            startPlayCallBack = startPlayCallback;
            
            // The first word starts before the sentence joins the list; PlayNextWord indexes Words
            // directly, so an empty word list throws here.
            PlayNextWord(sentencePlaybackData);
            sentencesCurrentlyPlaying.Add(sentencePlaybackData);

            // NOTE: This looks sketchy. We should use an observer pattern or event instead. But at least we do when the cancellation token source is set.
            await UniTask.WaitUntil(() =>
            {
                // Each waiting sentence's predicate runs UpdateSentencePlayback, which advances
                // all playing sentences. The wait ends once this sentence is no longer playing, or
                // with a cancellation when AbortSentencePlayback cancels its token.
                UpdateSentencePlayback();
                return !IsPlayingSentence(sentencePlaybackData.Id);
            }, PlayerLoopTiming.Update, sentencePlaybackData.PlaybackCancellationTokenSource.Token);
            return sentencePlaybackData.Id;
        }

        // gets called every Update
        private void UpdateSentencePlayback()
        {
            // A sentence advances only when its current word has reached its end time; after the
            // last word it is only flagged, because removing it inside this foreach would break
            // the enumeration.
            foreach (var numberSentencePlaybackData in sentencesCurrentlyPlaying)
            {
                if ( numberSentencePlaybackData.IsSentencePlaybackInProgress)
                {
                    if (numberSentencePlaybackData.IsCurrentWordPlaybackComplete())
                    {
                        numberSentencePlaybackData.CurrentWordToPlay++;
                        if (numberSentencePlaybackData.CurrentWordToPlay < numberSentencePlaybackData.Words.Count)
                        {
                            // If PlayNextWord fails, the end time stays in the past, so that word
                            // is passed over on the next update.
                            PlayNextWord(numberSentencePlaybackData);
                        }
                        else
                        {
                            numberSentencePlaybackData.IsSentencePlaybackInProgress = false;
                        }
                    }
                }
            }
            
            // kill completed sentences in reverse order
            for (int i = sentencesCurrentlyPlaying.Count-1; i >= 0; i--)
            {
                // The return means at most one finished sentence is unloaded and removed per call;
                // others go on later calls.
                if (!sentencesCurrentlyPlaying[i].IsSentencePlaybackInProgress)
                {
                    audioClipProvider.UnloadSentenceAudioClips(sentencesCurrentlyPlaying[i]);
                    sentencesCurrentlyPlaying.Remove(sentencesCurrentlyPlaying[i]);
                    return;
                }   
            }
        }

        public bool IsPlayingSentence(int sentenceID)
        {
            if (!CheckInitialized())
            {
                return false;
            }
            var sentence = sentencesCurrentlyPlaying.Find(s => s.Id == sentenceID);
            // Between words this stays true only because the wait predicate calls
            // UpdateSentencePlayback first, which has already started the next word; an unknown Id
            // gives false.
            return sentence != null && !sentence.IsCurrentWordPlaybackComplete();
        }

        public int CountRemainingWordsToPlayInSentence(int sentenceID)
        {
            if (!CheckInitialized())
            {
                return 0;
            }
            for (var i = 0; i < sentencesCurrentlyPlaying.Count; i++)
            {
                var numberSentencePlaybackData = sentencesCurrentlyPlaying[i];
                if (numberSentencePlaybackData.Id == sentenceID)
                {
                    // Counts the words after the current one, e.g. 5 words with index 2 playing
                    // gives 2.
                    return numberSentencePlaybackData.Words.Count - 1 - numberSentencePlaybackData.CurrentWordToPlay;
                }
            }
            return 0;
        }

        public void ReplaceEndWithNewSequence(int sentenceID, int howManyWordsToCut, List<string> newSequence)
        {
            if (!CheckInitialized())
            {
                return;
            }
            for (var i = 0; i < sentencesCurrentlyPlaying.Count; i++)
            {
                var numberSentencePlaybackData = sentencesCurrentlyPlaying[i];
                if (numberSentencePlaybackData.Id == sentenceID)
                {
                    // E.g. 6 words with 2 to cut removes indices 4 and 5. A cut of 0, or of more
                    // words than the list holds, removes nothing, yet the new sequence is still
                    // appended.
                    var cutFrom = numberSentencePlaybackData.Words.Count - howManyWordsToCut;
                    if (cutFrom >= 0 && cutFrom < numberSentencePlaybackData.Words.Count)
                    {
                        numberSentencePlaybackData.Words.RemoveRange(cutFrom, howManyWordsToCut);
                    }

                    // Every appended word uses LIAISON, the last one included, because LIAISON is
                    // also passed as the ending style.
                    var numberInfoList = decomposer.DecomposeSentenceIntoNumberInfos(newSequence, Option.LIAISON);
                    numberSentencePlaybackData.Words.AddRange(numberInfoList);
                    return;
                }
            }
        }
        
        public void AbortSentencePlayback(int sentenceID)
        {
            if (!CheckInitialized())
            {
                return;
            }
            for (var i = 0; i < sentencesCurrentlyPlaying.Count; i++)
            {
                if (sentencesCurrentlyPlaying[i].Id == sentenceID)
                {
                    AbortSentencePlayback(sentencesCurrentlyPlaying[i]);
                    // Removed here directly instead of waiting for UpdateSentencePlayback; its
                    // clips were already unloaded by the overload above.
                    sentencesCurrentlyPlaying.RemoveAt(i);
                    return;
                }
            }
        }

        public void AbortAllSentencesPlayback()
        {
            if (!CheckInitialized())
            {
                return;
            }
            for (var i = 0; i < sentencesCurrentlyPlaying.Count; i++)
            {
                // Every sentence is stopped and unloaded first, then the list is cleared in one
                // step.
                AbortSentencePlayback(sentencesCurrentlyPlaying[i]);
            }
            sentencesCurrentlyPlaying.Clear();
        }
        
        private void AbortSentencePlayback(NumberSentencePlaybackData sentence)
        {
            // Cancelling ends this sentence's WaitUntil loop, so it stops polling.
            sentence.PlaybackCancellationTokenSource.Cancel();
            if (sentence.AudioSource != null)
            {
                sentence.AudioSource.Stop();
            }
            
            audioClipProvider.UnloadSentenceAudioClips(sentence);
        }
        
        // return false if no audio found
        // return true if audio or audio is replaced by something else
        private bool PlayNextWord(NumberSentencePlaybackData sentencePlaybackData)
        {
            if (audioPlayerBridge == null)
            {
                Debug.LogException(new Exception("AudioPlayerBridge is null, can't play"));
                return false;
            }
            
            // The callback receives the index of the word about to start, WAIT pauses included.
            startPlayCallBack?.Invoke(sentencePlaybackData.CurrentWordToPlay);
            
            var numberInfo = sentencePlaybackData.Words[sentencePlaybackData.CurrentWordToPlay];
            // "WAIT" entries play no clip: the AudioSource is cleared and the word lasts
            // WaitLength seconds.
            if (numberInfo.Name == "WAIT")
            {
                sentencePlaybackData.AudioSource = null;
                sentencePlaybackData.CurrentWordStartTime = Time.realtimeSinceStartup;
                sentencePlaybackData.CurrentWordEndTime = sentencePlaybackData.CurrentWordStartTime +  numberInfo.WaitLength;
                return true;
            }
            
            var audioClip = sentencePlaybackData.GetAudioClipForNumber(numberInfo);
            var audioSource = audioPlayerBridge.PlaySound(audioClip);
            // A failed start returns without touching the end time, so the word counts as complete
            // on the next update and is passed over.
            if (audioSource == null || audioSource.clip == null)
            {
                Debug.LogException(new Exception("PlayNextWord : Can't play sound => " + numberInfo.Path));
                return false;
            }
            sentencePlaybackData.AudioSource = audioSource;
            sentencePlaybackData.CurrentWordStartTime = Time.realtimeSinceStartup;
            // The end is the start plus the clip length, e.g. a 0.6 s clip started at 12.0 s ends
            // at 12.6 s.
            sentencePlaybackData.CurrentWordEndTime = sentencePlaybackData.CurrentWordStartTime + audioSource.clip.length;
            return true;
        }
    }
}
