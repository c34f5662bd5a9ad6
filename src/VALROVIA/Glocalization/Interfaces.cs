using System;
using System.Collections.Generic;

namespace VALROVIA.Glocalization
{
    public enum LocalizationBundleMode
    {
        /// <summary>An asset loaded from a Resources folder.</summary>
        Internal,
        /// <summary>A file read by the parser registered for its extension and type.</summary>
        External
    }

    public enum LocalizableType
    {
        None,
        Custom
    }

    public enum LocalizedFieldMemberType
    {
        None,
        Field,
        Property
    }

    /// <summary>
    /// Told the content locale and the UI locale whenever the locale changes.
    /// </summary>
    public interface ILocaleHandler
    {
        void OnLocaleSet(Glocale locale, Glocale localeUI);
    }

    /// <summary>
    /// Holds the localized values of one content type. A concrete manager also has exactly one
    /// public method named Add and one named Remove, each taking (bundle, Glocale).
    /// </summary>
    public interface ILocalizationTypeManager : ILocaleHandler
    {
        Type LocalizationType { get; }
        bool ContainsKey(string key, Glocale locale);
        object GetObject(string key, Glocale locale);
        IEnumerable<string> GetKeys(Glocale locale);
    }

    public interface ILocalizationTypeManager<T> : ILocalizationTypeManager
    {
        /// <summary>The value of the key in the current UI locale.</summary>
        T Get(string key);
        T Get(string key, Glocale locale);
    }

    /// <summary>
    /// A set of localized values of one content type.
    /// </summary>
    public interface ILocalizationBundle
    {
        Type LocalizationType { get; }
    }

    public interface ILocalizationBundleParser
    {
        /// <summary>The file extension this parser reads, without its dot.</summary>
        string ExternalBundleExtension { get; }
        Type LocalizationType { get; }
        ILocalizationBundle Parse(string path);
    }

    public interface ILocalizationBundleParser<T> : ILocalizationBundleParser
    {
    }

    public interface ILocalizationModuleProvider
    {
        IEnumerable<LocalizationModule> GetLocalizationModules(Glocale locale);
    }

    /// <summary>
    /// An object whose members are bound to localization keys.
    /// </summary>
    public interface ILocalizable
    {
        IEnumerable<LocalizedField> LocalizedFields { get; }
    }
}
