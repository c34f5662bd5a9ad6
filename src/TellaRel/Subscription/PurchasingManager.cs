/*
 * Connects the backend's plan list with the store. Initialize fetches the feature's plans, renames
 * them to store product ids, initializes the store if needed, and keeps in IapProducts only the
 * plans the store can price. RestorePurchases reads IapProducts to match store ids, so it needs
 * Initialize to have filled it. Purchase and restore are observables that attach store event
 * handlers when subscribed and detach them when disposed. The constructor attaches the
 * pending-purchase handler, so each pending purchase is sent to the backend and then confirmed to
 * the store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TellaRel.Login;
using TellaRel.Service;
using UniRx;
using UnityEngine;
using UnityEngine.Purchasing;

namespace TellaRel.Subscription
{
    /// <summary>
    /// The plans of the feature from the backend, priced by the store; buying and restoring them,
    /// with the receipts of subscriptions saved to the backend.
    /// </summary>
    public class PurchasingManager
    {
        private readonly string featureName;
        private readonly NonConsumablesSettings nonConsumablesSettings;
        private readonly ITellaRelService service;
        private readonly IStore store;
        private readonly ILoginAccessController loginAccessController;
        private readonly SlackMessageSender slackMessageSender;

        public PurchasingManager(string featureName, NonConsumablesSettings nonConsumablesSettings, ITellaRelService service, IStore store, ILoginAccessController loginAccessController, SlackMessageSender slackMessageSender)
        {
            this.featureName = featureName;
            this.nonConsumablesSettings = nonConsumablesSettings;
            this.service = service;
            this.store = store;
            this.loginAccessController = loginAccessController;
            this.slackMessageSender = slackMessageSender;
            // Attached here, so any pending purchase the store reports goes through
            // OnProcessPendingPurchase, including purchases started outside Purchase.
            store.onProcessPendingPurchase += OnProcessPendingPurchase;
        }

        /// <summary>The plans the store sells, with its prices.</summary>
        public List<IapProduct> IapProducts { get; private set; } = new List<IapProduct>();

        /// <summary>
        /// Takes the feature's plans from the backend under the store's product ids, keeps the one-time
        /// purchase for the user's currency, and prices them from the store; plans the store does not
        /// sell are dropped.
        /// </summary>
        public IObservable<IEnumerable<IapProduct>> Initialize()
        {
            // The store work starts only after the backend's plans arrive.
            return service.GetPlansContaining(featureName).SelectMany(plans => Observable.Create<IEnumerable<IapProduct>>(observer =>
            {
                var prefixed = plans.Select(p =>
                {
                    // The clone keeps the backend's objects unchanged while the plan codes receive
                    // the store prefix.
                    var plan = (IapProduct)p.Clone();
                    plan.planCode = SubscriptionUtility.PrependPrefixToPlanName(plan.planCode);
                    return plan;
                }).ToList();
                // All subscriptions are kept. Non-consumables pass through the localization
                // filter, which picks the entry for the user's currency or the default, and none
                // are added when there are no non-consumables.
                var offered = prefixed.Where(p => p.productType == IAPProductType.Subscription)
                    .Concat(prefixed.Any(p => p.productType == IAPProductType.NonConsumable) ? new IAPLocalizationFilter(nonConsumablesSettings).ExtractLocalizedNonConsumableOrFallbackToDefault(prefixed) : Enumerable.Empty<IapProduct>())
                    .ToList();
                Action onInitialized = null;
                Action<InitializationFailureReason> onFailed = null;
                onInitialized = () =>
                {
                    // Price both fills in prices and filters: if three plans are offered and the
                    // store knows two, IapProducts holds two. IapProducts is replaced only on this
                    // success path.
                    IapProducts = offered.Where(plan => Price(plan)).ToList();
                    observer.OnNext(IapProducts);
                    observer.OnCompleted();
                };
                onFailed = reason => observer.OnError(new InvalidOperationException("store initialization failed: " + reason));
                // An already initialized store is not initialized again; the answer is given
                // synchronously, with no handlers attached.
                if (store.Initialized)
                {
                    onInitialized();
                    return Disposable.Empty;
                }
                // Handlers are attached before Initialize runs, so a callback raised during the
                // call is not missed.
                store.onInitialized += onInitialized;
                store.onInitializationFailed += onFailed;
                store.Initialize(offered);
                return Disposable.Create(() =>
                {
                    store.onInitialized -= onInitialized;
                    store.onInitializationFailed -= onFailed;
                });
            }));
        }

        /// <summary>
        /// Returns false when the store has no product for the code. The store's price is stored as
        /// a float.
        /// </summary>
        private bool Price(IapProduct plan)
        {
            var product = store.GetStoreProduct(plan.planCode);
            if (product == null) return false;
            plan.localizedPrice = (float)product.metadata.localizedPrice;
            plan.localizedPriceString = product.metadata.localizedPriceString;
            plan.isoCurrencyCode = product.metadata.isoCurrencyCode;
            return true;
        }

        public bool HasValidReceiptsForAnyProduct() => store.HasValidReceiptsForAnyProduct();

        /// <summary>Emits the product once the store completes its purchase; a refusal fails with RecoverablePurchaseException.</summary>
        public IObservable<IapProduct> Purchase(IapProduct product)
        {
            return Observable.Create<IapProduct>(observer =>
            {
                Action<PurchaseData> onComplete = data =>
                {
                    // Completions for other product ids are ignored, so a different purchase does
                    // not end this one.
                    if (data.iapProductID != product.planCode) return;
                    observer.OnNext(product);
                    observer.OnCompleted();
                };
                Action<Product, PurchaseFailureReason> onFailed = (failed, reason) =>
                {
                    // A failure naming another product is ignored, but a failure with no product
                    // fails this purchase.
                    if (failed != null && failed.definition.id != product.planCode) return;
                    observer.OnError(new RecoverablePurchaseException(reason));
                };
                store.onPurchaseComplete += onComplete;
                store.onPurchaseFailed += onFailed;
                // Started only after both handlers are attached.
                store.InitiatePurchase(product.planCode);
                return Disposable.Create(() =>
                {
                    store.onPurchaseComplete -= onComplete;
                    store.onPurchaseFailed -= onFailed;
                });
            });
        }

        /// <summary>Emits each product the store restores; with nothing to restore it fails with NoPurchasesToRestoreException.</summary>
        public IObservable<IapProduct> RestorePurchases()
        {
            return Observable.Create<IapProduct>(observer =>
            {
                Action<PurchaseData> onComplete = data =>
                {
                    // Restored ids are looked up in IapProducts, and unknown ids are ignored. The
                    // first known product completes the sequence.
                    var product = IapProducts.FirstOrDefault(p => p.planCode == data.iapProductID);
                    if (product == null) return;
                    observer.OnNext(product);
                    observer.OnCompleted();
                };
                // Fails with NoPurchasesToRestoreException whatever flag the store passes; this
                // has effect only if no known purchase completed first.
                Action<bool> onRestored = _ => observer.OnError(new NoPurchasesToRestoreException());
                // A failure for any product fails the restore.
                Action<Product, PurchaseFailureReason> onFailed = (failed, reason) => observer.OnError(new RecoverablePurchaseException(reason));
                store.onPurchaseComplete += onComplete;
                store.onPurchasesRestored += onRestored;
                store.onPurchaseFailed += onFailed;
                store.RestorePurchases();
                return Disposable.Create(() =>
                {
                    store.onPurchaseComplete -= onComplete;
                    store.onPurchasesRestored -= onRestored;
                    store.onPurchaseFailed -= onFailed;
                });
            });
        }

        /// <summary>
        /// An uninitialized store triggers Initialize, including the backend plan fetch, before the
        /// check runs.
        /// </summary>
        public IObservable<bool> CheckLocalSubscriptionReceiptPresent() => WhenInitialized(() => store.HasValidReceiptsForAnySubscription());

        public IObservable<bool> CheckLocalOneTimePurchaseReceiptPresent() => WhenInitialized(() => store.HasValidReceiptsForAnyNonConsumable());

        /// <summary>
        /// When the store is already initialized, check runs at call time rather than at
        /// subscription. On the other branch, initialization errors are logged and reported as
        /// false.
        /// </summary>
        private IObservable<bool> WhenInitialized(Func<bool> check)
            => store.Initialized ? Observable.Return(check()) : Initialize().Select(_ => check()).Catch((Exception e) =>
            {
                Debug.LogException(e);
                return Observable.Return(false);
            });

        /// <summary>Sends the store's active receipt to the backend for the signed-in user.</summary>
        public IObservable<string> SaveReceiptToBackend()
        {
            // With no active receipt, nothing is sent and an empty string is returned.
            var receipt = store.GetActiveReceipt();
            return receipt == null
                ? Observable.Return(string.Empty)
                : service.SendSubscriptionPurchaseReceipt(receipt.iapProductID, receipt.receipt, loginAccessController.CurrentUserID);
        }

        /// <summary>A subscription is confirmed to the store once the backend has its receipt.</summary>
        private void OnProcessPendingPurchase(PurchaseData data)
        {
            // The purchase is confirmed whether or not the backend accepts the receipt; a failed
            // upload is only logged.
            service.SendSubscriptionPurchaseReceipt(data.iapProductID, data.receipt, loginAccessController.CurrentUserID)
                .Subscribe(_ => store.ConfirmPendingPurchase(data), error =>
                {
                    Debug.LogException(error);
                    store.ConfirmPendingPurchase(data);
                });
        }
    }
}
