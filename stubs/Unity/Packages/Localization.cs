// Stand-in for the engine's Localization package: string tables come from a shipped data file,
// Resources/Localization/<table>.json ({"<locale code>": {"<key>": "<value>"}}); the project's
// settings, Resources/LocalizationSettings.json, name the default table and the startup locale
// selectors, which follow the system language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; internal set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(string code);
        Locale GetLocale(SystemLanguage systemLanguage);
    }

    public struct TableReference
    {
        public string TableCollectionName { get; set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
        public override string ToString() => TableCollectionName;
    }

    public struct TableEntryReference
    {
        public string Key { get; set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public override string ToString() => Key;
    }

    /// <summary>A reference to a string of a table; its handlers hear the string when they subscribe and at each refresh.</summary>
    [Serializable]
    public class LocalizedString
    {
        public delegate void ChangeHandler(string value);

        private ChangeHandler changed;

        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public IList<object> Arguments { get; set; }

        public event ChangeHandler StringChanged
        {
            add
            {
                changed += value;
                // The handler runs at once and synchronously, whereas the engine calls it when the
                // table has loaded, which may be on a later frame.
                value(GetLocalizedString());
            }
            remove => changed -= value;
        }

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            TableReference = table;
            TableEntryReference = entry;
            RefreshString();
        }

        public bool RefreshString()
        {
            changed?.Invoke(GetLocalizedString());
            return changed != null;
        }

        public string GetLocalizedString() => GetLocalizedString(Arguments?.ToArray() ?? new object[0]);

        public string GetLocalizedString(params object[] arguments)
        {
            var table = LocalizationSettings.StringDatabase.GetTable(string.IsNullOrEmpty(TableReference.TableCollectionName) ? LocalizationSettings.StringDatabase.DefaultTable : TableReference.TableCollectionName);
            var entry = table?.GetEntry(TableEntryReference.Key);
            return entry == null ? "No translation found for '" + TableEntryReference.Key + "'" : entry.GetLocalizedString(arguments);
        }

        public override string ToString() => TableReference + "/" + TableEntryReference;
    }

    public interface IStartupLocaleSelector
    {
        Locale GetStartupLocale(ILocalesProvider availableLocales);
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }

        /// <summary>
        /// Values are formatted with string.Format alone, whereas the engine can also apply Smart
        /// Format to entries marked for it.
        /// </summary>
        public string GetLocalizedString(params object[] args) => args == null || args.Length == 0 ? Value : string.Format(Value, args);
    }

    public class StringTable : ScriptableObject
    {
        internal readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        public string TableCollectionName { get; internal set; }
        public LocaleIdentifier LocaleIdentifier { get; internal set; }

        public StringTableEntry GetEntry(string key) => key != null && entries.TryGetValue(key, out var value) ? new StringTableEntry(key, value) : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string, string), StringTable> tables = new Dictionary<(string, string), StringTable>();

        /// <summary>
        /// This is a plain string in this stub, whereas the engine's DefaultTable is a
        /// TableReference taken from the project's localization settings.
        /// </summary>
        public string DefaultTable => LocalizationSettings.Project.defaultTable;

        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference table)
            => AsyncOperationHandle<StringTable>.Completing(GetTable(table.TableCollectionName), null);

        /// <summary>The table in the selected locale; null when no data file holds it.</summary>
        public StringTable GetTable(string name)
        {
            var locale = LocalizationSettings.SelectedLocale?.Identifier.Code;
            if (name == null || locale == null) return null;
            if (tables.TryGetValue((name, locale), out var cached)) return cached;
            var data = LocalizationSettings.ReadTable(name);
            if (data == null || !data.TryGetValue(locale, out var entries)) return null;
            var table = ScriptableObject.CreateInstance<StringTable>();
            table.name = name + "_" + locale;
            table.TableCollectionName = name;
            table.LocaleIdentifier = new LocaleIdentifier(locale);
            foreach (var pair in entries) table.entries[pair.Key] = pair.Value;
            return tables[(name, locale)] = table;
        }
    }

    public class LocalizationSettings : ScriptableObject
    {
        internal class ProjectSettings
        {
            public string defaultTable;
            public List<string> startupSelectors = new List<string>();
        }

        private class LocalesProvider : ILocalesProvider
        {
            public List<Locale> Locales { get; } = new List<Locale>();

            public Locale GetLocale(string code) => Locales.FirstOrDefault(l => string.Equals(l.Identifier.Code, code, StringComparison.OrdinalIgnoreCase));

            public Locale GetLocale(SystemLanguage systemLanguage)
            {
                var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.EnglishName == systemLanguage.ToString());
                return culture == null ? null : GetLocale(culture.TwoLetterISOLanguageName);
            }
        }

        private static ProjectSettings project;
        private static LocalesProvider locales;
        private static Locale selected;

        internal static ProjectSettings Project
        {
            get
            {
                if (project != null) return project;
                var file = Resources.FindFile("LocalizationSettings", ".json");
                return project = file == null ? new ProjectSettings() : JsonConvert.DeserializeObject<ProjectSettings>(File.ReadAllText(file));
            }
        }

        internal static Dictionary<string, Dictionary<string, string>> ReadTable(string name)
        {
            var file = Resources.FindFile("Localization/" + name, ".json");
            return file == null ? null : JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));
        }

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        /// <summary>The locales the default table holds.</summary>
        public static ILocalesProvider AvailableLocales
        {
            get
            {
                if (locales != null) return locales;
                locales = new LocalesProvider();
                var table = Project.defaultTable == null ? null : ReadTable(Project.defaultTable);
                foreach (var code in table?.Keys ?? Enumerable.Empty<string>()) locales.Locales.Add(Locale.CreateLocale(code));
                return locales;
            }
        }

        /// <summary>The locale in use: at first, the first that a startup selector picks, else the first available.</summary>
        public static Locale SelectedLocale
        {
            get
            {
                if (selected != null) return selected;
                foreach (var typeName in Project.startupSelectors)
                {
                    var type = Resources.FindType(typeName);
                    if (type != null && Activator.CreateInstance(type, true) is IStartupLocaleSelector selector && (selected = selector.GetStartupLocale(AvailableLocales)) != null)
                        return selected;
                }
                return selected = AvailableLocales.Locales.FirstOrDefault();
            }
            set
            {
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                var _ = SelectedLocale;
                // The handle's result is null in this stub, whereas the engine's initialization
                // handle yields the LocalizationSettings instance.
                return AsyncOperationHandle<LocalizationSettings>.Completing(null, null);
            }
        }
    }
}
