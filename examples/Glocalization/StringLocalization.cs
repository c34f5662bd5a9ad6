// The caller's part of Glocalization: a string bundle and the string type manager. The start's
// AccountServicesExample compiles this file too.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VALROVIA.Glocalization;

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
}
