/*
 * Shows a student-pass shortcut in the apps hub. Start reveals child only when the session's
 * access type is StudentPass. It keeps the label in upper case by subscribing to the localized
 * string's changes and refreshing it once. A click opens the student-pass menu through the manager
 * found in Start, and OnDestroy removes the label subscription.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace TellaRel.StudentPass
{
    public class StudentPassAppsHubButton : MonoBehaviour
    {
        [SerializeField] private Text studentPass;
        [SerializeField] private GameObject child;
        [SerializeField] private UnityEngine.Localization.LocalizedString studentPassLocalizedString;
        TellaRelManager manager;
        
        void Start()
        {
            manager = FindObjectOfType<TellaRelManager>();
            // Throws if no TellaRelManager exists, since manager is used without a check.
            child.gameObject.SetActive(manager.Session.Data.accessType == SessionData.AccessType.StudentPass);
            studentPassLocalizedString.StringChanged += ConvertTextToUpperCase;
            studentPassLocalizedString.RefreshString();
        }

        private void ConvertTextToUpperCase(string value)
        {
            studentPass.text = value.ToUpper();
        }

        public void OnClick()
        {
            manager.GoToStudentPassMenu();
        }

        private void OnDestroy()
        {
            studentPassLocalizedString.StringChanged -= ConvertTextToUpperCase;
            manager = null;
        }
    }
}
