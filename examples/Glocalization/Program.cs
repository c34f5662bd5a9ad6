using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VALROVIA.Glocalization;
using Zenject;

namespace Glocalization.Example
{
    /// <summary>A bundle of strings: one Resources asset per locale.</summary>
    public class StringBundle : ScriptableObject, ILocalizationBundle
    {
        [Serializable]
        public class Entry
        {
            public string key;
            public string value;
        }

        public List<Entry> entries;

        public Type LocalizationType => typeof(string);
    }

    /// <summary>The caller's string type manager: looks a key up in the locale, then its base locales.</summary>
    public class StringLocalizationManager : ILocalizationTypeManager<string>
    {
        private readonly Dictionary<Glocale, Dictionary<string, string>> values = new Dictionary<Glocale, Dictionary<string, string>>();
        private Glocale localeUI;

        public Type LocalizationType => typeof(string);

        public void Add(StringBundle bundle, Glocale locale)
        {
            if (!values.TryGetValue(locale, out var table)) values[locale] = table = new Dictionary<string, string>();
            foreach (var entry in bundle.entries) table[entry.key] = entry.value;
        }

        public void Remove(StringBundle bundle, Glocale locale)
        {
            if (!values.TryGetValue(locale, out var table)) return;
            foreach (var entry in bundle.entries) table.Remove(entry.key);
            if (table.Count == 0) values.Remove(locale);
        }

        public void OnLocaleSet(Glocale locale, Glocale localeUI) => this.localeUI = localeUI;

        public string Get(string key) => Get(key, localeUI);

        public string Get(string key, Glocale locale)
        {
            for (var l = locale; l; l = l.BaseLocale)
                if (values.TryGetValue(l, out var table) && table.TryGetValue(key, out var value)) return value;
            return null;
        }

        public object GetObject(string key, Glocale locale) => Get(key, locale);

        public bool ContainsKey(string key, Glocale locale) => Get(key, locale) != null;

        public IEnumerable<string> GetKeys(Glocale locale) => values.TryGetValue(locale, out var table) ? table.Keys : Enumerable.Empty<string>();
    }

    public class Greeting : ILocalizable
    {
        private string text = "(not set)";

        public string Text => text;

        public virtual IEnumerable<LocalizedField> LocalizedFields => new[] { new LocalizedField("text", "hello") };
    }

    public class ChildGreeting : Greeting
    {
    }

    public static class Program
    {
        public static void Main()
        {
            var en = Resources.Load<Glocale>("Locales/en");
            var enGB = Resources.Load<Glocale>("Locales/en-GB");
            var fr = Resources.Load<Glocale>("Locales/fr");

            foreach (LocaleManagementPolicy policy in Enum.GetValues(typeof(LocaleManagementPolicy)))
            {
                Console.WriteLine("== " + policy);
                var container = new DiContainer();
                container.BindInstance(Resources.Load<LocaleSettings>("LocaleSettings"));
                container.Bind<ILocalizationTypeManager>().To<StringLocalizationManager>().AsSingle();
                container.Bind<LocalizationModuleManager>().AsSingle();
                container.BindInterfacesAndSelfTo<LocalizationManager>().AsSingle();
                new ContainerRunner(container).Initialize();
                var manager = container.Resolve<LocalizationManager>();
                manager.LocaleManagementPolicy = policy;
                var moduleManager = container.Resolve<LocalizationModuleManager>();

                foreach (var locale in new[] { enGB, fr })
                {
                    moduleManager.OnLocaleSet(locale, locale);
                    manager.OnLocaleSet(locale, locale);
                    Console.WriteLine("locale " + (string)locale + ": hello=" + manager.Get<string>("hello") + ", colour=" + manager.Get<string>("colour")
                                      + ", ContainsKey(colour, en)=" + manager.ContainsKey("colour", en)
                                      + ", loaded en/en-GB/fr=" + manager.IsLocaleLoaded(en) + "/" + manager.IsLocaleLoaded(enGB) + "/" + manager.IsLocaleLoaded(fr));
                }

                var greeting = new ChildGreeting();
                var field = greeting.LocalizedFields.First();
                field.InitializeHierarchy(greeting);
                field.SetValue(manager.Get<string>(field.Key));
                Console.WriteLine("LocalizedField " + field.Name + " <- " + field.Key + ": " + greeting.Text);
            }
        }
    }
}
