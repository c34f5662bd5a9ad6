/*
 * A student-pass button that hides its own object unless a TellaRelManager exists and the
 * session's access type is StudentPass. It shows its localized label in upper case and opens the
 * student-pass menu through a freshly found manager on click. OnDestroy removes the label
 * subscription.
 */
using TellaRel;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace TellaRel.StudentPass
{
    public class StudentPassButton : MonoBehaviour
    {
        [SerializeField] private LocalizedString studentPassLocalizedString;
        [SerializeField] private Text studentPassText;

        void Start()
        {
            TellaRelManager ralvaniaManager = FindObjectOfType<TellaRelManager>();
            if (ralvaniaManager == null)
            {
                gameObject.SetActive(false);
                return;
            }

            // Unlike the missing-manager case, this does not return, so the label subscription is
            // still made while the object is hidden.
            if(ralvaniaManager.Session.Data.accessType != SessionData.AccessType.StudentPass)
            {
                gameObject.SetActive(false);
            }
            studentPassLocalizedString.StringChanged += ConvertTextToUpperCase;
            studentPassLocalizedString.RefreshString();
        }
        

        private void ConvertTextToUpperCase(string value)
        {
            studentPassText.text = value.ToUpper();
        }
        
        public void OnClick()
        {
            TellaRelManager ralvaniaManager = FindObjectOfType<TellaRelManager>();
            ralvaniaManager.GoToStudentPassMenu();
        }

        private void OnDestroy()
        {
            studentPassLocalizedString.StringChanged -= ConvertTextToUpperCase;
        }
    }
}
