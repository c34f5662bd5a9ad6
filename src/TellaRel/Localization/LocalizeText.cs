/*
 * Mirrors a LocalizedString into a UI Text component. While the component is enabled, it listens
 * to the string's change event and writes each new value into the text.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace TellaRel.Localization
{
    /// <summary>
    /// Keeps its text showing the localized string it refers to, with its arguments.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class LocalizeText : MonoBehaviour
    {
        [SerializeField] private LocalizedString stringReference;
        [SerializeField] private Text text;

        public LocalizedString StringReference => stringReference;

        public Text Text => text;

        /// <summary>
        /// The handler is attached on enable and detached on disable, so a disabled component
        /// ignores string changes.
        /// </summary>
        private void OnEnable() => stringReference.StringChanged += Show;

        private void OnDisable() => stringReference.StringChanged -= Show;

        private void Show(string value) => text.text = value;

        public void UpdateArgument(params object[] arguments)
        {
            // Setting the arguments and then refreshing makes the string raise StringChanged
            // again. That updates the text only while the component is enabled.
            stringReference.Arguments = arguments;
            stringReference.RefreshString();
        }
    }
}
