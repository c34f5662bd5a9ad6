/*
 * Wraps the Purchasing package's store. Initialize registers each plan and starts the package,
 * which then calls OnInitialized with the controller that every later store call needs. Purchases
 * arrive through ProcessPurchase and are reported through events; under server validation a
 * subscription stays pending until ConfirmPendingPurchase is called with its data.
 * RestorePurchases replays past transactions through the same ProcessPurchase path and raises
 * onPurchasesRestored only when none arrived. The plan list kept from Initialize also supplies
 * trial lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TellaRel.Service;
using UnityEngine;
using UnityEngine.Purchasing;

namespace TellaRel.Subscription
{
    /// <summary>
    /// The device's store through the engine's Purchasing package.
    /// </summary>
    public class Store : IStore, IStoreListener
    {
        /// <summary>
        /// Null until OnInitialized runs; Initialized and every store query depend on it.
        /// </summary>
        private IStoreController controller;
        private IExtensionProvider extensions;
        /// <summary>
        /// Plans from the last Initialize call, searched by planCode for trial lengths.
        /// </summary>
        private List<IapProduct> plans = new List<IapProduct>();
        /// <summary>
        /// True between RestorePurchases and its completion callback; restoredAny records whether
        /// ProcessPurchase ran during that window.
        /// </summary>
        private bool restoring;
        private bool restoredAny;

        public event Action onInitialized;
        public event Action<InitializationFailureReason> onInitializationFailed;
        public event Action<PurchaseData> onProcessPendingPurchase;
        public event Action<PurchaseData> onProcessPurchase;
        public event Action<PurchaseData> onPurchaseComplete;
        public event Action<Product, PurchaseFailureReason> onPurchaseFailed;
        public event Action<bool> onPurchasesRestored;
        public event Action onInvalidReceipt;

        public bool Initialized => controller != null;

        public bool UseServerValidation { get; set; } = true;

        public void Initialize(IEnumerable<IapProduct> products)
        {
            // Replaces any earlier plans, and copies the sequence so later changes to the source
            // don't affect lookups.
            plans = products.ToList();
            var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
            foreach (var plan in plans)
            {
                // Any plan type other than Subscription is registered as NonConsumable.
                builder.AddProduct(plan.planCode, plan.productType == IAPProductType.Subscription ? ProductType.Subscription : ProductType.NonConsumable);
            }
            UnityPurchasing.Initialize(this, builder);
        }

        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            this.controller = controller;
            this.extensions = extensions;
            onInitialized?.Invoke();
        }

        public void OnInitializeFailed(InitializationFailureReason error) => onInitializationFailed?.Invoke(error);

        public Product GetStoreProduct(string productID)
        {
            // Null when not initialized, when the id is unknown, or when the store marks the
            // product unavailable.
            var product = controller?.products.WithID(productID);
            return product != null && product.availableToPurchase ? product : null;
        }

        public int GetProductTrialLengthInDays(string productID)
        {
            // Calendar units are approximated: 2 WEEKS gives 14 days and 1 MONTHS gives 30, while
            // an unknown plan or unit gives 0.
            var plan = plans.FirstOrDefault(p => p.planCode == productID);
            switch (plan?.trialIntervalUnit)
            {
                case "DAYS": return plan.trialIntervalLength;
                case "WEEKS": return plan.trialIntervalLength * 7;
                case "MONTHS": return plan.trialIntervalLength * 30;
                case "YEARS": return plan.trialIntervalLength * 365;
                default: return 0;
            }
        }

        public void InitiatePurchase(string productID)
        {
            // Fails early because the controller is null before OnInitialized.
            if (!Initialized) throw new InvalidOperationException("Not properly initialized");
            controller.InitiatePurchase(productID);
        }

        /// <summary>
        /// A subscription under server validation waits, pending, until the backend has its receipt.
        /// </summary>
        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEvent)
        {
            var product = purchaseEvent.purchasedProduct;
            var data = new PurchaseData(product.definition.id, product.receipt);
            // Marks that a restore produced at least one purchase, so the restore callback stays
            // silent and the purchase events alone report it.
            restoredAny |= restoring;
            onProcessPurchase?.Invoke(data);
            if (product.definition.type == ProductType.Subscription && UseServerValidation)
            {
                onProcessPendingPurchase?.Invoke(data);
                // Pending keeps the transaction open in the store until ConfirmPendingPurchase,
                // and only that call raises onPurchaseComplete.
                return PurchaseProcessingResult.Pending;
            }
            onPurchaseComplete?.Invoke(data);
            return PurchaseProcessingResult.Complete;
        }

        public void ConfirmPendingPurchase(PurchaseData subscriptionPurchaseData)
        {
            // Needs a controller, and looks up the product by the id that the PurchaseData
            // carries.
            controller.ConfirmPendingPurchase(controller.products.WithID(subscriptionPurchaseData.iapProductID));
            onPurchaseComplete?.Invoke(subscriptionPurchaseData);
        }

        public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason) => onPurchaseFailed?.Invoke(product, failureReason);

        public bool HasValidReceiptsForAnyProduct() => HasValidReceiptsForAnySubscription() || HasValidReceiptsForAnyNonConsumable();

        public bool HasValidReceiptsForAnySubscription()
            => Initialized && controller.products.all.Any(p => p.definition.type == ProductType.Subscription && SubscriptionUtility.IsSubscribed(p));

        public bool HasValidReceiptsForAnyNonConsumable()
            => Initialized && controller.products.all.Any(p => p.definition.type == ProductType.NonConsumable && p.hasReceipt);

        public void RestorePurchases()
        {
            if (!Initialized) throw new InvalidOperationException("Not properly initialized");
            restoring = true;
            restoredAny = false;
            Action<bool> done = success =>
            {
                restoring = false;
                // Only a restore that replayed nothing reports through onPurchasesRestored,
                // passing the store's own success flag.
                if (!restoredAny) onPurchasesRestored?.Invoke(success);
            };
            // Uses the Apple extensions on iPhone and the Google Play extensions on every other
            // platform.
            if (Application.platform == RuntimePlatform.IPhonePlayer) extensions.GetExtension<IAppleExtensions>().RestoreTransactions(done);
            else extensions.GetExtension<IGooglePlayStoreExtensions>().RestoreTransactions(done);
        }

        public PurchaseData GetActiveReceipt()
        {
            // Takes the first product that holds a receipt, in the controller's order, and gives
            // null before initialization or when no product has a receipt.
            var product = controller?.products.all.FirstOrDefault(p => p.hasReceipt);
            return product == null ? null : new PurchaseData(product.definition.id, product.receipt);
        }
    }
}
