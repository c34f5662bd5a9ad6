/*
 * Contracts for speaking number sentences: a player that builds and plays sentences and refers to
 * each by the int id it returns, a decomposer that turns a list of words into NumberInfo entries,
 * a clip provider that loads and unloads the clips for a sentence's playback data, and a bridge
 * that plays one clip. The player, the decomposer and the provider each take a culture through
 * InitializeLanguage, and every ending style defaults to Option.BASE.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    /// <summary>
    /// Plays one clip for the player and returns the source that plays it.
    /// </summary>
    public interface INumberSentenceToSpeechAudioPlayerBridge
    {
        AudioSource PlaySound(AudioClip audioClip);
    }

    public interface INumberSentenceToSpeechPlayer
    {
        UniTask<string> InitializeLanguage(CultureInfo culture);
        UniTask<NumberSentencePlaybackData> CreateSentence(List<string> numberSentence, Option endingStyle = Option.BASE);
        int PlayNumberSentence(List<string> numberSentence, Option endingStyle = Option.BASE, Action<int> startPlayCallback = null);
        /// <summary>
        /// Takes data already built by CreateSentence, so the awaited building happens before this
        /// call, which returns an id at once.
        /// </summary>
        int PlayNumberSentence(NumberSentencePlaybackData sentencePlaybackData, Action<int> startPlayCallback = null);
        int PlayNumber(int numberToPlay, Option option = Option.BASE, Action<int> startPlayCallback = null);
        bool IsPlayingSentence(int sentenceID);
        int CountRemainingWordsToPlayInSentence(int sentenceID);
        void ReplaceEndWithNewSequence(int sentenceID, int howManyWordsToCut, List<string> newSequence);
        void AbortSentencePlayback(int sentenceID);
        void AbortAllSentencesPlayback();
    }

    public interface INumberSentenceDecomposer
    {
        bool IsInitialized { get; }
        UniTask<string> InitializeLanguage(CultureInfo culture);
        List<NumberInfo> DecomposeSentenceIntoNumberInfos(List<string> numberSentence, Option endingStyle = Option.BASE);
    }

    public interface INumberSentenceAudioClipProvider
    {
        UniTask<string> InitializeLanguage(CultureInfo culture);
        bool HasAudioClipForNumber(NumberInfo numberInfo, NumberSentenceToSpeechConfig.SupportedLanguage currentLanguageConfig);
        UniTask<NumberSentencePlaybackData> LoadAudioClipsForSentence(NumberSentencePlaybackData playbackData);
        /// <summary>
        /// Counterpart of LoadAudioClipsForSentence for the same playback data, as UnloadAudioClip
        /// is of LoadAudioClip.
        /// </summary>
        void UnloadSentenceAudioClips(NumberSentencePlaybackData sentencePlaybackData);
        UniTask<AudioClip> LoadAudioClip(string path);
        void UnloadAudioClip(AudioClip loadedAudioClip);
        List<string> GetNoomsReactionsResoucePaths(int whichNum);
        List<string> GetTutorialVoiceoverResourcePaths();
    }
}
