/*
 * Hosts the payment screen, the already-purchased screen and a spinner, and turns their clicks
 * into analytics events and outward events. The plan and one-time arrays must be assigned through
 * SubscriptionPlans and NonConsumables before Initialize passes them on and shows the payment
 * screen. Start must also have run, since it finds the Analytics instance used when showing.
 * Switching screens hides one and shows the other 0.6 s later through Invoke, and a purchase click
 * shows the spinner until ReEnablePaymentScreenButtons hides it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalreLin.Analytics;
using UniRx;
using UnityEngine;
using valrovia.ViewSystem;
using TellaRel.Service;

namespace TellaRel.Subscription
{
    public class SubscriptionScreenView : View
    {
        [SerializeField]
        PaymentScreenView paymentScreenView;
        [SerializeField]
        AlreadyPurchasedView alreadyPurchasedView;
        [SerializeField]
        View spinner;

        SubscriptionPlanViewData[] subscriptionPlans;
        NonConsumableIAPViewData[] nonConsumables;

        public event Action OnAlreadyPurchasedSelected;

        public event Action OnNoAccessSelected;

        public event Action OnLoginSelected;

        public event Action<string> OnPlanSelected;

        public event Action<string> OnNonConsumableIAPSelected;

        public event Action<string> OnSkipPayment;

        IAnalytics Analytics { get; set; }

        /// <summary>
        /// The setter copies the sequence into an array with ToArray, so later changes to the
        /// source do not reach it, and a null value throws.
        /// </summary>
        public IEnumerable<SubscriptionPlanViewData> SubscriptionPlans
        {
            get
            {
                return subscriptionPlans;
            }
            set
            {
                subscriptionPlans = value.ToArray();
            }
        }

        public IEnumerable<NonConsumableIAPViewData> NonConsumables
        {
            get
            {
                return nonConsumables;
            }
            set
            {
                nonConsumables = value.ToArray();
            }
        }

        public override void Start()
        {
            base.Start();

            // Takes Analytics from the first TellaRelManager found in the scene.
            Analytics = FindObjectOfType<TellaRelManager>().Analytics;

            // OnDestroy removes each handler attached here.
            paymentScreenView.OnAlreadyPurchasedClick += OnAlreadyPurchasedClick;
            paymentScreenView.OnSkipPaymentClick += OnSkipPaymentClick;
            paymentScreenView.OnNonConsumableIAPClick += OnNonConsumableIAPClick;
            paymentScreenView.OnNoAccessClick += OnNoAccessClick;

            paymentScreenView.OnPlanSelected += OnSubscriptionPlanClick;

            alreadyPurchasedView.OnBackClick += OnBackFromAlreadyPurchased;
            alreadyPurchasedView.OnLoginClick += OnLoginClick;
        }

        public void Initialize(LegacyAppsInstallInstructions legacyAppsInstallInstructionsSettings, FreeplayType freePlayType, ILoggedInStatusProvider iLoggedInStatusProvider)
        {
            spinner.SetVisible(false);

            paymentScreenView.Initialize(nonConsumables, subscriptionPlans, freePlayType, iLoggedInStatusProvider);
            alreadyPurchasedView.Initialize(legacyAppsInstallInstructionsSettings);

            ShowPaymentScreenView();
        }

        public void InitializeButtonWithEmail(string email)
        {
            paymentScreenView.InitializeButtonWithEmail(email);
        }

        /// <summary>
        /// Undoes what a purchase click leaves behind: payment buttons locked and dimmed, scrolling
        /// off and the spinner showing.
        /// </summary>
        public void ReEnablePaymentScreenButtons()
        {
            paymentScreenView.EnableButtons();
            HideSpinner();
        }

        void ShowPaymentScreenView()
        {
            Analytics.LogEvent("Reach Payment Screen");

            paymentScreenView.SetVisible(true);
            ReEnablePaymentScreenButtons();
        }

        public void TransitionToAlreadyPurchasedView()
        {
            paymentScreenView.SetVisible(false);
            // Calls ShowAlreadyPurchasedView by name 0.6 s later, so renaming that method breaks
            // this string without a compile error.
            Invoke("ShowAlreadyPurchasedView", 0.6f);
        }

        void ShowAlreadyPurchasedView()
        {
            Analytics.LogEvent("Reach Already Purchased Screen");

            alreadyPurchasedView.SetVisible(true);
        }

        void OnSkipPaymentClick()
        {
            Analytics.LogEvent("Payment Skipped");
            // Passes a fixed source label; this and the other outward events here, apart from
            // OnPlanSelected, need a handler attached before the matching click.
            OnSkipPayment("One Time Purchase Screen");
        }

        void OnNoAccessClick()
        {
            OnNoAccessSelected();
        }

        void OnAlreadyPurchasedClick()
        {
            OnAlreadyPurchasedSelected();
        }

        void OnBackFromAlreadyPurchased()
        {
            alreadyPurchasedView.SetVisible(false);
            // Buttons come back at once, but the payment screen reappears 0.6 s later through
            // ShowPaymentScreenView, which logs the reach event and re-enables them again.
            paymentScreenView.ToggleButtons(true);
            Invoke("ShowPaymentScreenView", 0.6f);
        }

        void OnLoginClick()
        {
            OnLoginSelected();
        }

        void OnNonConsumableIAPClick()
        {
            // Always the first one-time product; the payment screen hides its one-time frame when
            // the array is empty.
            var selectedProductCode = nonConsumables[0].planCode;

            Analytics.LogEvent("Click OneTime Purchase Button", new Dictionary<string, object>()
            {
                {"plan_code", selectedProductCode}
            });
            OnNonConsumableIAPSelected(selectedProductCode);
            ShowSpinner();
        }

        void OnSubscriptionPlanClick(string productID)
        {
            Analytics.LogEvent("Click Subscription Plan", new Dictionary<string, object>()
            {
                {"subscription_plan_code", productID}
            });

            OnPlanSelected?.Invoke(productID);
            ShowSpinner();
        }

        public void ShowSpinner()
        {
            spinner.SetVisible(true);
        }

        public void HideSpinner()
        {
            spinner.SetVisible(false);
        }

        public override IEnumerator SetVisibleAnimation(bool visible)
        {
            // Change state on views that have already disappeared before dissapearance animation has finished
            if (!visible && paymentScreenView.Visible)
            {
                paymentScreenView.Visible = false;
            }

            if (!visible && alreadyPurchasedView.Visible)
            {
                alreadyPurchasedView.Visible = false;
            }

            return base.SetVisibleAnimation(visible);
        }

        void OnDestroy()
        {
            paymentScreenView.OnAlreadyPurchasedClick -= OnAlreadyPurchasedClick;
            paymentScreenView.OnSkipPaymentClick -= OnSkipPaymentClick;
            paymentScreenView.OnNonConsumableIAPClick -= OnNonConsumableIAPClick;
            paymentScreenView.OnNoAccessClick -= OnNoAccessClick;
            paymentScreenView.OnPlanSelected -= OnSubscriptionPlanClick;

            alreadyPurchasedView.OnBackClick -= OnBackFromAlreadyPurchased;
            alreadyPurchasedView.OnLoginClick -= OnLoginClick;
        }
    }
}
