/*
 * On click, this button passes through the parent gate on the scene's TellaRelManager. Once
 * verified, it opens url with "?lang=" plus the application language code and location appended.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TellaRel.Subscription
{
    public class URLButton : Button
    {
        public string url;
        public string location;

        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);

            FindObjectOfType<TellaRelManager>().GoTroughParentGate(OnParentGateVerified, null, true);
        }

        private void OnParentGateVerified()
        {
            Application.OpenURL(url + "?lang=" + LocalizationUtility.GetApplicationLanguageCode() + location);
        }
    }
}
