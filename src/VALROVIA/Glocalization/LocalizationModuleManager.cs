/*
 * Turns a locale's modules into loaded bundles. Modules come from the locale itself first and then
 * from each registered provider. Each entry in them becomes an ILocalizationBundle, either through
 * Resources.Load or, for external entries, through the first registered parser that matches the
 * file extension and type name. Results are cached per entry instance, so repeated loads,
 * including the unload pass in LocalizationManager, reuse them; UnloadLocalizationModules drops
 * them from the cache. The parameterless overloads act on the UI locale last passed to
 * OnLocaleSet.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

using UnityEngine;

namespace VALROVIA.Glocalization
{
    public class LocalizationModuleManager : ILocaleHandler
    {
        /// <summary>
        /// Keyed by entry instance. LocalizationBundleEntry does not override equality, so two
        /// entries with equal fields are cached separately.
        /// </summary>
        private readonly Dictionary<LocalizationBundleEntry, ILocalizationBundle> localizationBundleMap = new Dictionary<LocalizationBundleEntry, ILocalizationBundle>();

        private readonly List<ILocalizationBundleParser> bundleParsers = new List<ILocalizationBundleParser>();
        private readonly List<ILocalizationModuleProvider> moduleProviders = new List<ILocalizationModuleProvider>();

        private Glocale locale;
        private Glocale localeUI;

        public LocalizationModuleManager(IEnumerable<ILocalizationModuleProvider> localizationModuleProviders, IEnumerable<ILocalizationBundleParser> localizationBundleParsers)
        {
            foreach (ILocalizationModuleProvider provider in localizationModuleProviders) { RegisterModuleProvider(provider); }
            foreach (ILocalizationBundleParser parser in localizationBundleParsers) { RegisterBundleParserNonGeneric(parser); }
        }

        /// <summary>
        /// Only stores the locales; nothing is loaded here. The parameterless overloads read
        /// localeUI.
        /// </summary>
        public void OnLocaleSet(Glocale locale, Glocale localeUI)
        {
            this.locale = locale;
            this.localeUI = localeUI;
        }

        /// <summary>
        /// Lazy: the locale's own modules come first, then each provider's modules in registration
        /// order, and providers are queried again on every enumeration.
        /// </summary>
        public IEnumerable<LocalizationModule> ObtainLocalizationModules(Glocale locale)
        {
            foreach (LocalizationModule module in locale.LocalizationModules)
            {
                yield return module;
            }
            foreach (ILocalizationModuleProvider provider in this.moduleProviders)
            {
                foreach (LocalizationModule module in provider.GetLocalizationModules(locale))
                {
                    yield return module;
                }
            }
        }
        public IEnumerable<LocalizationModule> ObtainLocalizationModules()
        {
            return this.ObtainLocalizationModules(this.localeUI);
        }

        public IEnumerable<ILocalizationBundle> LoadLocalizationModules(Glocale locale)
        {
            // Bundles are returned in module and entry order. An entry listed more than once is
            // added once per occurrence, taken from the cache after the first.
            List<ILocalizationBundle> bundles = new List<ILocalizationBundle>();
            foreach (LocalizationModule module in this.ObtainLocalizationModules(locale))
            {
                foreach (LocalizationBundleEntry entry in module.LocalizationBundleEntries)
                {
                    // A bundle loaded or parsed once is kept in localizationBundleMap and reused
                    // until its module is unloaded.
                    if (this.localizationBundleMap.ContainsKey(entry))
                    {
                        bundles.Add(this.localizationBundleMap[entry]);
                    }
                    else
                    {
                        // Entries with any mode other than Internal or External add nothing.
                        if (entry.LocalizationBundleMode == LocalizationBundleMode.Internal)
                        {
                            // The resource path is the asset path after /Resources/, without its
                            // extension. The loaded asset must itself implement
                            // ILocalizationBundle; otherwise the cast gives null and the next
                            // check throws.
                            ILocalizationBundle bundle = Resources.Load(entry.LocalizationBundleResourcePath) as ILocalizationBundle;
                            if (bundle == null)
                            {
                                // A throw ends the whole call, and bundles cached by earlier
                                // entries stay in the map.
                                throw new System.InvalidOperationException("The bundle with path " + entry.LocalizationBundleResourcePath + " was not found");
                            }
                            this.localizationBundleMap[entry] = bundle;
                            bundles.Add(bundle);
                        }
                        else if (entry.LocalizationBundleMode == LocalizationBundleMode.External)
                        {
                            string path = entry.LocalizationBundlePath;

                            if (string.IsNullOrEmpty(path))
                            {
                                throw new System.InvalidOperationException("The path for bundle in module " + module.name + " is null or empty");
                            }

                            // Keeps the last extension without its dot; for example,
                            // "Lang/strings.json" gives "json".
                            string extension = Path.GetExtension(path).Replace(".", "");

                            // The first registered parser wins when several match. The type test
                            // compares the parser type's short Name with the entry's stored type
                            // name text.
                            ILocalizationBundleParser parser = bundleParsers.Find(p => p.ExternalBundleExtension == extension && p.LocalizationType.Name == entry.LocalizationTypeName);
                            if (parser == null)
                            {
                                throw new InvalidOperationException("No compatible parser for external localization bundle: '" + entry.LocalizationBundlePath + "'");
                            }

                            ILocalizationBundle bundle = parser.Parse(path);
                            this.localizationBundleMap[entry] = bundle;
                            bundles.Add(bundle);
                        }
                    }
                }
            }
            return bundles;
        }
        public IEnumerable<ILocalizationBundle> LoadLocalizationModules()
        {
            return this.LoadLocalizationModules(this.localeUI);
        }

        /// <summary>
        /// Removes each cached entry of the locale's modules and passes its bundle to
        /// Resources.UnloadAsset, so the next load reloads or re-parses it. Entries that are not
        /// cached are skipped.
        /// </summary>
        public void UnloadLocalizationModules(Glocale locale)
        {
            foreach (LocalizationModule module in this.ObtainLocalizationModules(locale))
            {
                foreach (LocalizationBundleEntry entry in module.LocalizationBundleEntries)
                {
                    if (this.localizationBundleMap.ContainsKey(entry))
                    {
                        ILocalizationBundle bundle = this.localizationBundleMap[entry];
                        this.localizationBundleMap.Remove(entry);
                        Resources.UnloadAsset(bundle as UnityEngine.Object);
                    }
                }
            }
        }
        public void UnloadLocalizationModules()
        {
            this.UnloadLocalizationModules(this.localeUI);
        }

        public void RegisterModuleProvider(ILocalizationModuleProvider moduleProvider)
        {
            // Registering the same provider twice throws instead of listing it twice.
            if (this.moduleProviders.Contains(moduleProvider)) { throw new ArgumentException("The given module provider " + moduleProvider + " has already been registered"); }
            this.moduleProviders.Add(moduleProvider);
        }

        public void UnregisterModuleProvider(ILocalizationModuleProvider moduleProvider)
        {
            if (!this.moduleProviders.Contains(moduleProvider)) { throw new ArgumentException("The given module provider " + moduleProvider + " has not yet been registered"); }
            this.moduleProviders.Remove(moduleProvider);
        }



        public void RegisterBundleParser<T>(ILocalizationBundleParser<T> bundleParser)
        {
            this.RegisterBundleParserNonGeneric(bundleParser);
        }

        /// <summary>
        /// Parsers are kept in registration order, which is the order Find tries them in.
        /// </summary>
        public void RegisterBundleParserNonGeneric(ILocalizationBundleParser bundleParser)
        {
            if (this.bundleParsers.Contains(bundleParser)) { throw new ArgumentException("The parser '" + bundleParser.GetType().Name + "' was already registered into the localization system"); }
            this.bundleParsers.Add(bundleParser);
        }

        public void UnregisterBundleParser<T>(ILocalizationBundleParser<T> bundleParser)
        {
            if (!this.bundleParsers.Contains(bundleParser)) { throw new ArgumentException("The parser '" + bundleParser.GetType().Name + "' has not yet been registered into the localization system"); }
            this.bundleParsers.Remove(bundleParser);
        }
    }
}
