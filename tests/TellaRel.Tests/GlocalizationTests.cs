/*
 * Tests for LocalizationManager's locale cascade and lookups, using JSON assets written to a
 * temporary folder that is registered as a Resources root. The constructor writes three locales,
 * en, en-GB with base locale en, and fr, each with a module that names a WordBundle holding one
 * word such as "en-GB-word". Manager wires a LocalizationManager through a Zenject container
 * together with the recording Words type manager. Its Calls list captures each add and remove per
 * locale, and its Get answers a known key upper-cased, so tests can check both load order and
 * lookup results. Dispose unregisters the root and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VALROVIA.Glocalization;
using Xunit;
using Zenject;

namespace TellaRel.Tests
{
    /// <summary>
    /// Bundle type created from assets whose "$type" is "WordBundle", or by WordFileParser; it
    /// holds one string per word.
    /// </summary>
    public class WordBundle : ScriptableObject, ILocalizationBundle
    {
        public List<string> words;

        public Type LocalizationType => typeof(string);
    }

    public class GlocalizationTests : IDisposable
    {
        private class Words : ILocalizationTypeManager<string>
        {
            /// <summary>
            /// Records "add &lt;culture&gt;" and "remove &lt;culture&gt;" in call order; the tests
            /// compare this list with the expected cascade.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            private readonly Dictionary<Glocale, List<string>> words = new Dictionary<Glocale, List<string>>();

            public Type LocalizationType => typeof(string);

            public void Add(WordBundle bundle, Glocale locale)
            {
                // Casting the Glocale to string gives the culture text that appears in the
                // assertions, for example "add en-GB".
                Calls.Add("add " + (string)locale);
                // A later Add for the same locale replaces the earlier word list.
                words[locale] = bundle.words;
            }

            public void Remove(WordBundle bundle, Glocale locale)
            {
                Calls.Add("remove " + (string)locale);
                words.Remove(locale);
            }

            public void OnLocaleSet(Glocale locale, Glocale localeUI)
            {
            }

            public string Get(string key) => null;

            /// <summary>
            /// A key counts as known only in a loaded locale; for example, "en-word" in en gives
            /// "EN-WORD", while any other key or an unloaded locale gives null.
            /// </summary>
            public string Get(string key, Glocale locale) => words.TryGetValue(locale, out var w) && w.Contains(key) ? key.ToUpperInvariant() : null;

            public object GetObject(string key, Glocale locale) => Get(key, locale);

            public bool ContainsKey(string key, Glocale locale) => Get(key, locale) != null;

            /// <summary>
            /// An unloaded locale yields an empty sequence rather than null.
            /// </summary>
            public IEnumerable<string> GetKeys(Glocale locale) => words.TryGetValue(locale, out var w) ? w : Enumerable.Empty<string>();
        }

        /// <summary>
        /// A unique folder per test instance, whose name also becomes the resource path prefix for
        /// its assets.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "glocale-" + Guid.NewGuid().ToString("N"));

        public GlocalizationTests()
        {
            // Takes a resource path without extension, creates its directory and writes the file
            // with ".json" appended.
            void Asset(string path, string json)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
                File.WriteAllText(Path.Combine(root, path + ".json"), json);
            }
            // Every asset path starts with this folder name, which is how Locale and the module
            // references find them.
            var id = Path.GetFileName(root);
            // en-GB is the only locale with a base, so selecting it also loads en.
            foreach (var (culture, baseLocale) in new[] { ("en", null), ("en-GB", "en"), ("fr", null) })
            {
                Asset(id + "/" + culture, "{\"$type\":\"Glocale\",\"cultureName\":\"" + culture + "\"" + (baseLocale == null ? "" : ",\"baseLocale\":\"" + id + "/" + baseLocale + "\"")
                                         + ",\"localizationModules\":[\"" + id + "/module-" + culture + "\"]}");
                // Bundle mode 0 with a path under Assets/Resources, unlike the external-bundle
                // test, which uses mode 1 with a file path.
                Asset(id + "/module-" + culture, "{\"$type\":\"LocalizationModule\",\"localizationBundleEntries\":[{\"localizationBundleMode\":0,\"localizationBundlePath\":\"Assets/Resources/" + id + "/words-" + culture + ".json\",\"localizationTypeName\":\"String\"}]}");
                Asset(id + "/words-" + culture, "{\"$type\":\"WordBundle\",\"words\":[\"" + culture + "-word\"]}");
            }
            // Resources.Load searches this root only after it has been added.
            Resources.Roots.Add(root);
        }

        public void Dispose()
        {
            Resources.Roots.Remove(root);
            Directory.Delete(root, true);
        }

        private Glocale Locale(string culture) => Resources.Load<Glocale>(Path.GetFileName(root) + "/" + culture);

        private static (LocalizationManager, Words) Manager(LocaleManagementPolicy policy, ILocalizationBundleParser parser = null)
        {
            var words = new Words();
            var container = new DiContainer();
            // A fresh LocaleSettings instance is bound for the manager to receive from the
            // container.
            container.BindInstance(ScriptableObject.CreateInstance<LocaleSettings>());
            container.Bind<ILocalizationTypeManager>().FromInstance(words);
            // A parser is bound only when one is given, so the other tests run without one.
            if (parser != null) container.Bind<ILocalizationBundleParser>().FromInstance(parser);
            container.Bind<LocalizationModuleManager>().AsSingle();
            container.BindInterfacesAndSelfTo<LocalizationManager>().AsSingle();
            // The container is initialized before the manager is resolved, and its policy is set
            // only after that.
            new ContainerRunner(container).Initialize();
            var manager = container.Resolve<LocalizationManager>();
            manager.LocaleManagementPolicy = policy;
            return (manager, words);
        }

        /// <summary>
        /// Under AutoCascade, switching to fr removes en-GB and then en before adding fr, whereas
        /// ManualCascade keeps both loaded.
        /// </summary>
        [Theory]
        [InlineData(LocaleManagementPolicy.AutoCascade, "add en-GB|add en|remove en-GB|remove en|add fr", false)]
        [InlineData(LocaleManagementPolicy.ManualCascade, "add en-GB|add en|add fr", true)]
        public void TheCascadeLoadsDialectThenParentAndAutoCascadeUnloadsTheOldChain(LocaleManagementPolicy policy, string calls, bool englishKept)
        {
            var (manager, words) = Manager(policy);
            manager.OnLocaleSet(Locale("en-GB"), Locale("en-GB"));
            // A lookup in en succeeds right after en-GB is selected, because the cascade loaded
            // the base locale too.
            Assert.Equal("EN-WORD", manager.Get<string>("en-word", Locale("en")));
            manager.OnLocaleSet(Locale("fr"), Locale("fr"));
            Assert.Equal(calls.Split('|'), words.Calls);
            Assert.Equal(englishKept, manager.IsLocaleLoaded(Locale("en")));
            // The en-GB word is found only while en-GB is still loaded, so it tracks englishKept
            // exactly like en.
            Assert.Equal(englishKept, manager.ContainsKey("en-GB-word", Locale("en-GB")));
            Assert.True(manager.IsLocaleLoaded(Locale("fr")));
        }

        /// <summary>
        /// Parser for bundles kept outside Resources as .txt files; Parsed records every path it
        /// reads, so the test can check how many times a file was parsed.
        /// </summary>
        private class WordFileParser : ILocalizationBundleParser<string>
        {
            public readonly List<string> Parsed = new List<string>();

            public string ExternalBundleExtension => "txt";

            public Type LocalizationType => typeof(string);

            public ILocalizationBundle Parse(string path)
            {
                Parsed.Add(path);
                var bundle = ScriptableObject.CreateInstance<WordBundle>();
                // Each line of the file becomes one word.
                bundle.words = File.ReadAllLines(path).ToList();
                return bundle;
            }
        }

        [Fact]
        public void AnExternalBundleIsParsedOnceFromItsFile()
        {
            var id = Path.GetFileName(root);
            var file = Path.Combine(root, "words-de.txt");
            File.WriteAllText(file, "de-word");
            // The de locale has no base, and its module (mode 1) names the .txt file by absolute
            // path; JsonConvert.ToString escapes that path for JSON.
            File.WriteAllText(Path.Combine(root, id, "de.json"), "{\"$type\":\"Glocale\",\"cultureName\":\"de\",\"localizationModules\":[\"" + id + "/module-de\"]}");
            File.WriteAllText(Path.Combine(root, id, "module-de.json"), "{\"$type\":\"LocalizationModule\",\"localizationBundleEntries\":[{\"localizationBundleMode\":1,\"localizationBundlePath\":" + JsonConvert.ToString(file) + ",\"localizationTypeName\":\"String\"}]}");
            var parser = new WordFileParser();
            var (manager, words) = Manager(LocaleManagementPolicy.AutoCascade, parser);
            manager.OnLocaleSet(Locale("de"), Locale("de"));
            Assert.Equal("DE-WORD", manager.Get<string>("de-word", Locale("de")));
            manager.OnLocaleSet(Locale("fr"), Locale("fr"));
            Assert.Equal(new[] { "add de", "remove de", "add fr" }, words.Calls);
            // Parsed holds the file once even after loading, lookup and unloading.
            Assert.Equal(new[] { file }, parser.Parsed);
        }

        [Fact]
        public void ASecondManagerForTheSameTypeIsRefusedAndTheFirstStays()
        {
            // The Global policy is used so the switch to fr below records only the add.
            var (manager, words) = Manager(LocaleManagementPolicy.Global);
            var logs = new List<string>();
            Application.LogCallback log = (message, _, type) => logs.Add(message);
            Application.logMessageReceived += log;
            // A second manager for the same LocalizationType, String, is refused; the refusal is
            // caught from the log callback.
            manager.RegisterLocalizationManager(new Words());
            Application.logMessageReceived -= log;
            Assert.Contains("The localization type String was already registered by manager Words", logs);
            manager.OnLocaleSet(Locale("fr"), Locale("fr"));
            // Only the first Words instance received the add, which shows the second registration
            // had no effect.
            Assert.Equal(new[] { "add fr" }, words.Calls);
        }

        [Fact]
        public void ALookupWithNoManagerGivesTheDefault()
        {
            var (manager, _) = Manager(LocaleManagementPolicy.Global);
            manager.OnLocaleSet(Locale("fr"), Locale("fr"));
            // No manager handles int or Sprite, so the typed lookup gives default(int), 0, and the
            // object lookup gives null, while the untyped GetObject reaches the string manager.
            Assert.Equal(0, manager.Get<int>("fr-word"));
            Assert.Null(manager.GetObject(typeof(Sprite), "fr-word", Locale("fr")));
            Assert.Equal("FR-WORD", manager.GetObject("fr-word", Locale("fr")));
        }

        /// <summary>
        /// Holds a private field named "caption" that a LocalizedField writes by name.
        /// </summary>
        private class Label : ILocalizable
        {
            private string caption = "";

            public string Caption => caption;

            public IEnumerable<LocalizedField> LocalizedFields => new[] { new LocalizedField("caption", "title") };
        }

        /// <summary>
        /// An empty subclass, so that resolving "caption" must find a private member declared on
        /// the base type.
        /// </summary>
        private class TitleLabel : Label
        {
        }

        [Fact]
        public void ALocalizedFieldResolvesInheritedPrivateMembersAndReportsABadName()
        {
            var label = new TitleLabel();
            var field = label.LocalizedFields.First();
            // Binds the field to the instance first; SetValue and GetValue then act on the private
            // field.
            field.InitializeHierarchy(label);
            field.SetValue("Welcome");
            Assert.Equal("Welcome", label.Caption);
            Assert.Equal("Welcome", field.GetValue());

            // A member name that does not exist fails at InitializeHierarchy, and the message
            // names the member.
            var error = Assert.Throws<InvalidOperationException>(() => new LocalizedField("missing", "title").InitializeHierarchy(label));
            Assert.Contains("missing", error.Message);
        }
    }
}
