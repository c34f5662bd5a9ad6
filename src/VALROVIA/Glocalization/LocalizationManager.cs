/*
 * Routes localized data by value type. Each registered ILocalizationTypeManager owns one
 * localization type, and each bundle loaded for a locale is handed to its owner's Add or Remove
 * method, found by reflection. A locale change arrives through OnLocaleSet. If it comes before
 * Initialize, loading waits until Initialize; otherwise Load runs at once. Load picks the locales
 * that must be present from LocaleManagementPolicy: either the UI locale alone, or that locale
 * with its chain of base locales. It loads or unloads them through LocalizationModuleManager and
 * then notifies every type manager. Lookups either go to the manager for a requested type or scan
 * managers in registration order.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

using UnityEngine;

namespace VALROVIA.Glocalization
{
    public class LocalizationManager : ILocaleHandler, Zenject.IInitializable
    {
        /// <summary>
        /// Locales whose bundles have been passed to the type managers. LoadLocalizations appends
        /// without checking, so a direct second call for the same locale adds a duplicate, and
        /// UnloadLocalizations removes only one occurrence.
        /// </summary>
        private readonly List<Glocale> loadedLocales = new List<Glocale>();

        private readonly List<Type> supportedLocalizationTypes = new List<Type>();
        /// <summary>
        /// These maps, localizationTypeManagers and supportedLocalizationTypes are filled together
        /// in RegisterLocalizationManagerNonGeneric, with one entry per localization type. Nothing
        /// in this class removes from them.
        /// </summary>
        private readonly Dictionary<Type, ILocalizationTypeManager> localizationTypeManagerMap = new Dictionary<Type, ILocalizationTypeManager>();
        /// <summary>
        /// Holds the public method named Add on each manager's runtime type. It is invoked with
        /// (bundle, locale) when a bundle is loaded; the Remove map works the same way on unload.
        /// </summary>
        private readonly Dictionary<Type, System.Reflection.MethodInfo> localizationTypeManagerAddBundleMap = new Dictionary<Type, System.Reflection.MethodInfo>();
        private readonly Dictionary<Type, System.Reflection.MethodInfo> localizationTypeManagerRemoveBundleMap = new Dictionary<Type, System.Reflection.MethodInfo>();

        /// <summary>
        /// Managers in registration order. This order decides which manager answers the key scans
        /// in ContainsKey and GetObject(key, locale), and the order of keys from GetKeys(locale).
        /// </summary>
        private readonly List<ILocalizationTypeManager> localizationTypeManagers = new List<ILocalizationTypeManager>();

        /// <summary>
        /// Both are set only through OnLocaleSet. locale is passed on to the managers, while
        /// localeUI is the locale that Load resolves bundles for.
        /// </summary>
        private Glocale locale;
        private Glocale localeUI;

        public LocalizationManager(LocalizationModuleManager localizationModuleManager, LocaleSettings localeSettings, IEnumerable<ILocalizationTypeManager> localizationTypeManagers)
        {
            // Copied once from the settings. The public setter can change it later, and the next
            // Load follows the new value.
            this.LocaleManagementPolicy = localeSettings.LocaleManagementPolicy;
            this.localizationModuleManager = localizationModuleManager;

            foreach (ILocalizationTypeManager manager in localizationTypeManagers) {
                // Managers injected here are registered before any locale is set, so IsLocaleSet is
                // still false and none of them is sent OnLocaleSet yet.
                RegisterLocalizationManagerNonGeneric(manager);
            }
        }

        public ILocalizationTypeManager<T> GetLocalizationManager<T>()
        {
            ILocalizationTypeManager<T> manager = null;
            if (this.localizationTypeManagerMap.ContainsKey(typeof(T)))
            {
                // The as cast yields null when the manager registered for typeof(T) does not
                // implement the generic interface for T. Callers then get the same null as for an
                // unsupported type.
                manager = this.localizationTypeManagerMap[typeof(T)] as ILocalizationTypeManager<T>;
            }
            else
            {
                Debug.Log(typeof(T).Name + " localization is not supported");
            }
            return manager;
        }

        private ILocalizationTypeManager GetLocalizationManager(Type type)
        {
            ILocalizationTypeManager manager = null;
            if (this.localizationTypeManagerMap.ContainsKey(type))
            {
                manager = this.localizationTypeManagerMap[type];
            }
            else
            {
                Debug.Log(type.Name + " localization is not supported");
            }
            return manager;
        }

        public LocaleManagementPolicy LocaleManagementPolicy { get; set; }
        private readonly LocalizationModuleManager localizationModuleManager;

        public void RegisterLocalizationManager<T>(ILocalizationTypeManager<T> localizationManager)
        {
            this.RegisterLocalizationManagerNonGeneric(localizationManager);
        }

        public void RegisterLocalizationManagerNonGeneric(ILocalizationTypeManager localizationManager)
        {
            Type localizationType = localizationManager.LocalizationType;

            // True when the type is already registered. The duplicate is logged and skipped, so
            // the first manager for a type stays in place.
            if (!this.supportedLocalizationTypes.All(type => type != localizationType))
            {
                Debug.LogError("The localization type " + localizationType.Name + " was already registered by manager " + this.localizationTypeManagerMap[localizationType].GetType().Name);
                return;
            }

            this.localizationTypeManagerMap.Add(localizationType, localizationManager);
            this.localizationTypeManagerAddBundleMap.Add(localizationType, localizationManager.GetType().GetMethod("Add"));
            this.localizationTypeManagerRemoveBundleMap.Add(localizationType, localizationManager.GetType().GetMethod("Remove"));
            this.localizationTypeManagers.Add(localizationManager);
            this.supportedLocalizationTypes.Add(localizationType);

            // A manager registered after a locale is set is sent OnLocaleSet at once, so it sees
            // the current locales. Bundles already loaded are not passed to it here.
            if (this.IsLocaleSet)
            {
                localizationManager.OnLocaleSet(this.locale, this.localeUI);
            }
        }

        public IEnumerable<Type> SupportedLocalizationTypes
        {
            get { return this.supportedLocalizationTypes; }
        }

        public bool IsLocaleLoaded(Glocale locale) { return this.loadedLocales.Contains(locale); }

        // Always load at least the language parent, and eventually the language dialect
        public void Load()
        {
            // Under Global only the UI locale itself is loaded, and only once; locales loaded
            // earlier stay loaded.
            if (this.LocaleManagementPolicy == LocaleManagementPolicy.Global)
            {
                if (!this.loadedLocales.Contains(this.localeUI)) { this.LoadLocalizations(this.localeUI); }
            }
            else if (this.LocaleManagementPolicy == LocaleManagementPolicy.AutoCascade || this.LocaleManagementPolicy == LocaleManagementPolicy.ManualCascade)
            {
                // Collects the UI locale followed by its chain of base locales, stopping when
                // BaseLocale converts to false. For example, a dialect whose base is its parent
                // language gives [dialect, parent].
                List<Glocale> neededLocales = new List<Glocale>() { this.localeUI };
                for (Glocale baseLocale = this.localeUI.BaseLocale; baseLocale; baseLocale = baseLocale.BaseLocale) {
                    neededLocales.Add(baseLocale);
                }

                if (this.LocaleManagementPolicy == LocaleManagementPolicy.AutoCascade) {
                    // AutoCascade unloads every loaded locale outside the chain, while
                    // ManualCascade keeps them. ToList takes a snapshot because
                    // UnloadLocalizations removes from loadedLocales during the loop, which would
                    // break a live enumeration.
                    this.loadedLocales.Where(l => !neededLocales.Contains(l)).ToList().ForEach(this.UnloadLocalizations);
                }

                // Loads only the chain members not yet loaded. This also iterates over a snapshot,
                // since LoadLocalizations appends to loadedLocales.
                neededLocales.Where(l => !this.loadedLocales.Contains(l)).ToList().ForEach(this.LoadLocalizations);
            }

            // Every manager is notified after the policy work, whatever the policy value.
            localizationTypeManagers.ForEach(m => { m.OnLocaleSet(this.locale, this.localeUI); });
        }

        public void LoadLocalizations(Glocale locale)
        {
            // Bundles come from the module manager's cache when present. A bundle whose type has
            // no manager is logged and skipped, and the locale is still marked as loaded.
            IEnumerable<ILocalizationBundle> bundles = localizationModuleManager.LoadLocalizationModules(locale);
            foreach(ILocalizationBundle bundle in bundles)
            {
                if (this.localizationTypeManagerAddBundleMap.ContainsKey(bundle.LocalizationType))
                {
                    System.Reflection.MethodInfo method = this.localizationTypeManagerAddBundleMap[bundle.LocalizationType];
                    // Invoke runs the Add method stored at registration on the manager stored for
                    // the same type, passing (bundle, locale).
                    method.Invoke(this.GetLocalizationManager(bundle.LocalizationType), new object[] { bundle, locale });
                }
                else
                {
                    Debug.LogError("The localization type '" + bundle.LocalizationType.Name + "' is not supported, consider registering the corresponding localization type manager");
                }
            }
            this.loadedLocales.Add(locale);
        }
        public void UnloadLocalizations(Glocale locale)
        {
            if (!this.loadedLocales.Contains(locale))
            {
                Debug.LogError("Impossible to unload locale '" + locale.CultureName + "' because it is not loaded");
                return;
            }

            // The same bundles are fetched through LoadLocalizationModules, reusing cached ones,
            // and each one goes to its manager's Remove method. The module manager's cache is left
            // as it is.
            IEnumerable<ILocalizationBundle> bundles = this.localizationModuleManager.LoadLocalizationModules(locale);
            foreach (ILocalizationBundle bundle in bundles)
            {
                if (this.localizationTypeManagerRemoveBundleMap.ContainsKey(bundle.LocalizationType))
                {
                    System.Reflection.MethodInfo method = this.localizationTypeManagerRemoveBundleMap[bundle.LocalizationType];
                    method.Invoke(this.GetLocalizationManager(bundle.LocalizationType), new object[] { bundle, locale });
                }
                else
                {
                    Debug.LogError("The localization type '" + bundle.LocalizationType.Name + "' is not supported, consider registering the corresponding localization type manager");
                }
            }
            this.loadedLocales.Remove(locale);
        }

        public bool ContainsKey(string key, Glocale locale)
        {
            bool containsKey = false;
            foreach (ILocalizationTypeManager mgr in this.localizationTypeManagers)
            {
                // Becomes true at the first manager that has the key in that locale. With no
                // managers the result is false.
                if (mgr.ContainsKey(key, locale))
                {
                    containsKey = true;
                    break;
                }
            }
            return containsKey;
        }

        public T Get<T>(string key)
        {
            ILocalizationTypeManager<T> manager = this.GetLocalizationManager<T>();
            if (manager != null)
            {
                return manager.Get(key);
            }
            // default(T) is null for reference types and zero-like for value types, so a missing
            // manager cannot be told apart from a stored default value.
            return default(T);
        }

        public T Get<T>(string key, Glocale locale)
        {
            ILocalizationTypeManager<T> manager = this.GetLocalizationManager<T>();
            if (manager != null)
            {
                return manager.Get(key, locale);
            }
            return default(T);
        }

        public object GetObject(Type type, string key, Glocale locale)
        {
            // Returns null when no manager handles the type, and the miss is logged.
            ILocalizationTypeManager manager = this.GetLocalizationManager(type);
            object val = null;
            if (manager != null)
            {
                val = manager.GetObject(key, locale);
            }
            else
            {
                Debug.Log(type.Name + " localization is not supported");
            }
            return val;
        }

        public object GetObject(string key, Glocale locale)
        {
            object val = null;
            foreach (ILocalizationTypeManager mgr in this.localizationTypeManagers)
            {
                // The first manager in registration order that has the key supplies the value;
                // later managers with the same key are not asked.
                if (mgr.ContainsKey(key, locale))
                {
                    val = mgr.GetObject(key, locale);
                    break;
                }
            }
            // Logs whenever the result is null, whether no manager had the key or the value found
            // was null.
            if (val == null) { Debug.Log("Key " + key + " not found in locale " + (string)locale); }
            return val;
        }

        /// <summary>
        /// This is a lazy iterator: the managers are walked each time the result is enumerated, and
        /// a key held by two managers appears twice.
        /// </summary>
        public IEnumerable<string> GetKeys(Glocale locale)
        {
            foreach (ILocalizationTypeManager manager in this.localizationTypeManagers)
            {
                foreach(string key in manager.GetKeys(locale))
                {
                    yield return key;
                }
            }
        }
        public IEnumerable<string> GetKeys<T>(Glocale locale)
        {
            ILocalizationTypeManager<T> manager = this.GetLocalizationManager<T>();
            if (manager != null)
            {
                return manager.GetKeys(locale);
            }
            // An unsupported type gives a new empty list instead of null.
            return new List<string>();
        }
        public IEnumerable<string> GetKeys(Glocale locale, Type type)
        {
            ILocalizationTypeManager manager = this.GetLocalizationManager(type);
            if (manager != null)
            {
                return manager.GetKeys(locale);
            }
            return new List<string>();
        }

        // Initializable interface
        private bool IsLocaleSet { get { return this.locale != null; } }
        /// <summary>
        /// Set by OnLocaleSet when a locale arrives before Initialize, so that Initialize knows a
        /// Load is still owed.
        /// </summary>
        private bool deferredInitialization = false;
        private bool initialized = false;
        public void Initialize()
        {
            // Only the first call acts. If no locale has arrived yet, nothing loads until
            // OnLocaleSet.
            if (!this.initialized)
            {
                this.initialized = true;
                if (this.deferredInitialization)
                {
                    this.Load();
                }
            }
        }

        public void OnLocaleSet(Glocale locale, Glocale localeUI)
        {
            this.locale = locale;
            this.localeUI = localeUI;
            // Before Initialize the locales are only stored and Load waits for Initialize. After
            // that, every locale change reloads at once.
            if (!this.initialized)
            {
                this.deferredInitialization = true;
            }
            else
            {
                this.Load();
            }
        }
    }
}
