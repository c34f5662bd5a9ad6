using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VALROVIA.Glocalization;
using Zenject;

namespace Glocalization.Example
{
    /// <summary>
    /// One localized field: the private "text" takes the string under the key "hello", and Text
    /// reads it back.
    /// </summary>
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

            // Each policy gets a fresh container and managers, so locales loaded under one policy
            // never carry over to the next.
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
                    // en is never passed to OnLocaleSet here, so whether it reads as loaded or
                    // holding "colour" comes from the policy and the settings.
                    Console.WriteLine("locale " + (string)locale + ": hello=" + manager.Get<string>("hello") + ", colour=" + manager.Get<string>("colour")
                                      + ", ContainsKey(colour, en)=" + manager.ContainsKey("colour", en)
                                      + ", loaded en/en-GB/fr=" + manager.IsLocaleLoaded(en) + "/" + manager.IsLocaleLoaded(enGB) + "/" + manager.IsLocaleLoaded(fr));
                }

                // "text" is declared on Greeting, not on ChildGreeting, so the field must be
                // resolved through the instance's base types.
                var greeting = new ChildGreeting();
                var field = greeting.LocalizedFields.First();
                field.InitializeHierarchy(greeting);
                field.SetValue(manager.Get<string>(field.Key));
                Console.WriteLine("LocalizedField " + field.Name + " <- " + field.Key + ": " + greeting.Text);
            }
        }
    }
}
