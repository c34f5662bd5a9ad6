/*
 * Builds two scenes in code. Each method creates a root GameObject with its component, adds named
 * child objects holding UI controls, and wires each control's event to a handler on that root
 * component. Control creates each child under the parent's transform and returns the added
 * component, so a handler can be given the control that fired.
 */
using UnityEngine;
using UnityEngine.UI;
using VALROVIA.NumberSentenceToSpeech.Test;
using VALROVIA.Store.Examples;

namespace TellaRel.Host
{
    /// <summary>
    /// NumberSentenceToSpeech's test scene and the store example: the root components and the
    /// controls whose events the scene file binds to their handlers.
    /// </summary>
    public static class NumberSentenceScenes
    {
        public static void TestScene()
        {
            // The MainCamera tag lets Camera.main find this camera; the AudioListener is what lets
            // the scene play sound.
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)).tag = "MainCamera";
            var scene = new GameObject("TestScene").AddComponent<TestScene>();
            var number1 = Control<InputField>(scene, "Number1");
            number1.onEndEdit.AddListener(_ => scene.OnSetNumber(number1));
            var number2 = Control<InputField>(scene, "Number2");
            number2.onEndEdit.AddListener(_ => scene.OnSetNumber2(number2));
            Control<Button>(scene, "Again").onClick.AddListener(scene.OnButtonAgain);
            var group = scene.gameObject.AddComponent<ToggleGroup>();
            // The three language toggles share one ToggleGroup, so turning one on turns the others
            // off.
            foreach (var language in new[] { "fr-BE", "en", "fr" })
            {
                var toggle = Control<Toggle>(scene, language);
                toggle.group = group;
                // fr-BE starts on. SetIsOnWithoutNotify keeps OnToggle from running while the
                // scene is being built.
                toggle.SetIsOnWithoutNotify(language == "fr-BE");
                toggle.onValueChanged.AddListener(on =>
                {
                    // A group switch fires onValueChanged with false on the old toggle and true on
                    // the new one; only the true call passes its language on.
                    if (on) scene.OnToggle(language);
                });
            }
            var option = Control<Toggle>(scene, "WIN");
            // WIN starts on without notifying, so OnToggleOption is not raised during setup.
            option.SetIsOnWithoutNotify(true);
            option.onValueChanged.AddListener(_ => scene.OnToggleOption());
        }

        public static void StoreExample()
        {
            var store = new GameObject("StoreController").AddComponent<StoreController>();
            Control<Button>(store, "Buy").onClick.AddListener(store.OnBuy);
            Control<Button>(store, "Rate").onClick.AddListener(store.OnRateApp);
            Control<Button>(store, "Reset").onClick.AddListener(store.OnResetAppConfig);
        }

        private static T Control<T>(Component parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go.AddComponent<T>();
        }
    }
}
