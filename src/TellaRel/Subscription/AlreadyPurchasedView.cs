/*
 * Drives the screen shown when the user already owns the product. Start records the layout's
 * initial anchored positions and wires the buttons. Initialize fills the localized instruction
 * text with the legacy app and company names and sets both app icons. OnDestroy undoes that wiring
 * and releases the loaded icon sprite. Clicks either raise OnLoginClick or OnBackClick for an
 * owner to handle, or open an external help page chosen by platform and language, while
 * ChangeOrientation switches between the saved positions and fixed offsets.
 */
using System;
using System.Linq;
using TellaRel.Localization;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace TellaRel.Subscription
{
    public class AlreadyPurchasedView : ViewSupportingOrientationChange
    {
        /// <summary>
        /// Both events start with an empty delegate, so raising them with no subscriber does
        /// nothing rather than failing.
        /// </summary>
        public event Action OnLoginClick = delegate {};
        public event Action OnBackClick = delegate {};

        [SerializeField] private AppsIncludedInSubscription appsIncludedInSubscription;
        [SerializeField] private Text alreadyPurchasedText;
        [SerializeField] private Image currentAppIcon;
        [SerializeField] private Image legacyAppIcon;
        [SerializeField] private Button legacyInstructionsPanel;
        [SerializeField] private Button subscriptionPanel;
        [SerializeField] private Button loginButton;
        [SerializeField] private Button reinstallInstructionsButton;
        [SerializeField] private Button contactSupportButton;
        [SerializeField] private Button backButton;
        [SerializeField] private LocalizedString instructionLocalizedString;

        [SerializeField] private RectTransform legacyInstructionsPanelRectTransform;
        [SerializeField] private RectTransform subscriptionPanelRectTransform;
        [SerializeField] private RectTransform textRectTransform;
        /// <summary>
        /// Filled in Start from the editor layout; ChangeOrientation restores these three positions
        /// when the orientation is LandscapeLeft.
        /// </summary>
        private Vector2 legacyInstructionsPanelInitialAnchoredPos;
        private Vector2 subscriptionPanelInitialAnchoredPos;
        private Vector2 textInitialAnchoredPos;

        /// <summary>
        /// Held so OnDestroy can unload the sprite that Initialize loaded from Resources.
        /// </summary>
        private Sprite loadedSprite;

        public override void Start()
        {
            base.Start();
            // Captured before any orientation change moves the panels, so the landscape layout can
            // later be restored exactly.
            legacyInstructionsPanelInitialAnchoredPos = legacyInstructionsPanelRectTransform.anchoredPosition;
            subscriptionPanelInitialAnchoredPos = subscriptionPanelRectTransform.anchoredPosition;
            textInitialAnchoredPos = textRectTransform.anchoredPosition;

            // Two controls share each handler: the subscription panel and the login button both
            // raise OnLoginClick, and the legacy panel and the reinstall button both open the
            // install instructions.
            subscriptionPanel.onClick.AddListener(OnLoginButtonClick);
            loginButton.onClick.AddListener(OnLoginButtonClick);
            legacyInstructionsPanel.onClick.AddListener(OnReinstallInstructionsButtonClick);
            reinstallInstructionsButton.onClick.AddListener(OnReinstallInstructionsButtonClick);
            contactSupportButton.onClick.AddListener(OnContactSupportButtonClick);
            backButton.onClick.AddListener(OnBackButtonClick);
        }

        public void Initialize(LegacyAppsInstallInstructions legacyAppsInstallInstructionsSettings)
        {
            // The arguments fill the localized string's placeholders, legacy app name first and
            // company name second, so they must be set before RefreshString below.
            instructionLocalizedString.Arguments = new object[]
            {
                legacyAppsInstallInstructionsSettings.LegacyAppName, legacyAppsInstallInstructionsSettings.LegacyCompanyName
            };
            // Removing before adding keeps a single RefreshInstruction subscription when
            // Initialize runs more than once.
            instructionLocalizedString.StringChanged -= RefreshInstruction;
            instructionLocalizedString.StringChanged += RefreshInstruction;
            // Forces a StringChanged callback, which writes the formatted text into
            // alreadyPurchasedText through RefreshInstruction.
            instructionLocalizedString.RefreshString();
            
            // Resources.Load returns null when no sprite exists at the path, which leaves the
            // legacy icon empty.
            loadedSprite = Resources.Load<Sprite>(legacyAppsInstallInstructionsSettings.LegacyAppIconResourcePath);
            legacyAppIcon.sprite = loadedSprite;

            // Finds the subscription entry whose Uri equals the running app's identifier; with no
            // match the current app icon keeps whatever sprite it already had.
            var appData = appsIncludedInSubscription.Apps.FirstOrDefault(x => x.Uri == UnityEngine.Application.identifier);
            if (appData != null)
            {
                currentAppIcon.sprite = appData.Icon;
            }
        }
        
        private void RefreshInstruction(string value)
        {
            alreadyPurchasedText.text = value;
        }

        private void OnLoginButtonClick()
        {
            OnLoginClick?.Invoke();
        }

        private void OnBackButtonClick()
        {
            OnBackClick?.Invoke();
        }

        private void OnReinstallInstructionsButtonClick()
        {
            // The editor is grouped with iOS, so clicking in the editor opens the Apple help page;
            // a platform that is neither iOS nor Android only logs an error and opens nothing.
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.isEditor)
            {
                Application.OpenURL("https://support.apple.com/" + LocalizationUtility.GetItunesLanguageCodeForSelectedLocale() + "/HT211841");
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                // The app's language code is passed as the hl query parameter of the Play help
                // page.
                Application.OpenURL("https://support.google.com/googleplay/answer/113410?hl=" + LocalizationUtility.GetApplicationLanguageCode());
            }
            else
            {
                Debug.LogError("no help for current platform");
            }
        }

        private void OnContactSupportButtonClick()
        {
            // The app's language code is appended as the last path segment of the support address.
            Application.OpenURL("https://support.example/hc/" + LocalizationUtility.GetApplicationLanguageCode());
        }

        private void OnDestroy()
        {
            // Mirrors every listener added in Start and the StringChanged handler added in
            // Initialize, so the destroyed view is no longer called back.
            subscriptionPanel.onClick.RemoveListener(OnLoginButtonClick);
            loginButton.onClick.RemoveListener(OnLoginButtonClick);
            legacyInstructionsPanel.onClick.RemoveListener(OnReinstallInstructionsButtonClick);
            reinstallInstructionsButton.onClick.RemoveListener(OnReinstallInstructionsButtonClick);
            contactSupportButton.onClick.RemoveListener(OnContactSupportButtonClick);
            backButton.onClick.RemoveListener(OnBackButtonClick);
            instructionLocalizedString.StringChanged -= RefreshInstruction;
            
            // Unloads the sprite from Initialize and clears both references so the icon no longer
            // points at the unloaded asset.
            Resources.UnloadAsset(loadedSprite);
            loadedSprite = null;
            legacyAppIcon.sprite = null;
        }

        protected override void ChangeOrientation()
        {
            // Hidden views skip the layout change; visible and orientation come from the base
            // class.
            if (!visible)
                return;
            
            // Only LandscapeLeft restores the positions saved in Start; every other orientation
            // gets the fixed offsets below.
            if (orientation == ScreenOrientation.LandscapeLeft)
            {
                legacyInstructionsPanelRectTransform.anchoredPosition = legacyInstructionsPanelInitialAnchoredPos;
                subscriptionPanelRectTransform.anchoredPosition = subscriptionPanelInitialAnchoredPos;
                textRectTransform.anchoredPosition = textInitialAnchoredPos;
            }
            else
            {
                // Hard-coded anchored positions replace the saved ones; all three use x = 0 and
                // differ only in their vertical offset from their anchors.
                legacyInstructionsPanelRectTransform.anchoredPosition = new Vector2(0, -196.93f);
                subscriptionPanelRectTransform.anchoredPosition = new Vector2(0, 264);
                textRectTransform.anchoredPosition = new Vector2(0, -461f);
            }
        }
    }
}
