/*
 * Builds and drives the paywall screen: it fills two subscription plan toggles and an optional
 * one-time purchase frame from plan data, lays the frames out differently for landscape and
 * portrait, and turns button clicks into events that a parent view handles. Start wires the
 * buttons, records layout values and sets icons and titles. Initialize must then supply the plans,
 * the freeplay type and the login-status provider, because SetVisibleAnimation reads the last two.
 * A click on any purchase, skip, already-purchased or no-access button disables every control,
 * dims the screen to 0.3 alpha and freezes scrolling until EnableButtons is called from outside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TellaRel.Localization;
using TellaRel.Service;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.Subscription
{
    /// <summary>
    /// The base class supplies the visible flag, the orientation value and the SetVisibleAnimation
    /// coroutine that this view reads and overrides.
    /// </summary>
    public class PaymentScreenView : ViewSupportingOrientationChange
    {
        /// <summary>
        /// This event and the already-purchased, no-access and one-time events are raised without a
        /// null check, so handlers must be attached before those buttons can be clicked.
        /// </summary>
        public event Action OnSkipPaymentClick;

        /// <summary>
        /// Carries the planCode of the plan on the selected toggle; unlike the other events it is
        /// null-checked before raising.
        /// </summary>
        public event Action<string> OnPlanSelected;

        public event Action OnAlreadyPurchasedClick;

        public event Action OnNoAccessClick;

        public event Action OnNonConsumableIAPClick;

        [SerializeField]
        AppsIncludedInSubscription appsIncludedInSubscription;

        [SerializeField]
        AppsIncludedInSubscriptionRowView appsIncludedRowViewPrefab;

        [Header("Child Components")]
        [SerializeField]
        RectTransform buySubscriptionButtonRectTransform;
        [SerializeField]
        RectTransform frameSubscriptionScrollingContent;
        [SerializeField]
        RectTransform frameOneTimePurchase;
        [SerializeField]
        RectTransform topRightButtonAnchorRectTransform;
        [SerializeField]
        Transform legalFootnote;
        [SerializeField]
        Transform whatsIncluded;
        [SerializeField]
        ToggleGroup subscriptionPlansToggleGroup;
        [SerializeField]
        SubscriptionToggleButton subscriptionButtonPrefab;
        [SerializeField]
        VerticalLayoutGroup scrollingContent;
        [SerializeField]
        ScrollRect scrollRect;
        [SerializeField]
        CanvasGroup paymentScreenCanvasGroup;
        [SerializeField]
        CanvasGroup skipPaymentButtonCanvasGroup;
        [SerializeField]
        Text oneTimePurchaseAppPrice;
        /// <summary>
        /// Initialize fills index 0 with the multi-month plan and index 1 with the monthly plan, so
        /// the list needs at least two entries.
        /// </summary>
        [SerializeField]
        List<SubscriptionToggleButton> subscriptionButtons;

        [Header("LocalizedString")]
        [SerializeField]
        LocalizeText legalFootnoteLocalizedText;
        [SerializeField]
        LocalizeText noAccessButtonLocalizedText;
        [SerializeField]
        LocalizeText buyAppButtonLocalizedText;
        [SerializeField]
        LocalizeText frameSubsciptionTitleLocalizedText;
        [SerializeField]
        LocalizeText frameOneTimePurchaseTitleLocalizedText;

        [Header("Buttons")]
        [SerializeField]
        Button skipPaymentButton;
        [SerializeField]
        Button buySubscriptionButton;
        [SerializeField]
        Button buyOneTimeButton;
        [SerializeField]
        Button frameOneTimePurchaseButton;
        [SerializeField]
        Button alreadyPurchasedButton;
        [SerializeField]
        Button noAccessButton;
        [SerializeField]
        Button whatsIncludedButton;

        [Header("Icons")]
        [SerializeField]
        Image currentAppIconOnTimePurchase;
        [SerializeField]
        GameObject iconAboveFrame;
        [SerializeField]
        Image otherAppsCentralIconAboveFrame;
        [SerializeField]
        Image[] otherAppIconsAboveFrame;
        [SerializeField]
        GameObject iconInsideFrame;
        [SerializeField]
        Image otherAppsCentralIconAInsideFrame;
        [SerializeField]
        Image[] otherAppIconsInsideFrame;

        /// <summary>
        /// True when width/height lies within 0.1 of 4:3, that is between about 1.233 and 1.433;
        /// 2048x1536 gives 1.333 and passes, while the same screen in portrait gives 0.75 and
        /// fails. It is recomputed from Screen on every read, so it follows rotation.
        /// </summary>
        static bool IsIpadScreenRatio => Math.Abs((float)Screen.width / Screen.height - 1.33333333f) < 0.1f;

        private FreeplayType freePlayType;
        /// <summary>
        /// Set in Start for WebGL builds and the editor; it also shifts the scroll target in
        /// OnWhatsIncludedButtonClick.
        /// </summary>
        private bool showWhatsIncludedBeforeLegalText;
        /// <summary>
        /// Holds the delayed skip-button fade started in SetVisibleAnimation so that a subscription
        /// click can stop it with StopCoroutine.
        /// </summary>
        private IEnumerator delayedSkipPaymentButtonFadeAnimation;
        private ILoggedInStatusProvider iLoggedInStatusProvider;

        // Original values, saved at Start and restored when changing orientation back after landscape
        int initialScrollingContentTopPadding;
        Vector3 frameOneTimePurchaseInitialLandscapePos;
        Vector2 frameSubscriptionInitialSizeDelta;
        Vector2 frameSubscriptionInitialAnchoredPos;
        Vector2 topRightButtonInitialAnchoredPos;

        private bool isLandscape = true;

        /// <summary>
        /// True when width/height exceeds 16:9 (1.7778); 2400x1080 gives 2.22 and passes, while
        /// 1920x1200 gives 1.6 and fails.
        /// </summary>
        static bool IsWideTabletScreenRatio => (float)Screen.width / Screen.height > 1.77777777f;

        public override void Start()
        {
            base.Start();
            // Captures the frame layout values that ChangeOrientation later restores in landscape.
            InitializeOrientation();
            LocalizeLegalText();
            AddButtonListeners();
            InitializeIconsAndTitles();

            // WebGL builds and the editor hide the what's-included button, centre the buy button
            // at x 0 with width 608 while keeping its y and height, and swap the included-apps
            // panel with the legal footnote in the layout order.
            showWhatsIncludedBeforeLegalText = (Application.platform == RuntimePlatform.WebGLPlayer || Application.isEditor);

            if (showWhatsIncludedBeforeLegalText)
            {
                whatsIncludedButton.gameObject.SetActive(false);

                buySubscriptionButtonRectTransform.anchoredPosition = new Vector2(0, buySubscriptionButtonRectTransform.anchoredPosition.y);
                buySubscriptionButtonRectTransform.sizeDelta = new Vector2(608, buySubscriptionButtonRectTransform.sizeDelta.y);

                SwapWhatsIncludedOrder();
            }
        }

        void InitializeOrientation()
        {
            // Screens away from 4:3 get an 830-wide subscription frame; the size recorded just
            // below is this adjusted one, so landscape layouts restore it.
            if (!IsIpadScreenRatio)
            {
                frameSubscriptionScrollingContent.sizeDelta = new Vector2(830, frameSubscriptionScrollingContent.sizeDelta.y);
            }

            // A fixed value rather than one read from scrollingContent.padding; ChangeOrientation
            // writes it back as the top padding in every layout except wide non-4:3 landscape.
            initialScrollingContentTopPadding = 97;
            frameOneTimePurchaseInitialLandscapePos = frameOneTimePurchase.anchoredPosition;
            frameSubscriptionInitialSizeDelta = frameSubscriptionScrollingContent.sizeDelta;
            // Also fixed: landscape layouts move the subscription frame back to x -164, y 0.
            frameSubscriptionInitialAnchoredPos = new Vector2(-164, 0);
            topRightButtonInitialAnchoredPos = topRightButtonAnchorRectTransform.anchoredPosition;
        }

        void SwapWhatsIncludedOrder()
        {
            // The footnote's index is read before whatsIncluded moves. Example: children [W, x, F]
            // become [x, F, W] after the first move, then [F, x, W] once the footnote takes W's
            // old index 0.
            int tempSiblingIndex = whatsIncluded.GetSiblingIndex();
            whatsIncluded.SetSiblingIndex(legalFootnote.GetSiblingIndex());
            legalFootnote.SetSiblingIndex(tempSiblingIndex);
        }

        void AddButtonListeners()
        {
            // The one-time buy button and the one-time frame share one handler; OnDestroy removes
            // each listener added here.
            skipPaymentButton.onClick.AddListener(OnSkipPaymentButtonClick);
            buyOneTimeButton.onClick.AddListener(OnBuyOneTimeButtonClick);
            frameOneTimePurchaseButton.onClick.AddListener(OnBuyOneTimeButtonClick);
            buySubscriptionButton.onClick.AddListener(OnBuySubscriptionButtonClick);

            alreadyPurchasedButton.onClick.AddListener(OnAlreadyPurchasedButtonClick);
            noAccessButton.onClick.AddListener(OnNoAccessButtonClick);

            whatsIncludedButton.onClick.AddListener(OnWhatsIncludedButtonClick);
        }

        void InitializeIconsAndTitles()
        {
            // Finds the catalog entry whose Uri equals this build's application identifier; when
            // none matches, the icons and titles keep their scene values, but the included-apps
            // panel is still filled.
            AppsIncludedInSubscription.App currentAppData = appsIncludedInSubscription.Apps.FirstOrDefault(x => x.Uri == Application.identifier);

            if (currentAppData != null)
            {
                currentAppIconOnTimePurchase.sprite = currentAppData.Icon;
                buyAppButtonLocalizedText.UpdateArgument(currentAppData.ShortName);
                frameSubsciptionTitleLocalizedText.UpdateArgument(currentAppData.AppName);
                frameOneTimePurchaseTitleLocalizedText.UpdateArgument(currentAppData.AppName);

                // If the current app is not already the central icon above the frame, it swaps
                // sprites with the matching side icon so that it takes the centre. The
                // inside-frame group gets the same swap, but only when this check on the
                // above-frame centre passes.
                if (otherAppsCentralIconAboveFrame.sprite != currentAppData.Icon)
                {
                    var otherAppIconMatchingCurrentApp = otherAppIconsAboveFrame.FirstOrDefault(x => x.sprite == currentAppData.Icon);
                    if (otherAppIconMatchingCurrentApp != null)
                    {
                        Sprite previousCentralIconSprite = otherAppsCentralIconAboveFrame.sprite;
                        otherAppsCentralIconAboveFrame.sprite = otherAppIconMatchingCurrentApp.sprite;
                        otherAppIconMatchingCurrentApp.sprite = previousCentralIconSprite;
                    }

                    var otherAppIconMatchingCurrentAppInsideFrame = otherAppIconsInsideFrame.FirstOrDefault(x => x.sprite == currentAppData.Icon);
                    if (otherAppIconMatchingCurrentAppInsideFrame != null)
                    {
                        Sprite previousCentralIconSprite = otherAppsCentralIconAInsideFrame.sprite;
                        otherAppsCentralIconAInsideFrame.sprite = otherAppIconMatchingCurrentAppInsideFrame.sprite;
                        otherAppIconMatchingCurrentAppInsideFrame.sprite = previousCentralIconSprite;
                    }
                }
            }

            // One row per catalog app, the current app included.
            foreach (var app in appsIncludedInSubscription.Apps)
            {
                AddIconsToIncludedAppsPanel(app);
            }
        }

        void AddIconsToIncludedAppsPanel(AppsIncludedInSubscription.App appData)
        {
            // Parented after Instantiate, so scale and local position are reset to one and zero
            // below to undo any change from reparenting.
            AppsIncludedInSubscriptionRowView viewObject = Instantiate(appsIncludedRowViewPrefab);
            viewObject.Initialize(appData);

            viewObject.transform.SetParent(whatsIncluded);
            // The row goes last among the panel's children.
            viewObject.transform.SetSiblingIndex(whatsIncluded.childCount - 1);
            viewObject.transform.localScale = Vector3.one;
            viewObject.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// The skip button is offered only for freeplayAfterIntroFlow and freeplayWithoutIntroFlow;
        /// disabled hides it.
        /// </summary>
        void DetermineSkipPaymentsVisibility()
        {
            // Only toggles activity; ToggleButtons leaves the skip button's interactability alone
            // while it is inactive.
            switch (freePlayType)
            {
                case FreeplayType.freeplayAfterIntroFlow:
                case FreeplayType.freeplayWithoutIntroFlow:
                    skipPaymentButton.gameObject.SetActive(true);
                    break;
                default:
                    skipPaymentButton.gameObject.SetActive(false);
                    break;
            }
        }

        void LocalizeLegalText()
        {
            // Every platform other than Android, WebGL and the editor included, gets the "iTunes"
            // argument.
            string platformLocalizedString = Application.platform == RuntimePlatform.Android ? "GooglePlay" : "iTunes";
            legalFootnoteLocalizedText.UpdateArgument(platformLocalizedString);
        }

        /// <summary>
        /// Must run before the view is shown, since SetVisibleAnimation reads the freeplay type and
        /// the login provider stored here.
        /// </summary>
        public void Initialize(NonConsumableIAPViewData[] nonConsumableIAPViewData, SubscriptionPlanViewData[] subscriptionPlans, FreeplayType freePlayType, ILoggedInStatusProvider iLoggedInStatusProvider)
        {
            this.iLoggedInStatusProvider = iLoggedInStatusProvider;
            this.freePlayType = freePlayType;

            // Multi-month plan
            var threeMonthPlan = subscriptionPlans.FirstOrDefault(plan => plan.planIntervalUnit.Equals("MONTHS") && plan.planIntervalLength > 1);

            // 1 month plan
            var monthlyPlan = subscriptionPlans.FirstOrDefault(plan => plan.planIntervalUnit.Equals("MONTHS") && plan.planIntervalLength == 1);

            // Toggle 0 always shows the multi-month plan and toggle 1 the monthly one, whatever
            // the array order.
            subscriptionButtons[0].Initialize(threeMonthPlan);
            subscriptionButtons[1].Initialize(monthlyPlan);

            // Only the first one-time product's price is shown; with no products the whole
            // one-time frame is hidden.
            if (nonConsumableIAPViewData.Length > 0)
            {
                oneTimePurchaseAppPrice.text = nonConsumableIAPViewData[0].localizedPriceString;
            }
            else
            {
                frameOneTimePurchase.gameObject.SetActive(false);
            }

            DetermineSkipPaymentsVisibility();
        }

        /// <summary>
        /// SetVisibleAnimation hides the no-access button each time the view is shown, so this call
        /// only takes effect if it comes after showing.
        /// </summary>
        public void InitializeButtonWithEmail(string email)
        {
            noAccessButtonLocalizedText.UpdateArgument(email);
            noAccessButton.gameObject.SetActive(true);
        }

        protected override void ChangeOrientation()
        {
            // Does nothing while hidden.
            if (!visible)
            {
                return;
            }

            // Only LandscapeLeft takes this branch; every other orientation, LandscapeRight
            // included, gets the portrait layout.
            if (orientation == ScreenOrientation.LandscapeLeft)
            {
                // In landscape the one-time frame moves into the scroll viewport, is anchored at
                // its centre (0.5, 0.5) and returns to the position recorded at Start.
                frameOneTimePurchase.SetParent(scrollRect.viewport);
                frameOneTimePurchase.anchorMin = frameOneTimePurchase.anchorMax = Vector2.one / 2;
                frameOneTimePurchase.anchoredPosition = frameOneTimePurchaseInitialLandscapePos;

                frameSubscriptionScrollingContent.sizeDelta = frameSubscriptionInitialSizeDelta;
                frameSubscriptionScrollingContent.anchoredPosition = frameSubscriptionInitialAnchoredPos;

                // 4:3 screens show the app icons inside the frame and shift the top-right anchor
                // left; with a 1000-wide viewport and a 200-wide anchor, x becomes -800. Other
                // screens show the icons above the frame and restore the anchor.
                if (IsIpadScreenRatio)
                {
                    iconAboveFrame.SetActive(false);
                    iconInsideFrame.SetActive(true);
                    topRightButtonAnchorRectTransform.anchoredPosition = new Vector2(-scrollRect.viewport.rect.width + topRightButtonAnchorRectTransform.rect.width, topRightButtonAnchorRectTransform.anchoredPosition.y);
                    scrollingContent.padding.top = initialScrollingContentTopPadding;
                }
                else
                {
                    iconAboveFrame.SetActive(true);
                    iconInsideFrame.SetActive(false);
                    topRightButtonAnchorRectTransform.anchoredPosition = topRightButtonInitialAnchoredPos;

                    //iPads and Wide screen Ipads (Like 2018 13" screen) need more vertical spacing
                    if (IsWideTabletScreenRatio)
                    {
                        //65 is the required padding to make the whatsIncluded button visible on the 2018 13" tablet screen
                        scrollingContent.padding.top = 65;
                    }
                    else
                    {
                        scrollingContent.padding.top = initialScrollingContentTopPadding;
                    }
                }

                frameOneTimePurchase.localScale = Vector3.one;
                frameSubscriptionScrollingContent.localScale = Vector3.one;
            }
            else
            {
                // In portrait the one-time frame becomes the first child of the subscription
                // content instead.
                frameOneTimePurchase.SetParent(frameSubscriptionScrollingContent.transform);
                frameOneTimePurchase.SetSiblingIndex(0);

                // Width 11 and x 0 replace the landscape values; the landscape branch restores the
                // width and position saved in InitializeOrientation.
                frameSubscriptionScrollingContent.sizeDelta = new Vector2(11, frameSubscriptionScrollingContent.sizeDelta.y);
                frameSubscriptionScrollingContent.anchoredPosition = new Vector2(0, frameSubscriptionScrollingContent.anchoredPosition.y);

                frameOneTimePurchase.localScale = Vector3.one;
                // Example: a 750-wide portrait phone is neither near 4:3 nor wider than 768, so
                // its content scales to 1.15; a 1536x2048 portrait tablet is wider than 768 and
                // stays at 1.
                if (IsIpadScreenRatio || Screen.width > 768) //Screen width is larger than Ipad Mini and Ipad
                {
                    frameSubscriptionScrollingContent.localScale = Vector3.one;
                } 
                else
                {
                    //Mobile phones such as iphones are slightly scaled up
                    frameSubscriptionScrollingContent.localScale = Vector3.one * 1.15f;
                }

                iconAboveFrame.SetActive(false);
                iconInsideFrame.SetActive(true);
                topRightButtonAnchorRectTransform.anchoredPosition = topRightButtonInitialAnchoredPos;

                scrollingContent.padding.top = initialScrollingContentTopPadding;
            }
        }

#region ButtonClick

        void OnBuySubscriptionButtonClick()
        {
            // Reads the plan code from the first active toggle in the group, so one toggle must be
            // on and carry a SubscriptionToggleButton.
            var selectedSubscriptionPlanCode = subscriptionPlansToggleGroup.ActiveToggles().FirstOrDefault().GetComponent<SubscriptionToggleButton>().Plan.planCode;

            // Stop animation
            if (delayedSkipPaymentButtonFadeAnimation != null)
            {
                // Stops the pending skip-button fade so it cannot bring the skip button in after a
                // plan is chosen.
                StopCoroutine(delayedSkipPaymentButtonFadeAnimation);
            }

            // Raised before DisableButtons, so a handler that re-enables the buttons synchronously
            // is overridden by the disable that follows.
            OnPlanSelected?.Invoke(selectedSubscriptionPlanCode);
            DisableButtons();
        }

        void OnSkipPaymentButtonClick()
        {
            // Disables first, so the screen is already locked and dimmed when the parent handles
            // the event.
            DisableButtons();
            OnSkipPaymentClick();
        }

        void OnBuyOneTimeButtonClick()
        {
            DisableButtons();
            OnNonConsumableIAPClick();
        }

        void OnAlreadyPurchasedButtonClick()
        {
            DisableButtons();
            OnAlreadyPurchasedClick();
        }

        void OnNoAccessButtonClick()
        {
            DisableButtons();
            OnNoAccessClick();
        }

        void OnWhatsIncludedButtonClick()
        {
            // Keeps the content's x and sets y to the negated local y of the panel; a panel at
            // local y -1200 gives a target y of 1200.
            var whatsIncludedEndPos = new Vector2(scrollRect.content.anchoredPosition.x, -whatsIncluded.localPosition.y);

            if (showWhatsIncludedBeforeLegalText)
            {
                // In the WebGL and editor layout the target is 92 units less, so 1200 becomes
                // 1108.
                whatsIncludedEndPos.y -= 92;
            }

            StartCoroutine(LerpScrollrectToPos(whatsIncludedEndPos));
        }

        IEnumerator LerpScrollrectToPos(Vector2 endPos)
        {
            bool animating = true;

            // Forces a layout pass first so the positions used below are current.
            Canvas.ForceUpdateCanvases();

            while (animating)
            {
                // Each frame moves 10×deltaTime of the remaining distance, capped at the whole of
                // it; at 60 fps that is about a sixth. Once within 0.5 units (squared distance
                // under 0.25), it snaps to the target and ends.
                var lerpTime = Mathf.Min(10 * Time.deltaTime, 1);
                scrollRect.content.anchoredPosition = Vector2.Lerp(scrollRect.content.anchoredPosition, endPos, lerpTime);

                if (Vector2.SqrMagnitude(scrollRect.content.anchoredPosition - endPos) < 0.25f)
                {
                    scrollRect.content.anchoredPosition = endPos;
                    animating = false;
                }

                yield return null;
            }
        }
        #endregion
        /// <summary>
        /// Removes the listeners that AddButtonListeners added and empties the toggle list.
        /// </summary>
        void OnDestroy()
        {
            skipPaymentButton.onClick.RemoveListener(OnSkipPaymentButtonClick);
            buyOneTimeButton.onClick.RemoveListener(OnBuyOneTimeButtonClick);
            frameOneTimePurchaseButton.onClick.RemoveListener(OnBuyOneTimeButtonClick);
            buySubscriptionButton.onClick.RemoveListener(OnBuySubscriptionButtonClick);

            alreadyPurchasedButton.onClick.RemoveListener(OnAlreadyPurchasedButtonClick);
            noAccessButton.onClick.RemoveListener(OnNoAccessButtonClick);

            whatsIncludedButton.onClick.RemoveListener(OnWhatsIncludedButtonClick);

            subscriptionButtons.Clear();
        }

        void DisableButtons()
        {
            ToggleButtons(false);
            // Disable scroll rect so that the user doesn't accidentally scroll away when trying to click away
            scrollRect.enabled = (false);
        }

        public void EnableButtons()
        {
            ToggleButtons(true);
            // Re-enable scrolling
            scrollRect.enabled = (true);
        }

        /// <summary>
        /// Sets interactability on every toggle and button, then fades the whole screen from its
        /// current alpha to 1 or to 0.3 over 0.5 s. The skip button is only touched while active,
        /// so an inactive one keeps its last state.
        /// </summary>
        public void ToggleButtons(bool enabled)
        {
            foreach (SubscriptionToggleButton subscriptionButton in subscriptionButtons)
            {
                subscriptionButton.ToggleInteractable(enabled);
            }

            if (skipPaymentButton.gameObject.activeSelf)
            {
                skipPaymentButton.interactable = enabled;
            }

            buySubscriptionButton.interactable = enabled;
            buyOneTimeButton.interactable = enabled;
            frameOneTimePurchaseButton.interactable = enabled;
            alreadyPurchasedButton.interactable = enabled;
            noAccessButton.interactable = enabled;
            whatsIncludedButton.interactable = enabled;

            if (enabled)
            {
                StartCoroutine(FadeCanvasGroup(paymentScreenCanvasGroup, 0, paymentScreenCanvasGroup.alpha, 1));
            }
            else
            {
                StartCoroutine(FadeCanvasGroup(paymentScreenCanvasGroup, 0, paymentScreenCanvasGroup.alpha, 0.3f));
            }
        }

        /// <summary>
        /// After waiting delayInSeconds, it activates the group's object and lerps alpha from
        /// startValue to endValue over 0.5 s; at 0.25 s a fade from 0 to 1 gives 0.5. The early
        /// exit compares the current alpha, not startValue, with the target, so a group already at
        /// endValue returns without being activated.
        /// </summary>
        IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float delayInSeconds, float startValue, float endValue)
        {
            float buttonFadeToAppearTime = 0.5f;

            if (Math.Abs(canvasGroup.alpha - endValue) < Mathf.Epsilon)
            {
                yield break;
            }

            // Wait for fade delay
            yield return new WaitForSeconds(delayInSeconds);

            canvasGroup.gameObject.SetActive(true);

            // Fade in
            float elapsed = 0.0f;

            while (elapsed < buttonFadeToAppearTime)
            {
                canvasGroup.alpha = Mathf.Lerp(startValue, endValue, elapsed / buttonFadeToAppearTime);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Make sure it ends on the correct alpha value
            canvasGroup.alpha = endValue;
        }

        /// <summary>
        /// When freeplay is not disabled, showing fades the skip button in after 0.4 s and hiding
        /// fades it out at once; a fade whose group already holds the target alpha returns
        /// immediately.
        /// </summary>
        public override IEnumerator SetVisibleAnimation(bool visible)
        {
            if (freePlayType != FreeplayType.disabled)
            {
                if (visible)
                {
                    float delayInSeconds = 0.4f;
                    delayedSkipPaymentButtonFadeAnimation = FadeCanvasGroup(skipPaymentButtonCanvasGroup, delayInSeconds, 0, 1);
                    StartCoroutine(delayedSkipPaymentButtonFadeAnimation);
                }
                else
                {
                    StartCoroutine(FadeCanvasGroup(skipPaymentButtonCanvasGroup, 0, 1, 0));
                }
            }

            if (visible)
            {
                // A logged-in user who is not a stub sees neither the no-access nor the
                // already-purchased button; anyone else sees only already-purchased. The provider
                // comes from Initialize, which must come first.
                if (iLoggedInStatusProvider.IsUserLoggedIn && !iLoggedInStatusProvider.IsStubUser)
                {
                    noAccessButton.gameObject.SetActive(false);
                    alreadyPurchasedButton.gameObject.SetActive(false);
                } else
                {
                    noAccessButton.gameObject.SetActive(false);
                    alreadyPurchasedButton.gameObject.SetActive(true);
                }
            }

            return base.SetVisibleAnimation(visible);
        }
    }
    /// <summary>
    /// Plain serializable plan record; Initialize picks plans by planIntervalUnit and
    /// planIntervalLength, and planCode is what a subscription click reports.
    /// </summary>
    [Serializable]
    public class SubscriptionPlanViewData
    {
        public string planCode;
        public string planIntervalUnit;
        public int planIntervalLength;
        public string trialIntervalUnit;
        public int trialIntervalLength;
        public string localizedPriceString;
        public float localizedPrice;
        public string isoCurrencyCode;
        public int discountPercent;
    }

}
