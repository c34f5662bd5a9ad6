/*
 * Drives the subscription screen. On launch it wires the screen's events and, when online,
 * initializes purchasing; it then either skips ahead (existing receipt, failure, no products) or
 * fills the screen with subscription and one-time products. Each buy passes the parent gate, then
 * PurchasingManager.Purchase, and the result handlers log analytics, save the purchase to the
 * session and complete the screen with a destination. The analyticsIapProductInformations
 * dictionary is shared state: a buy or restore step builds it and the matching result handler logs
 * it, so it describes the most recent attempt. Backend failures end the screen through Error
 * rather than Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvania.CloudStorage.Client;
using TellaRel.Service;
using UniRx;
using UnityEngine;
using UnityEngine.Purchasing;
using Random = System.Random;

namespace TellaRel.Subscription
{
	public class SubscriptionScreenViewController : ScreenController<SubscriptionScreenView>
	{
        /// <summary>
        /// Analytics parameters of the current purchase or restore. BuySubscription,
        /// BuyNonConsumableIAP and OnPurchaseSuccessfullyRestored replace it, and the result
        /// handlers read it and may add error_msg.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> analyticsIapProductInformations;

        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
            // Unsubscribing first keeps a repeated Launch from attaching each handler twice;
            // removing a handler that was never added does nothing.
            RemoveEventListeners();
            AddEventListeners();

            if (Manager.IsInternetReachable)
            {
                Screen.ShowSpinner();
                // The spinner stays up until OnIapProductsInitialized hides it or the flow leaves
                // the screen. Errors are retried before OnIapProductsInitializationFailed sees
                // them, and AddTo(this) ties the subscription to this controller's lifetime.
                Manager.PurchasingManager.Initialize().Retry(2).Subscribe(OnIapProductsInitialized, OnIapProductsInitializationFailed).AddTo(this);
            }
            else
            {
                // Offline, products are not requested at all and only the no-connection popup is
                // shown.
                Manager.InternetGate.ShowNoConnectionPopup(null).AddTo(this);
            }
        }

        private void OnDestroy()
        {
        }

        private void AddEventListeners()
        {
            Screen.OnPlanSelected += OnSubscriptionPlanSelected;
            Screen.OnNonConsumableIAPSelected += OnNonConsumableIAPSelected;
            Screen.OnLoginSelected += OnLoginSelected;
            Screen.OnAlreadyPurchasedSelected += OnAlreadyPurchasedSelected;
            Screen.OnSkipPayment += OnSkipPayment;
            Screen.OnNoAccessSelected += OnNoAccessSelected;
        }

        private void RemoveEventListeners()
        {
            Screen.OnPlanSelected -= OnSubscriptionPlanSelected;
            Screen.OnNonConsumableIAPSelected -= OnNonConsumableIAPSelected;
            Screen.OnLoginSelected -= OnLoginSelected;
            Screen.OnAlreadyPurchasedSelected -= OnAlreadyPurchasedSelected;
            Screen.OnSkipPayment -= OnSkipPayment;
            Screen.OnNoAccessSelected -= OnNoAccessSelected;
        }

        private void OnAlreadyPurchasedSelected()
        {
            Analytics.LogEvent("Restore Purchase");
            Screen.ShowSpinner();
            Manager.PurchasingManager.RestorePurchases().Subscribe(
                OnPurchaseSuccessfullyRestored,
                OnRestorePurchasesFailed).AddTo(this);
        }

        /// <summary>
        /// The Shown event is logged before the branch, so it is also sent when the else path goes
        /// straight to the game; only users whose access type is already FreePlayAfterIntroFlow see
        /// the popup.
        /// </summary>
        private void OnSkipPayment(string clickLocation)
        {
            Analytics.LogEvent("Free Play Info Popup", new System.Collections.Generic.Dictionary<string, object>{
                {"Shown", true}
            });
            if(Manager.Session.Data.accessType == SessionData.AccessType.FreePlayAfterIntroFlow)
            {
                Manager.ShowFreeplayInfoPopup(
                    () =>
                    {
                        OnFreeplayInfoPopupResultBuyNow(clickLocation);
                    },
                    () =>
                    {
                        OnFreeplayInfoPopupResultPlayForFree(clickLocation);
                    }
                );
            }
            else 
            {
                CompleteAndGoToGame();
            }
        }

        /// <summary>
        /// Buy now keeps the user on this screen: it only logs the choice and re-enables the
        /// payment buttons.
        /// </summary>
        private void OnFreeplayInfoPopupResultBuyNow(string clickLocation)
        {
            Analytics.LogEvent("Free Play Info Popup", new System.Collections.Generic.Dictionary<string, object>{
                {"Click Dismiss", true},
                {"Location", clickLocation}
            });
            Screen.ReEnablePaymentScreenButtons();
        }

        private void OnFreeplayInfoPopupResultPlayForFree(string clickLocation)
        {
            Analytics.LogEvent("Free Play Info Popup", new System.Collections.Generic.Dictionary<string, object>{
                {"Click Free Play", true},
                {"Location", clickLocation}
            });
            // Free play is written to the session and saved before the screen completes, so the
            // chosen access type persists past this screen.
            Manager.Session.Data.accessType = SessionData.AccessType.FreePlayAfterIntroFlow;
            Manager.Session.Save();
            CompleteAndGoToLoginOrSignup();
        }

        /// <summary>
        /// A failed initialization does not block the user: it logs the error, raises the
        /// skip-to-game event and ends the screen through Error.
        /// </summary>
        private void OnIapProductsInitializationFailed(Exception e)
        {
            Debug.Log("OnIapProductsInitializationFailed: use fake buttons that skip real purchasing");
            Debug.LogException(e);
            Analytics.LogEvent("Subscription Error Initialization failed");
            Manager.TriggerSkipToGameEvent("Subscription screen", "Products initialization failed");
            SkipToGameDueToBackendError();
        }

        private void OnIapProductsInitialized(IEnumerable<IapProduct> products)
        {
            // A valid receipt for any product takes precedence over showing the store, even when
            // products loaded.
            if (Manager.PurchasingManager.HasValidReceiptsForAnyProduct())
            {
                SkipToGameDueExistingReceipt();
            }else{
                
                // An empty product list is treated like a backend failure and skips to the game.
                if (products.Any())
                {

                    Screen.HideSpinner();

                    // Products are split by productType into the two button lists, and products of
                    // any other type appear in neither. The Select results are deferred, so the
                    // mapping runs whenever the screen enumerates them.
                    Screen.SubscriptionPlans = products.Where(t => t.productType == IAPProductType.Subscription).Select(p => p.ToSubscriptionPlanViewData());
                    Screen.NonConsumables = products.Where(t => t.productType == IAPProductType.NonConsumable).Select(p => p.ToNonConsumableIAPViewData());

                    Screen.Initialize(Manager.Settings.LegacyAppsInstallInstructions, Manager.Settings.FreeplayType, new LoggedInStatusProvider(Manager));

                    // Only a logged-in user who is not a stub user gets the email fetched; it
                    // arrives asynchronously, after the screen is already initialized.
                    if (Manager.IsUserLoggedIn && !Manager.Session.Data.IsStubUser)
                    {
                        Manager.Service.GetEmail().Subscribe(email =>
                        {
                            Screen.InitializeButtonWithEmail(email);
                        }).AddTo(this);

                    }

                }
                else
                {
                    var reason = "No buttons to show in the Subscription page";
                    Debug.LogException(new Exception(reason));
                    Analytics.LogEvent("Subscription Error No buttons to show");
                    Manager.TriggerSkipToGameEvent("Subscription screen", reason);
                    SkipToGameDueToBackendError();
                }
            }
        }
    
        private void OnSubscriptionPlanSelected(string productID)
        {
            Screen.ShowSpinner();
            // The purchase starts only if the parent gate succeeds. On failure the attempt is
            // logged with its productID and the buttons are re-enabled so the user can choose
            // again.
            Manager.GoTroughParentGate( () => BuySubscription(productID), 
                () => {
                    Analytics.LogEvent("Failed Age Verification Buying Subscriptions", new System.Collections.Generic.Dictionary<string, object>{
                        {"productID", productID}
                    });
                    Screen.ReEnablePaymentScreenButtons();
            }, true);
        }

        private void BuySubscription(string productID)
        {
            // The product is found by matching planCode against the productID the screen reported,
            // among the products the purchasing manager has loaded.
            IapProduct product = Manager.PurchasingManager.IapProducts.FirstOrDefault(p => p.planCode == productID);

            // A fresh dictionary per attempt means the failure handlers' Add of error_msg never
            // meets a key left by an earlier attempt, which Dictionary.Add would reject.
            analyticsIapProductInformations = new System.Collections.Generic.Dictionary<string,object>();
            analyticsIapProductInformations.Add("payment_type", "subscription");
            analyticsIapProductInformations.Add("subscription_plan_code", product.planCode);
            analyticsIapProductInformations.Add("subscription_price", product.localizedPrice);
            analyticsIapProductInformations.Add("subscription_currency", product.isoCurrencyCode);
            // The length joins the interval count and unit with a space; for example, count 3 and
            // unit Month give "3 Month".
            analyticsIapProductInformations.Add("subscription_length", string.Format("{0} {1}", product.planIntervalLength, product.planIntervalUnit));

            Manager.PurchasingManager.Purchase(product).Subscribe(
                OnSubscriptionPurchaseComplete,
                OnSubscriptionPurchaseFailed).AddTo(this);
        }

        private void OnNonConsumableIAPSelected(string productID)
        {
            Screen.ShowSpinner();
            Manager.GoTroughParentGate( () => BuyNonConsumableIAP(productID),
                () => {
                    Analytics.LogEvent("Failed Age Verification Buying NonConsumable", new System.Collections.Generic.Dictionary<string, object>{
                        {"productID", productID}
                    });
                    Screen.ReEnablePaymentScreenButtons();
                }, true);
        }

        private void BuyNonConsumableIAP(string productID)
        {
            IapProduct product = Manager.PurchasingManager.IapProducts.FirstOrDefault(p => p.planCode == productID);

            analyticsIapProductInformations = new System.Collections.Generic.Dictionary<string,object>();
            // payment_type separates this attempt from subscriptions, which share the New Payment
            // event name.
            analyticsIapProductInformations.Add("payment_type", "one-time purchase");  
            analyticsIapProductInformations.Add("non_consumable_product_code", product.planCode);
            analyticsIapProductInformations.Add("non_consumable_price", product.localizedPrice);
            analyticsIapProductInformations.Add("non_consumable_currency", product.isoCurrencyCode);

            // The spinner is shown again here because this runs only after the parent gate
            // returns.
            Screen.ShowSpinner();

            Manager.PurchasingManager.Purchase(product).Subscribe(
                OnNonConsumablePurchaseComplete,
                OnNonConsumablePurchaseFailed).AddTo(this);
        }

        /// <summary>
        /// The type-specific event and the shared New Payment event are both sent before the
        /// purchase is saved and the screen completes toward login or signup.
        /// </summary>
        private void OnNonConsumablePurchaseComplete(IapProduct iapProduct)
        {                   
            Analytics.LogEvent("New One Time Purchase", analyticsIapProductInformations);
            Analytics.LogEvent("New Payment", analyticsIapProductInformations);

            Debug.Log("NonConsumablePurchaseComplete : " + iapProduct.planCode);
            SavePurchase(iapProduct);
            CompleteAndGoToLoginOrSignup();
        }

        /// <summary>
        /// Mirrors the one-time completion with the subscription event name, using the parameters
        /// BuySubscription stored.
        /// </summary>
        private void OnSubscriptionPurchaseComplete(IapProduct iapProduct)
        {
            Analytics.LogEvent("New Subscription", analyticsIapProductInformations);
            Analytics.LogEvent("New Payment", analyticsIapProductInformations);

            Debug.Log("PlanPurchaseComplete : " + iapProduct.planCode);
            SavePurchase(iapProduct);
            CompleteAndGoToLoginOrSignup();
        }

        private void CompleteAndGoToGame()
        {
            // Ends this screen normally; the three Complete helpers differ only in destination and
            // logging.
            Complete(new SubscriptionScreenCompletion(SubscriptionScreenCompletion.Destinations.Game));
        }

        private void CompleteAndGoToLoginOrSignup()
        {
            Debug.Log("CompleteAndGoToLoginOrSignup");
            Complete(new SubscriptionScreenCompletion(SubscriptionScreenCompletion.Destinations.LoginOrSignup));
        }

        private void CompleteAndGoToLogin()
        {
            Debug.Log("CompleteAndGoToLogin");
            Complete(new SubscriptionScreenCompletion(SubscriptionScreenCompletion.Destinations.Login));
        }

        /// <summary>
        /// Marks in the session that the user had access and which plan was bought, maps the
        /// product type to an access type, then saves. Both purchase completions and the restore
        /// path use it.
        /// </summary>
        private void SavePurchase(IapProduct iapProduct)
        {
            Session.Data.hadAccessToGameLastTimeOnline = true;
            Session.Data.iapProduct = iapProduct.planCode;
            if (iapProduct.productType == IAPProductType.Subscription)
                Session.Data.accessType = SessionData.AccessType.Subscription;
            else if (iapProduct.productType == IAPProductType.NonConsumable)
                Session.Data.accessType = SessionData.AccessType.OneTimePurchase;
            else{
                // Any type other than Subscription or NonConsumable is logged but not thrown, and
                // access becomes None so the session still saves.
                Debug.LogException(new Exception("unexpected iapProduct.productType:" + iapProduct.productType));
                Session.Data.accessType = SessionData.AccessType.None;
            }



            // One Save after all fields are set writes the whole record at once.
            Session.Save();
        }

        private void OnNonConsumablePurchaseFailed(Exception e)
        {
            Screen.HideSpinner();

            // Declined payments and user cancellations are recoverable: the reason is logged and
            // the buttons return after half a second. Any other failure is logged as Unknown and
            // the flow skips to the game.
            if (e is RecoverablePurchaseException && ((RecoverablePurchaseException)e).Reason == PurchaseFailureReason.PaymentDeclined){
                analyticsIapProductInformations.Add("error_msg", ((RecoverablePurchaseException)e).Reason);
                Analytics.LogEvent("New OneTime Purchase Error", analyticsIapProductInformations);
                // Invoke finds the method by name on this object after 0.5 seconds, so the wrapper
                // ReEnablePaymentScreenButtons must keep that exact name.
                Invoke("ReEnablePaymentScreenButtons", 0.5f);                
            }
            else if (e is RecoverablePurchaseException && ((RecoverablePurchaseException)e).Reason == PurchaseFailureReason.UserCancelled)
            {
                analyticsIapProductInformations.Add("error_msg", ((RecoverablePurchaseException)e).Reason);
                Analytics.LogEvent("New OneTime Purchase Error", analyticsIapProductInformations);
                Invoke("ReEnablePaymentScreenButtons", 0.5f);                
            }
            else{
                analyticsIapProductInformations.Add("error_msg", PurchaseFailureReason.Unknown); 
                Analytics.LogEvent("New OneTime Purchase Error", analyticsIapProductInformations);
                Manager.TriggerSkipToGameEvent("Subscription screen", "OneTime Purchase failed for some reason other than declined payment or user cancellation");
                SkipToGameDueToBackendError();
            }
        }

        /// <summary>
        /// Exists as a named method so the Invoke calls in OnNonConsumablePurchaseFailed can reach
        /// the screen.
        /// </summary>
        private void ReEnablePaymentScreenButtons()
        {
            Screen.ReEnablePaymentScreenButtons();
        }

        private void OnSubscriptionPurchaseFailed(Exception e)
        {
            // This handler uses the same three-way split as the one-time handler, but it
            // re-enables the buttons at once without a delay.
            if (e is RecoverablePurchaseException && ((RecoverablePurchaseException)e).Reason == PurchaseFailureReason.PaymentDeclined){
                analyticsIapProductInformations.Add("error_msg", ((RecoverablePurchaseException)e).Reason);
                Analytics.LogEvent("New Subscription Error", analyticsIapProductInformations);
                Screen.ReEnablePaymentScreenButtons();
            }
            else if (e is RecoverablePurchaseException && ((RecoverablePurchaseException)e).Reason == PurchaseFailureReason.UserCancelled)
            {
                analyticsIapProductInformations.Add("error_msg", ((RecoverablePurchaseException)e).Reason);
                Analytics.LogEvent("New Subscription Error", analyticsIapProductInformations);
                Screen.ReEnablePaymentScreenButtons();               
            }
            else {
                // This branch logs the shared parameters without adding error_msg before skipping
                // to the game.
                Analytics.LogEvent("New Subscription Error", analyticsIapProductInformations);
                Manager.TriggerSkipToGameEvent("Subscription screen", "Subscription Purchase failed for some reason other than declined payment or user cancellation");
                SkipToGameDueToBackendError();
            }
        }

        private void OnPurchaseSuccessfullyRestored(IapProduct iapProduct)
        {
            Screen.HideSpinner();

            // Restore builds its own parameters under the non_consumable keys, whatever the
            // restored product's type, and then saves the purchase the same way a new one is
            // saved.
            analyticsIapProductInformations = new System.Collections.Generic.Dictionary<string,object>();
            analyticsIapProductInformations.Add("non_consumable_product_code", iapProduct.planCode);
            analyticsIapProductInformations.Add("non_consumable_price", iapProduct.localizedPrice);
            analyticsIapProductInformations.Add("non_consumable_currency", iapProduct.isoCurrencyCode);

            Analytics.LogEvent("Restored Purchase Successfully", analyticsIapProductInformations);

            Debug.Log("RestorePurchaseComplete : " + iapProduct.planCode);
            SavePurchase(iapProduct);
            CompleteAndGoToLoginOrSignup();
        }

        private void OnRestorePurchasesFailed(Exception e)
        {
            Screen.HideSpinner();
            // Having nothing to restore is an expected outcome and goes straight to
            // OnNoPurchasesRestored. Any other error first shows an alert, and both closing it and
            // an error from the alert lead to the same place.
            if (e is NoPurchasesToRestoreException)
            {
                Analytics.LogEvent("No Purchases to Restore");
                OnNoPurchasesRestored();
            }
            else
            {
                Analytics.LogEvent("Restore Purchase Failure");
                Manager.UserDialogManager.RequestAlert(Manager.LocalizeText("failed_restoring_purchases"), Manager.LocalizeText("cancel"))
                .Subscribe(OnRestorePurchasesResultAlertClosed, OnRestorePurchasesError).AddTo(this);
                Debug.LogException(new Exception("OnRestorePurchasesFailed:" + e.Message));
            }
        }

        /// <summary>
        /// This is the shared end point of every unsuccessful restore path.
        /// </summary>
        private void OnNoPurchasesRestored()
        {
            //show "already purchased" instructions or skip to login
            if (Manager.Settings.LegacyAppsInstallInstructions.ShowInstructionsOnRestorePurchases)
            {           
                Screen.TransitionToAlreadyPurchasedView();
            }
            else
            {
                OnLoginSelected();
            }
        }

        /// <summary>
        /// The alert's boolean choice is ignored, so any way of closing continues the same way.
        /// </summary>
        private void OnRestorePurchasesResultAlertClosed(bool popupChoice)
        {
            OnNoPurchasesRestored();
        }

        private void OnRestorePurchasesError(Exception e)
        {
            Debug.LogException(new Exception("RestorePurchasesError:" + e));
            OnNoPurchasesRestored();
        }

        private void OnLoginSelected()
        {
            // The screen is hidden before completing toward login. OnNoAccessSelected and
            // OnLogoutComplete complete the same way without hiding it.
            Screen.Visible = false;
            CompleteAndGoToLogin();
        }

        private void OnNoAccessSelected()
        {
            CompleteAndGoToLogin();
        }

        private void OnLogoutComplete()
        {
            CompleteAndGoToLogin();
        }

        private void SkipToGameDueToBackendError()
        {
            // Unlike the Complete helpers, this ends the screen through Error with a fixed
            // message; callers log their specific reason and raise the skip-to-game event
            // beforehand.
            Error(new Exception("Skip to game due to backend error"));
            return;
        }

        private void SkipToGameDueExistingReceipt()
        {
            // The skip is logged and then completes toward the game as a normal completion, not an
            // error.
            Analytics.LogEvent("Skip to game due to existing access receipt");
            CompleteAndGoToGame();
        }
    }
}
