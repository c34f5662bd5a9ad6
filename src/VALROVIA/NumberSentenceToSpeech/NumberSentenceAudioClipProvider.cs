using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Cysharp.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace VALROVIA.NumberSentenceToSpeech
{

    [Serializable]
    public class InitializeLanguageException : Exception
    {
        public InitializeLanguageException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class AudioClipLoadException : Exception
    {
        public AudioClipLoadException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class LanguageSupportException : Exception
    {
        public LanguageSupportException(string message)
            : base(message)
        {
        }
    }

    // implementation of the number sentence audio service
    public class NumberSentenceAudioClipProvider : INumberSentenceAudioClipProvider
    {
        private string[] baseFiles;
        private string[] winFiles;
        private string[] liaisonFiles;
        private string[] mathOperationFiles;
        private string[] noomsVoiceFiles;
        private string[] timeOfDayFiles;
        private string[] sharedSfxFiles;

        private string resourcesDir;
        private string twoLetterISOLanguageName;

        //languages can have a regional difference like 'french spellings' which is indicitated by an extra letter after the word
        private string languageRegion1;
        private string languageRegion2;

        //the noom voices are not noom number specific but users are taugh to associate this way
        private List<string>[] noomVoicesPerNumber = new List<string>[11];

        // index files for folders are stored in the addressable system because resource folders are not supported in a url manner for web downloads
        public async UniTask<string> InitializeLanguage(CultureInfo culture) {
            await LoadFileLists(culture);

            // An empty BASE index means the language has no clips; English lists are loaded before
            // throwing so the provider is still usable after the caller catches.
            if (baseFiles.Length == 0) {
                await LoadFileLists(new CultureInfo("en", false));
                throw new InitializeLanguageException("no language resources found for language with culture:" + culture + ". Defaulting to english");
            }

            return twoLetterISOLanguageName;
        }

        // index files for folders are stored in the addressable system because resource folders are not supported in a url manner for web downloads
        private async UniTask<string> LoadFileLists(CultureInfo culture) {
            twoLetterISOLanguageName = culture.TwoLetterISOLanguageName;

            languageRegion1 = GetLanguageAlternative1(culture);
            languageRegion2 = GetLanguageAlternative2(culture);
            // Every per-language folder below is looked up as an addressable key under this prefix
            // plus a '/List' index asset.
            resourcesDir = "Sound/Numbers/" + twoLetterISOLanguageName;

            baseFiles = await LoadFolderIndex(resourcesDir + "/BASE");
            winFiles = await LoadFolderIndex(resourcesDir + "/WIN");
            liaisonFiles = await LoadFolderIndex(resourcesDir + "/LIAISON");
            mathOperationFiles = await LoadFolderIndex(resourcesDir + "/MATH");
            noomsVoiceFiles = await LoadFolderIndex(resourcesDir + "/NOOMS");
            timeOfDayFiles = await LoadFolderIndex(resourcesDir + "/TIME");
            // Shared sound effects are language independent, so their index is not under the
            // language folder.
            sharedSfxFiles = await LoadFolderIndex("Sound/Numbers/int");

            // Must run after the NOOMS index is loaded, since it reads noomsVoiceFiles.
            FillNoomVoicesPerNumber();

            return twoLetterISOLanguageName;
        }

        //region means the language flavor eg. belgian vs swiss french, or norwegian nynorsk vs bokmal
        private string GetLanguageAlternative1(CultureInfo culture, bool isRiksmal = false) {
            switch (culture.Name) {
                case "fr-BE":
                    return "B";
                case "fr-CH":
                    return "S";
                case "nb-NO":
                    // With isRiksmal set, nb-NO falls through and gets no regional suffix.
                    if (!isRiksmal) return "ALT";
                    break;
                case "nn-NO":
                    return "ALT";
            }

            return string.Empty;
        }

        private string GetLanguageAlternative2(CultureInfo culture) {
            switch (culture.Name) {
                case "fr-CH":
                    return "B";
            }

            return string.Empty;
        }

        public bool HasAudioClipForNumber(NumberInfo numberInfo, NumberSentenceToSpeechConfig.SupportedLanguage currentLanguageConfig) {
            int resultCheckIfNumber;

            // Only whole numbers above 100 in AddressablePlusWeb mode are fetched from the web;
            // all others go through the local indexes.
            if (Int32.TryParse(numberInfo.Name, out resultCheckIfNumber) && resultCheckIfNumber > 100 && currentLanguageConfig.AssetsSource == NumberSentenceToSpeechConfig.LanguageAssetsSource.AddressablePlusWeb) {
                // numbers that consist of multiple audio files  foo's for each dight  are stored on the web
                //  in a pre-mixed single file and not in the addressables. This future needs URL hardcoded
                //as at the time this needed to be done the resource paths were not setup to support web assets
                numberInfo.Path = "https://files.example/App/family/audios/" + twoLetterISOLanguageName + "/" + numberInfo.Name;
                return true;
            }

            return HasResourceOrAddressableForNumber(numberInfo);
        }

        public void UnloadSentenceAudioClips(NumberSentencePlaybackData sentencePlaybackData) {
            // Web clips are plain runtime objects and are destroyed, while addressable clips must
            // go back through Release to drop their reference count.
            foreach (var audioClip in sentencePlaybackData.LoadedWebAudio.Values) 
                UnityEngine.Object.Destroy(audioClip);

            sentencePlaybackData.LoadedWebAudio.Clear();
            
            foreach (var audioClip in sentencePlaybackData.LoadedAddressableAudio.Values) 
                UnloadAudioClip(audioClip);

            sentencePlaybackData.LoadedAddressableAudio.Clear();

            // The token source is disposed here, so playback data cannot be reused for another
            // sentence without a new one.
            sentencePlaybackData.PlaybackCancellationTokenSource.Dispose();
            sentencePlaybackData.Words.Clear();
            sentencePlaybackData.AudioSource = null;
        }

        public void UnloadAudioClip(AudioClip loadedAudioClip) {
            Addressables.Release(loadedAudioClip);
        }

        public async UniTask<NumberSentencePlaybackData> LoadAudioClipsForSentence(NumberSentencePlaybackData playbackData) {
            var loadingClips = new List<UniTask<AudioClip>>();

            foreach (var numberInfo in playbackData.Words) {
                // Words already loaded in this sentence are skipped, so a repeated word loads its
                // clip once.
                if (playbackData.LoadedAddressableAudio.ContainsKey(numberInfo.Path) || playbackData.LoadedWebAudio.ContainsKey(numberInfo.Path))
                    continue;

                if (numberInfo.IsWebAsset)
                    loadingClips.Add(LoadWebAudio(numberInfo, playbackData));
                else
                    loadingClips.Add(LoadAudioClipResourceOrAddressable(numberInfo, playbackData));
            }

            // All clips load in parallel; if any load throws, the exception surfaces here.
            await UniTask.WhenAll(loadingClips);

            return playbackData;
        }

        private bool HasResourceOrAddressableForNumber(NumberInfo numberInfo) {
            //check if we do have a corresponding resource

            //WAIT never has a real file, it is like null in a function because it causes the term previous item to play twice
            if (numberInfo.Name == "WAIT")
                return true;

            //mathOperationFiles is a sanity check so languageand configurationwasloaded
            if (mathOperationFiles == null)
                Debug.LogError("language not initialized or StartLanguage() called without await so the initialization is still in progress");

            // Math and shared effect names are matched before regional variants, so they have no
            // accent versions.
            if (Array.IndexOf(mathOperationFiles, numberInfo.Name) != -1) {
                numberInfo.Path = resourcesDir + "/MATH/" + numberInfo.Name;
                return true;
            }

            if (Array.IndexOf(sharedSfxFiles, numberInfo.Name) != -1) {
                // Shared effects live in the language independent folder their index was read from.
                numberInfo.Path = "Sound/Numbers/int/" + numberInfo.Name;
                return true;
            }

            // we have to try first with the language region to get the right accent file. if that does not exist, we fall back to the regular one
            string fileName;

            // WIN, LIAISON and TIME words look in their own index first.
            if (numberInfo.Option == Option.WIN || numberInfo.Option == Option.LIAISON || numberInfo.Option == Option.TIME) {
                string[] indexToUse;
                switch (numberInfo.Option) {
                    case Option.WIN:
                        indexToUse = winFiles;
                        break;
                    case Option.LIAISON:
                        indexToUse = liaisonFiles;
                        break;
                    case Option.TIME:
                        indexToUse = timeOfDayFiles;
                        break;
                    default:
                        indexToUse = winFiles;
                        break;
                }

                //try with region alt
                fileName = numberInfo.Name + " " + languageRegion1 + " " + numberInfo.Option;
                if (Array.IndexOf(indexToUse, fileName) != -1) {
                    numberInfo.Path = resourcesDir + "/" + numberInfo.Option + "/" + fileName;
                    return true;
                }

                //try with region alt2
                fileName = numberInfo.Name + " " + languageRegion2 + " " + numberInfo.Option;
                if (Array.IndexOf(indexToUse, fileName) != -1) {
                    numberInfo.Path = resourcesDir + "/" + numberInfo.Option + "/" + fileName;
                    return true;
                }

                //try without language region
                fileName = numberInfo.Name + " " + numberInfo.Option;
                if (Array.IndexOf(indexToUse, fileName) != -1) {
                    numberInfo.Path = resourcesDir + "/" + numberInfo.Option + "/" + fileName;
                    return true;
                }
            }

            // try with region alt
            fileName = numberInfo.Name + " " + languageRegion1;
            if (Array.IndexOf(baseFiles, fileName) != -1) {
                numberInfo.Path = resourcesDir + "/BASE/" + fileName;
                return true;
            }

            // try with region alt2
            fileName = numberInfo.Name + " " + languageRegion2;
            if (Array.IndexOf(baseFiles, fileName) != -1) {
                numberInfo.Path = resourcesDir + "/BASE/" + fileName;
                return true;
            }

            //try without region alternatives
            fileName = numberInfo.Name;
            if (Array.IndexOf(baseFiles, fileName) != -1) {
                numberInfo.Path = resourcesDir + "/BASE/" + fileName;
                return true;
            }

            return false; // no corresponding resource
        }

        //while we cache those per numbers, they are never unloaded currently
        // noom voices are played like a number, though a noom voice has no number, it is a category
        public List<string> GetNoomsReactionsResoucePaths(int whichNum) {
            // whichNum must be between 0 and 10; the array has 11 slots.
            return noomVoicesPerNumber[whichNum];
        }

        //while we cache those per numbers, they are never unloaded currently
        public List<string> GetTutorialVoiceoverResourcePaths() {
            //not using numbers here, literally playing back a sentence
            var resourceNames = new List<string> {
                resourcesDir + "/WORDS/SLICE THE NOOM WITH YOUR FINGER",
                resourcesDir + "/WORDS/THE NOOM IS HUNGRY",
                resourcesDir + "/WORDS/TRADE COINS FOR THIS PRIZE",
                resourcesDir + "/WORDS/YOU NEED MORE COINS TO SELECT THIS PRIZE",
            };

            return resourceNames;
        }

        private void FillNoomVoicesPerNumber() {
            for (var i = 0; i < noomVoicesPerNumber.Length; i++)
                noomVoicesPerNumber[i] = new List<string>();

            for (var i = 0; i < noomsVoiceFiles.Length; i++) {
                // Nooms file names carry the number in characters 5 and 6, e.g. a two digit "03"
                // there; a name shorter or not numeric at that spot throws, and a number over 10
                // overflows the array.
                var whichNum = int.Parse(noomsVoiceFiles[i].Substring(5, 2));
                noomVoicesPerNumber[whichNum].Add("Sound/Numbers/" + twoLetterISOLanguageName + "/NOOMS/" + noomsVoiceFiles[i]);
            }
        }

        // index files for folders are stored in the addressable system because resource folders are not supported in a url manner for web downloads
        //, which is a requirement for family see gamedata Path comment
        private async UniTask<string[]> LoadFolderIndex(string directoryName) {
            var locHandle = Addressables.LoadResourceLocationsAsync(directoryName + "/List");
            await locHandle.Task;

            IList<IResourceLocation> loc;

            //an array would be more suitable as go throug the entries ones anyway
            //,but IList<IResourceLocation>   is very picky with casting to IEnumarable<T> but demands exactly this class
            if (locHandle.Status == AsyncOperationStatus.Succeeded) {
                loc = locHandle.Result;

                if (loc.Count == 0) {
                    Addressables.Release(locHandle);
                    //return empty list if folder is empty
                    return new string[] { };
                }

                if (loc.Count > 1) {
                    Debug.Log("Warning: more than 1 resource with path:" + directoryName + ". Using the first one of the list");
                }
            }
            else {
                Addressables.Release(locHandle);
                //return empty list if folder is not found
                return new string[] { };
            }

            var loadHandle = Addressables.LoadAssetAsync<TextAsset>(loc[0]);
            await loadHandle.Task;

            // The location handle is released only after the asset load completes, because loc[0]
            // comes from its result.
            Addressables.Release(locHandle);

            if (loadHandle.Status == AsyncOperationStatus.Succeeded) {
                // Splitting on both '\n' and '\r' with empty entries removed handles Windows and
                // Unix line endings alike.
                var indexFile = loadHandle.Result.text.Split(new[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);

                // The text has already been copied into the split array, so the asset can be
                // released at once.
                Addressables.Release(loadHandle);

                return indexFile;
            }
            
            Addressables.Release(loadHandle);
            
            //return empty list if we fail for any reason
            return new string[] { };
        }

        public async UniTask<AudioClip> LoadAudioClip(string path) {
            var locationsHandle = Addressables.LoadResourceLocationsAsync(path);
            await locationsHandle;

            IList<IResourceLocation> loc;
            if (locationsHandle.Status == AsyncOperationStatus.Succeeded) {
                loc = locationsHandle.Result;

                if (loc.Count == 0) {
                    Addressables.Release(locationsHandle);
                    throw new AudioClipLoadException("no resource with that name:" + path);
                }

                if (loc.Count > 1) {
                    Debug.Log("Warning: more than 1 resource with path:" + path + ". Using the first one of the list");
                }
            }
            else {
                Addressables.Release(locationsHandle);
                throw new AudioClipLoadException("failed to check addressable availabilty by name" + path);
            }

            var loadHandle = Addressables.LoadAssetAsync<AudioClip>(loc[0]);
            await loadHandle.Task;

            Addressables.Release(locationsHandle);

            // On success the load handle is kept, so the caller must later pass the clip to
            // UnloadAudioClip to release it.
            if (loadHandle.Status == AsyncOperationStatus.Succeeded) {
                return loadHandle.Result;
            }
            
            Addressables.Release(loadHandle);
            throw new AudioClipLoadException("failed to load AudioClip:" + path);
        }

        // returns the audioclip from the addressable system if it exists, and stores it in the playback information so it can be
        // released later
        private async UniTask<AudioClip> LoadAudioClipResourceOrAddressable(NumberInfo numberInfo, NumberSentencePlaybackData playbackData) {
            if (playbackData.LoadedAddressableAudio.ContainsKey(numberInfo.Path))
                //in case load is called on the same path multiple times
                return playbackData.LoadedAddressableAudio[numberInfo.Path];

            //register path before async loading, so that calls coming in at this time get the clip when finished
            playbackData.LoadedAddressableAudio.Add(numberInfo.Path, null);

            var loadedClip = await LoadAudioClip(numberInfo.Path);
            playbackData.LoadedAddressableAudio[numberInfo.Path] = loadedClip;
            return loadedClip;
        }

        // returns the audioclip downloaded from the web, and stores it in the playback information so it can be
        // released later
        private async UniTask<AudioClip> LoadWebAudio(NumberInfo numberInfo, NumberSentencePlaybackData playbackData) {
            if (playbackData.LoadedWebAudio.ContainsKey(numberInfo.Path))
                //in case load is called on the same path multiple times
                return playbackData.LoadedWebAudio[numberInfo.Path];

            //register path before async loading, so that calls coming in at this time get the clip when finished
            playbackData.LoadedWebAudio.Add(numberInfo.Path, null);

            Uri audioUri = new(numberInfo.Path);

            using UnityWebRequest www = new(audioUri);
            // Web clips are always decoded as MPEG.
            www.downloadHandler = new DownloadHandlerAudioClip(audioUri, AudioType.MPEG);

            await www.SendWebRequest();

            //actual playing is not started via callback but a polling loop so no need to call any callback
            var loadedClip = DownloadHandlerAudioClip.GetContent(www);

            playbackData.LoadedWebAudio[numberInfo.Path] = loadedClip;

            return loadedClip;
        }
    }
}
