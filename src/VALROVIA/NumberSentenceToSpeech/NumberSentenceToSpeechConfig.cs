/*
 * ScriptableObject asset listing the languages the number speech supports, each with a two-letter
 * code and the source its clips come from; the player loads it from Resources under the name
 * NumberSentenceToSpeechConfig.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    [CreateAssetMenu(fileName = "NumberSentenceToSpeechConfig", menuName = "Northwind/NumberSentenceToSpeechConfig", order = 2)]
    public class NumberSentenceToSpeechConfig : ScriptableObject
    {
        public enum LanguageAssetsSource { Resources, AddressablePlusWeb }
        
        [Serializable]
        public class SupportedLanguage
        {
            [SerializeField] private string languageCode;
            [SerializeField] private LanguageAssetsSource assetsSource;
            
            public string LanguageCode => languageCode;
            public LanguageAssetsSource AssetsSource => assetsSource;
        }

        /// <summary>
        /// Order matters: the decomposer takes the first entry whose code matches.
        /// </summary>
        [SerializeField] private List<SupportedLanguage> supportedLanguages = new List<SupportedLanguage>();
        public List<SupportedLanguage> SupportedLanguages => supportedLanguages;
    }
}
