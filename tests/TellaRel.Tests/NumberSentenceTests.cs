/*
 * Tests for the number-sentence speech player and the store example, run on the frame pump from
 * Engine. Player loads the speech catalog, gives it a tenth of a second of frames, then
 * initializes a NumberSentenceToSpeechPlayer for a culture, with Bridge sending each clip to
 * SoundMgr. Played extracts the clip paths from the screen output that Engine records, so tests
 * can compare what was spoken, in order. The store test switches Application.platform, fills the
 * example controller's id fields, and compares the two URLs it opens.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using TalreLin.BigNumbers.Sound;
using UnityEngine;
using UnityEngine.UI;
using VALROVIA.NumberSentenceToSpeech;
using VALROVIA.NumberSentenceToSpeech.Test;
using VALROVIA.Store;
using VALROVIA.Store.Examples;
using Xunit;

namespace TellaRel.Tests
{
    public class NumberSentenceTests
    {
        private class Bridge : INumberSentenceToSpeechAudioPlayerBridge
        {
            public AudioSource PlaySound(AudioClip audioClip) => SoundMgr.PlaySoundOnCam(audioClip, 1f, false, 0f);
        }

        private static NumberSentenceToSpeechPlayer Player(Engine engine, string culture)
        {
            // Wait(0) starts the catalog load without blocking, and the frames that follow let it
            // progress.
            new NumberSenteceToSpeechCatalogLoader().LoadNumberSentenceToSpeechAddressablesCatalog().AsTask().Wait(0);
            engine.Frames(0.1);
            var player = new NumberSentenceToSpeechPlayer(new Bridge());
            var init = player.InitializeLanguage(new CultureInfo(culture)).AsTask();
            engine.Run(() => init.IsCompleted);
            return player;
        }

        /// <summary>
        /// Captures the part of each played path after "Sound/Numbers/", in the order it was
        /// printed.
        /// </summary>
        private static List<string> Played(Engine engine)
            => Regex.Matches(engine.Screen, "plays 'Sound/Numbers/([^']*)'").Select(m => m.Groups[1].Value).ToList();

        [Fact]
        public void TheTestSceneSpeaksTheSumOfTheTypedNumbers()
        {
            using var engine = new Engine();
            var scene = new GameObject("TestScene").AddComponent<TestScene>();
            var field = new GameObject("field").AddComponent<InputField>();
            engine.Frames(1);
            scene.OnToggleOption();
            field.text = "7";
            scene.OnSetNumber(field);
            engine.Frames(1);
            field.text = "21";
            scene.OnSetNumber2(field);
            // The run waits for five clips: 7, its liaison form, plus, 21's liaison form, and the
            // sum 28, all from the fr folders.
            engine.Run(() => Played(engine).Count == 5);
            Assert.Equal(new[] { "fr/BASE/7", "fr/LIAISON/7 LIAISON", "fr/MATH/PLUS", "fr/LIAISON/21 LIAISON", "fr/BASE/28" }, Played(engine));
            Object.Destroy(scene.gameObject);
            Object.Destroy(field.gameObject);
        }

        /// <summary>
        /// For example, 1234 in en with WIN splits into 1000 and 200 as liaison clips, then 34 as
        /// the final WIN clip.
        /// </summary>
        [Theory]
        [InlineData("en", "1234", Option.WIN, "en/LIAISON/1000 LIAISON|en/LIAISON/200 LIAISON|en/WIN/34 WIN")]
        [InlineData("fr", "12000", Option.BASE, "fr/BASE/12|fr/BASE/1000 MILLIER")]
        [InlineData("fr", "305045", Option.BASE, "fr/LIAISON/300 LIAISON|fr/LIAISON/5 LIAISON|fr/LIAISON/1000 MILLIER LIAISON|fr/BASE/45")]
        [InlineData("fr", "ELEVEN", Option.BASE, "fr/MATH/PLUS")]
        [InlineData("en", "7", Option.TIME, "en/BASE/7")]
        public void NumbersDecomposeIntoTheLanguagesClips(string culture, string word, Option option, string expected)
        {
            using var engine = new Engine();
            var player = Player(engine, culture);
            var words = player.Decomposer.DecomposeSentenceIntoNumberInfos(new List<string> { word }, option);
            // The common prefix is removed so the expected paths stay short.
            Assert.Equal(expected.Split('|'), words.Select(w => w.Path.Replace("Sound/Numbers/", "")));
        }

        [Fact]
        public void AbortingStopsTheSentenceAndIdsNameTheNewSentence()
        {
            using var engine = new Engine();
            var player = Player(engine, "en");
            var first = player.PlayNumberSentence(new List<string> { "1234", "PLUS", "1" });
            // Each new sentence takes the running count of sentences created as its id.
            Assert.Equal(NumberSentencePlaybackData.TotalSentencesCreated, first);
            engine.Run(() => Played(engine).Count == 1);
            Assert.True(player.IsPlayingSentence(first));
            // Aborting stops the clip that is playing at that moment.
            player.AbortSentencePlayback(first);
            Assert.Contains("stops 'Sound/Numbers/en/LIAISON/1000 LIAISON'", engine.Screen);
            var second = player.PlayNumber(5);
            // The next sentence's id is one higher than the previous one.
            Assert.Equal(first + 1, second);
            engine.Run(() => !player.IsPlayingSentence(second));
            engine.Frames(0.2);
            // Only the first clip of the aborted sentence was played, followed by the new
            // sentence's 5.
            Assert.Equal(new[] { "en/LIAISON/1000 LIAISON", "en/BASE/5" }, Played(engine));

            var third = player.PlayNumber(5);
            // A 0.05-second gap lets the third sentence start before the fourth is queued; the
            // third then finishes while the fourth is still playing.
            engine.Frames(0.05);
            var fourth = player.PlayNumberSentence(new List<string> { "1234", "PLUS", "1" });
            engine.Run(() => !player.IsPlayingSentence(third));
            Assert.True(player.IsPlayingSentence(fourth));
            player.AbortAllSentencesPlayback();
        }

        [Fact]
        public void AnUninitializedPlayerRefusesToPlay()
        {
            var player = new NumberSentenceToSpeechPlayer(new Bridge());
            // Before InitializeLanguage, PlayNumber returns -1 instead of an id, and no id counts
            // as playing.
            Assert.Equal(-1, player.PlayNumber(3));
            Assert.False(player.IsPlayingSentence(1));
        }

        [Theory]
        [InlineData(RuntimePlatform.Android, "https://play.google.com/store/apps/details?id=com.a.b", "https://play.google.com/store/apps/details?id=com.a.b&showAllReviews=true")]
        [InlineData(RuntimePlatform.IPhonePlayer, "itms-apps://itunes.apple.com/app/id42", "itms-apps://itunes.apple.com/app/id42?action=write-review")]
        [InlineData(RuntimePlatform.OSXPlayer, "macappstore://itunes.apple.com/app/id7", "macappstore://itunes.apple.com/app/id7?action=write-review")]
        [InlineData(RuntimePlatform.WindowsPlayer, "ms-windows-store://pdp/?ProductId=W1", "ms-windows-store://review/?ProductId=W1")]
        public void TheStoreExampleOpensTheTypedAppsPageForThePlatform(RuntimePlatform platform, string buy, string rate)
        {
            using var engine = new Engine();
            // Application.platform is a global, so it is saved here and restored before the
            // assertions.
            var previous = Application.platform;
            Application.platform = platform;
            var store = new GameObject("store").AddComponent<StoreController>();
            engine.Frames(0.05);
            store._IOSBundleIDInput.text = "42";
            store._GoogleIDInput.text = "com.a.b";
            store._MacOSXIDInput.text = "7";
            store._WinRTIDInput.text = "W1";
            store.OnBuy();
            store.OnRateApp();
            Application.platform = previous;
            Object.Destroy(store.gameObject);
            // Each OpenURL call prints one line, so the two lines must be the buy URL and then the
            // rate URL.
            Assert.Equal(new[] { "OpenURL: " + buy, "OpenURL: " + rate }, engine.Screen.Trim().Split('\n').Select(l => l.Trim()));
        }
    }
}
