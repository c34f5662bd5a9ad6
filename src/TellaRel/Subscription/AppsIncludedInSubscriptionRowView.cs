/*
 * Fills one row of the subscription app list from an App entry. Title and icon come straight from
 * the entry, and the description is localized by pointing the LocalizeText at the key description_
 * plus the app's Uri, in its existing table.
 */
using TellaRel.Localization;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using static TellaRel.Subscription.AppsIncludedInSubscription;

namespace TellaRel.Subscription
{
    public class AppsIncludedInSubscriptionRowView : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private Text textTitle;
        [SerializeField] private Text textDescription;
        [SerializeField] private LocalizeText descriptionLocalizeText;

        public void Initialize(App appData)
        {
            textTitle.text = appData.AppName;
            image.sprite = appData.Icon;
            descriptionLocalizeText.StringReference.SetReference(descriptionLocalizeText.StringReference.TableReference, $"description_{appData.Uri}");
        }
    }
}
