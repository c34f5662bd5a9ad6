/*
 * Turns a sentence of words and numbers into the ordered list of NumberInfo pieces that have
 * recorded clips in the current language. InitializeLanguage must run first: it picks the matching
 * SupportedLanguage from the config, stores the two-letter code, and awaits the clip provider's
 * language setup, with IsInitialized false until that await ends. Decomposition then asks the
 * provider, piece by piece, whether a clip exists. A word with its own clip passes through whole,
 * and other integers are split into place-value pieces by a shared scheme or a separate Chinese
 * scheme. Pieces without a clip are dropped, and the language code and selected config are the
 * state all these steps share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace VALROVIA.NumberSentenceToSpeech
{
    // This class decomposes a complex sentence into a queue of sounds that need to be played
    // It also manages initialization of audio assets per language because these assets depend on what language the player is in
    public class NumberSentenceDecomposer: INumberSentenceDecomposer
    {
        // initialization and language management
        private enum InitializationStatus { NotInitialized, InitializationInProgress, Initialized }
        /// <summary>
        /// True only after InitializeLanguage has finished; during the awaited provider setup the
        /// status is InitializationInProgress and this reads false, which the player's
        /// CheckInitialized uses to refuse calls.
        /// </summary>
        public bool IsInitialized => initializationStatus == InitializationStatus.Initialized;
        private InitializationStatus initializationStatus = InitializationStatus.NotInitialized;
        /// <summary>
        /// Two-letter code of the active language, e.g. "fr" for a fr-BE culture; DecomposeWord
        /// branches on "zh", "pt" and "sv". Only SelectConfigForLanguage writes it.
        /// </summary>
        private string twoLetterISOLanguageName;

        // dependencies
        private NumberSentenceAudioClipProvider audioClipProvider;
        private NumberSentenceToSpeechConfig config;
        /// <summary>
        /// Entry for the active language, passed along with every HasAudioClipForNumber query.
        /// </summary>
        private NumberSentenceToSpeechConfig.SupportedLanguage currentLanguageConfig;
        
        // constructor
        public NumberSentenceDecomposer(NumberSentenceToSpeechConfig config, NumberSentenceAudioClipProvider audioClipProvider)
        {
            this.config = config;
            this.audioClipProvider = audioClipProvider;
        }

        // initialization and language management
        public async UniTask<string> InitializeLanguage(CultureInfo culture)
        {
            // The language is resolved before the status changes, so an unsupported code throws
            // LanguageSupportException out of this method and leaves initializationStatus and
            // currentLanguageConfig untouched.
            currentLanguageConfig = SelectConfigForLanguage(culture.TwoLetterISOLanguageName);
            initializationStatus = InitializationStatus.InitializationInProgress;
            try
            {
                // Only InitializeLanguageException is caught here; any other exception propagates
                // with the status left at InitializationInProgress.
                await audioClipProvider.InitializeLanguage(culture);
            }
            catch (InitializeLanguageException e)
            {
                // let's not allow the game to die in case something fails during initialization, let's fallback to English
                Debug.LogException(new Exception(e.Message));
                // If English is also absent from the config this call throws too, and the status
                // stays InitializationInProgress.
                currentLanguageConfig = SelectConfigForLanguage("en");
            }
            initializationStatus = InitializationStatus.Initialized;
            // Returns the code actually in use, which is "en" after a fallback, so the caller can
            // tell that the requested language was replaced.
            return twoLetterISOLanguageName;
        }
        
        private NumberSentenceToSpeechConfig.SupportedLanguage SelectConfigForLanguage(string selectedTwoLetterISOLanguageName)
        {
            // The first entry whose LanguageCode equals the code wins; string equality is
            // case-sensitive, so "FR" would not match an entry "fr".
            var retVal = config.SupportedLanguages.FirstOrDefault(x => x.LanguageCode == selectedTwoLetterISOLanguageName);
            if (retVal == null)
            {
                throw new LanguageSupportException("no support for language:" + selectedTwoLetterISOLanguageName + ". Check NumberSentenceToSpeechConfig for supported languages");
            }

            // Set only once the language is found, so a refused language leaves the code as it was.
            twoLetterISOLanguageName = selectedTwoLetterISOLanguageName;
            return retVal;
        }


        // This method waits initialization to finish before decomposing words
        public List<NumberInfo> DecomposeSentenceIntoNumberInfos(List<string> numberSentence, Option endingStyle = Option.BASE)
        {
            // Concatenates per-word decompositions in order. For TIME every word is decomposed as
            // TIME; otherwise every word but the last gets LIAISON and only the last carries
            // endingStyle, e.g. {"12","PLUS","5"} with BASE gives 12 and PLUS as LIAISON and 5 as
            // BASE.
            var retVal = new List<NumberInfo>();
            if (endingStyle == Option.TIME)
            {
                for (int i = 0, numberOfItemsInSentence = numberSentence.Count; i < numberOfItemsInSentence; i++)
                {
                    retVal.AddRange(DecomposeWord(new NumberInfo(numberSentence[i], Option.TIME)));
                }
            }
            else
            {
                // This path needs at least one word: with an empty list lastItem is -1 and the
                // final indexer throws ArgumentOutOfRangeException.
                int lastItem = numberSentence.Count-1;
                for (int i = 0; i < lastItem; i++)
                {
                    retVal.AddRange(DecomposeWord(new NumberInfo(numberSentence[i], Option.LIAISON)));
                }
                retVal.AddRange(DecomposeWord(new NumberInfo(numberSentence[lastItem], endingStyle)));
            }
            return retVal;
        }
        
        private List<NumberInfo> DecomposeWord(NumberInfo numberInfo)
        {
            // Chinese counts large numbers in ten-thousands, so it is routed away before the
            // shared place-value logic.
            if (twoLetterISOLanguageName == "zh")
            {
                return DecomposeWord_zhcn(numberInfo);
            }

            var retVal = new List<NumberInfo>();
            
            if (numberInfo.Option == Option.TIME)
            {
                // TIME words are looked up in normalized form, so e.g. "première" is queried as
                // "PREMIE_RE".
                numberInfo.Name = ToUpperWithoutDiacritics(numberInfo.Name);
            }
        
            // A word with its own clip, a number recorded whole such as "12" or a label such as
            // "PLUS", is returned unsplit; splitting happens only when no whole clip exists.
            if (audioClipProvider.HasAudioClipForNumber(numberInfo, currentLanguageConfig))
            {
                retVal.Add(numberInfo);
                return retVal;
            }
            
            // A word that is neither recorded nor an Int32 is logged and replaced by the "PLUS"
            // clip when that exists; otherwise the word yields no pieces.
            if (!Int32.TryParse(numberInfo.Name, out var numberToPlay))
            {
                Debug.LogException(new Exception("Unknown sound (" + numberInfo.Name + ") in current language (" + twoLetterISOLanguageName + ")"));
                var plusNumberInfo = new NumberInfo("PLUS", numberInfo.Option);
                if (audioClipProvider.HasAudioClipForNumber(plusNumberInfo, currentLanguageConfig))
                {
                    retVal.Add(plusNumberInfo);
                }
                return retVal;
            }
            
            // unit
            var digit_1 = numberToPlay % 10;

            // tens*10
            var digit_10 = ((numberToPlay / 10) % 10) * 10;
            
            // hundreds*100
            var digit_100 = ((numberToPlay / 100) % 10) * 100;
            
            // thousand*1000
            var digit_1000 = ((numberToPlay / 1000) % 10) * 1000;
            
            // tenthousands*10000
            var digit_10000 = ((numberToPlay / 10000) % 10) * 10000;
            
            // hundredthousands*100000
            var digit_100000 = ((numberToPlay / 100000) % 10) * 100000;
            
            // Each digit_N holds one decimal digit times its place value, e.g. 123456 gives
            // 100000, 20000, 3000, 400, 50 and 6; digits above the hundred-thousands place are not
            // extracted. From 10000 up the thousands are spoken as a hundreds part and a two-digit
            // part before "1000 MILLIER", so 123456 yields "100", "23", "1000 MILLIER", then "400"
            // and "56" below.
            if (numberToPlay >= 10000)
            {
                // The two-digit count of thousands, e.g. (20000 + 3000) / 1000 = 23 for 123456.
                var firstPartNumber = (digit_10000 + digit_1000) / 1000;
                
                // The hundred-thousands piece is named in hundreds (100000 / 1000 gives "100") and
                // is BASE only when no two-digit thousands count follows, as in 100500.
                if (digit_100000 != 0)
                {
                    // first part 
                    var firstPartNumberInfo = new NumberInfo((digit_100000 / 1000).ToString(), (firstPartNumber == 0 ? Option.BASE : Option.LIAISON));
                    if (audioClipProvider.HasAudioClipForNumber(firstPartNumberInfo, currentLanguageConfig))
                    {
                        retVal.Add(firstPartNumberInfo);
                    }
                }

                // second part
                if (firstPartNumber != 0)
                {
                    // Takes BASE when the whole number is a multiple of 1000 and LIAISON
                    // otherwise, the same test the MILLIER piece uses, e.g. 23000 gives "23" and
                    // "1000 MILLIER" both as BASE.
                    var secondPartNumberInfo = new NumberInfo(firstPartNumber.ToString(), (numberToPlay % 1000 == 0 ? Option.BASE : Option.LIAISON));
                    if (audioClipProvider.HasAudioClipForNumber(secondPartNumberInfo, currentLanguageConfig))
                    {
                        retVal.Add(secondPartNumberInfo);
                    }
                }
                
                // add MILLIER
                var milierNumberInfo = new NumberInfo("1000 MILLIER", (numberToPlay % 1000 == 0 ? Option.BASE : Option.LIAISON));
                if (audioClipProvider.HasAudioClipForNumber(milierNumberInfo, currentLanguageConfig))
                {
                    retVal.Add(milierNumberInfo);
                }
                
                // old compilation: add avec a
                // new compilation: no more AndNumberInfo since they are now sound included in the number (2024,3 etc)
                if (twoLetterISOLanguageName == "pt" && numberToPlay % 1000 != 0 && (digit_100 < 100 || (digit_10 <= 0 && digit_1 <= 0)))
                {
                    // Portuguese gets an "AND" piece when a remainder below 1000 exists and either
                    // its hundreds digit is zero or its tens and units are both zero: 23005 and
                    // 23300 get it, 23456 and 23000 do not.
                    var andNumberInfo = new NumberInfo("AND", Option.MATH);
                    if (audioClipProvider.HasAudioClipForNumber(andNumberInfo, currentLanguageConfig))
                    {
                        retVal.Add(andNumberInfo);
                    }
                }
                
            }
            else if (digit_1000 != 0)
            {
                // Only 1000 to 9999 reach here, because the else-if excludes larger numbers, and a
                // single "N000" clip is used. Portuguese picks LIAISON under the same remainder
                // test as its "AND" piece, so 2005 and 2300 use LIAISON while 2345 and 2000 use
                // BASE.
                if (twoLetterISOLanguageName == "pt")
                {
                    var isAndCaseTrue = (numberToPlay % 1000 != 0 && (digit_100 < 100 || (digit_10 <= 0 && digit_1 <= 0)));
                    var numberInfo1000 = new NumberInfo(digit_1000.ToString(), (isAndCaseTrue ? Option.LIAISON : Option.BASE));
                    if (audioClipProvider.HasAudioClipForNumber(numberInfo1000, currentLanguageConfig))
                    {
                        retVal.Add(numberInfo1000);
                    }
                }
                else
                {
                    // Other languages use LIAISON whenever a remainder follows, e.g. 2345 gives
                    // "2000" as LIAISON and 2000 gives it as BASE.
                    var numberInfo1000 = new NumberInfo(digit_1000.ToString(), (numberToPlay % 1000 == 0 ? Option.BASE : Option.LIAISON));
                    if (audioClipProvider.HasAudioClipForNumber(numberInfo1000, currentLanguageConfig))
                    {
                        retVal.Add(numberInfo1000);
                    }
                }
            }
            
            
            // hundred
            if (digit_100 != 0)
            {
                NumberInfo numberInfo100;
                // Swedish 100 to 199 uses a separate "100 CENTAINE" clip; 1100 still uses "100"
                // because it is not below 200.
                if (twoLetterISOLanguageName == "sv" && digit_100 == 100 && numberToPlay < 200)
                {
                    numberInfo100 = new NumberInfo("100 CENTAINE", (numberToPlay % 100 == 0 ? Option.BASE : Option.LIAISON));
                }
                else
                {
                    numberInfo100 = new NumberInfo(digit_100.ToString(), (numberToPlay % 100 == 0 ? Option.BASE : Option.LIAISON));
                }
                if (audioClipProvider.HasAudioClipForNumber(numberInfo100, currentLanguageConfig ))
                {
                    retVal.Add(numberInfo100);
                }
            }

            // last two digits
            if (digit_10 + digit_1 != 0)
            {
                // Tens and units are spoken as one clip, e.g. "56", and this final piece alone
                // keeps the caller's option, so a sentence's ending style lands on the last sound
                // of its last number. When tens and units are zero no piece carries that option,
                // e.g. 400 ends on "400" as BASE.
                var numberInfoDigits = new NumberInfo((digit_10 + digit_1).ToString(), numberInfo.Option);
                if (audioClipProvider.HasAudioClipForNumber(numberInfoDigits, currentLanguageConfig))
                {
                    retVal.Add(numberInfoDigits);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Chinese decomposition groups by ten-thousands: above 99999 the leading count is spoken
        /// before "10000 MILLIER", and an interior zero place is voiced with a "0" clip. The
        /// whole-word lookup, parse and PLUS fallback steps mirror DecomposeWord.
        /// </summary>
        private List<NumberInfo> DecomposeWord_zhcn(NumberInfo numberInfo)
        {
            var retVal = new List<NumberInfo>();

            if (numberInfo.Option == Option.TIME)
            {
                numberInfo.Name = ToUpperWithoutDiacritics(numberInfo.Name);
            }

            if (audioClipProvider.HasAudioClipForNumber(numberInfo, currentLanguageConfig))
            {
                retVal.Add(numberInfo);
                return retVal;
            }
            
            if (!Int32.TryParse(numberInfo.Name, out var numberToPlay))
            {
                Debug.LogException(new Exception("Unknown sound (" + numberInfo.Name + ") in current language (" + twoLetterISOLanguageName + ")"));
                var plusNumberInfo = new NumberInfo("PLUS", numberInfo.Option);
                if (audioClipProvider.HasAudioClipForNumber(plusNumberInfo, currentLanguageConfig))
                {
                    retVal.Add(plusNumberInfo);
                }
                return retVal;
            }
            
            // unit
            var digit_1 = numberToPlay % 10;

            // tens*10
            var digit_10 = ((numberToPlay / 10) % 10) * 10;
            
            // hundreds*100
            var digit_100 = ((numberToPlay / 100) % 10) * 100;
            
            // thousand*1000
            var digit_1000 = ((numberToPlay / 1000) % 10) * 1000;
            
            // tenthousands*10000
            var digit_10000 = ((numberToPlay / 10000) % 10) * 10000;
            
            // hundredthousands*100000
            var digit_100000 = ((numberToPlay / 100000) % 10) * 100000;

            if (numberToPlay >= 10000)
            {
                // 10000 to 99999 use a single "N0000" clip, e.g. 20345 starts with "20000" as
                // LIAISON.
                if (digit_100000 == 0)
                {
                    // tenthousands 0-9
                    var tenThousandsNumberInfo = new NumberInfo(digit_10000.ToString(), (numberToPlay % 10000 == 0 ? Option.BASE : Option.LIAISON));
                    if (audioClipProvider.HasAudioClipForNumber(tenThousandsNumberInfo, currentLanguageConfig))
                    {
                        retVal.Add(tenThousandsNumberInfo);
                    }
                }
                else
                {
                    // Two-digit count of ten-thousands, e.g. 123456 gives (100000 + 20000) / 10000
                    // = 12, spoken "12" then "10000 MILLIER"; the thousands digit is spoken
                    // separately below, so 123456 continues "3000", "400", "56".
                    var numberW = (digit_100000 + digit_10000) / 10000;
                    if (numberW != 0)
                    {
                        var numberInfo2 = new NumberInfo(numberW.ToString(), Option.LIAISON);
                        if (audioClipProvider.HasAudioClipForNumber(numberInfo2, currentLanguageConfig))
                        {
                            retVal.Add(numberInfo2);
                        }
                        
                        // MILLIER is BASE only for whole multiples of 10000, e.g. 120000.
                        var isWan = numberToPlay % 10000 == 0;
                        if (isWan)
                        {
                            var milierNumberInfo2 = new NumberInfo("10000 MILLIER", Option.BASE);
                            if (audioClipProvider.HasAudioClipForNumber(milierNumberInfo2, currentLanguageConfig))
                            {
                                retVal.Add(milierNumberInfo2);
                            }
                        }
                        else
                        { 
                            var milierNumberInfo2 = new NumberInfo("10000 MILLIER", Option.LIAISON);
                            if (audioClipProvider.HasAudioClipForNumber(milierNumberInfo2, currentLanguageConfig))
                            {
                                retVal.Add(milierNumberInfo2);
                            }
                        }
                    }
                }
            }

            if (digit_1000 != 0)
            {
                var thousandsNumberInfo = new NumberInfo(digit_1000.ToString(), (numberToPlay % 1000 == 0 ? Option.BASE : Option.LIAISON));
                if (audioClipProvider.HasAudioClipForNumber(thousandsNumberInfo, currentLanguageConfig))
                {
                    retVal.Add(thousandsNumberInfo);
                }
            }
            else if (digit_1000 == 0 && numberToPlay >= 10000 && numberToPlay % 1000 != 0)
            {
                // A zero thousands digit inside a number of 10000 or more with a non-zero
                // remainder is voiced as "0", e.g. 20345 gives "20000", "0", "300", "45".
                var qian = new NumberInfo("0", Option.LIAISON);
                if (audioClipProvider.HasAudioClipForNumber(qian, currentLanguageConfig))
                {
                    retVal.Add(qian);
                }
            }
            
            
            // digit 100
            if (digit_100 != 0)
            {
                var numberInfo100 = new NumberInfo(digit_100.ToString(), (numberToPlay % 100 == 0 ? Option.BASE : Option.LIAISON));
                if (audioClipProvider.HasAudioClipForNumber(numberInfo100, currentLanguageConfig ))
                {
                    retVal.Add(numberInfo100);
                }
            }
            else if (digit_100 == 0 && numberToPlay >= 1000 && digit_1000 != 0 && numberToPlay % 100 != 0)
            {
                // Likewise a zero hundreds digit after a non-zero thousands digit, e.g. 2005 gives
                // "2000", "0", "5". A run of zeros gets one "0": for 20005 it is added at the
                // thousands step, and the digit_1000 test keeps it from being added again here.
                var bai = new NumberInfo("0", Option.LIAISON);
                if (audioClipProvider.HasAudioClipForNumber(bai, currentLanguageConfig))
                {
                    retVal.Add(bai);
                }
            }
            

            // last two digits
            if (digit_10 + digit_1 != 0)
            {
                var numberInfoDigits = new NumberInfo((digit_10 + digit_1).ToString(), numberInfo.Option);
                if (audioClipProvider.HasAudioClipForNumber(numberInfoDigits, currentLanguageConfig))
                {
                    retVal.Add(numberInfoDigits);
                }
            }

            return retVal;
        }

        // This method basically converts accents to non accented underscore and trims the string of any blank space
        // e.g "PREMIERE"
        private string ToUpperWithoutDiacritics(string text)
        {
            // FormD splits accented letters into a base letter plus combining mark; each mark
            // becomes '_', space separators are dropped, everything else is upper-cased
            // invariantly, and FormC recomposes the result, e.g. "première" gives "PREMIE_RE".
            var normalizedText = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (var c in normalizedText)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc == System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    // turn diacriticals into underscore
                    stringBuilder.Append('_');
                }
                else if (uc != System.Globalization.UnicodeCategory.SpaceSeparator)
                {
                    // ignore character and turn into upper
                    stringBuilder.Append(char.ToUpperInvariant(c));
                }
            }

            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }
        
        // Code below is used for debugging purpose - not used game logic
        private string DumpOperation(List<string> numberSentence)
        {
            // Formats the words as {"12","PLUS","5"}, with commas only between items.
            var sb = new StringBuilder();
            sb.Append("{");
            for (int i = 0, n = numberSentence.Count; i < n; i++)
            {
                sb.Append("\"");
                sb.Append(numberSentence[i]);
                sb.Append("\"");
                if (i < n - 1)
                {
                    sb.Append(",");
                }
            }
            sb.Append("}");
            return sb.ToString();
        }
        
        // this is used to debug and check if the path of the output NumberInfo list is correct
        private string DumpNumberInfoListAsPaths(List<NumberInfo> numberInfoList)
        {
            // Same layout as DumpOperation, but listing each piece's Path.
            var sb = new StringBuilder();
            sb.Append("{");
            for (int i = 0, n = numberInfoList.Count; i < n; i++)
            {
                sb.Append("\"");
                sb.Append(numberInfoList[i].Path);
                sb.Append("\"");
                if (i < n - 1)
                {
                    sb.Append(",");
                }
            }
            sb.Append("}");
            return sb.ToString();
        }
        
        // this is used to debug and check the name and option of each item in the output NumberInfo list
        private string DumpNumberInfoListAsNameAndOption(List<NumberInfo> numberInfoList)
        {
            // Writes Name(Option) | for each item, including after the last, e.g. 23(LIAISON) |
            // 56(BASE) | .
            var sb = new StringBuilder();
            foreach (var numberInfo in numberInfoList)
            {
                sb.Append(numberInfo.Name);
                sb.Append("(");
                sb.Append(numberInfo.Option);
                sb.Append(") | ");
            }
            return sb.ToString();
        }
        
        // this is used to debug and check what a sentences looks like coded
        private string DumpNumberInfoListAsCode(List<NumberInfo> numberInfoList)
        {
            var sb = new StringBuilder();
            // Emits C# initializer text with one new NumberInfo(...) per line, naming the enum as
            // NbrSoundMgr.Option.
            sb.Append("new List<NumberInfo>()");
            
            sb.Append("{");
            for (int i = 0, n = numberInfoList.Count; i < n; i++)
            {
                sb.Append("\nnew NumberInfo(\"");
                sb.Append(numberInfoList[i].Name);
                sb.Append("\", NbrSoundMgr.Option.");
                sb.Append(numberInfoList[i].Option);
                sb.Append(")");
                if (i < n - 1)
                {
                    sb.Append(",");
                }
            }
            sb.Append("}");
            return sb.ToString();
        }
    }
}
