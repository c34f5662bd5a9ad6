/*
 * Contract for an in-app purchase store built on Unity Purchasing types. Initialize takes the
 * products to offer, and onInitialized or onInitializationFailed report the outcome, with
 * Initialized holding the state. Purchases start by product id, and their outcomes arrive as
 * events carrying PurchaseData, or a Product with a failure reason. Pending purchases are
 * confirmed with ConfirmPendingPurchase.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Purchasing;

namespace TellaRel.Subscription
{
    public interface IStore
    {
        event Action onInitialized;
        event Action<InitializationFailureReason> onInitializationFailed;
        event Action<PurchaseData> onProcessPendingPurchase;
        event Action<PurchaseData> onProcessPurchase;
        event Action<PurchaseData> onPurchaseComplete;
        event Action<Product, PurchaseFailureReason> onPurchaseFailed;
        event Action<bool> onPurchasesRestored;
        event Action onInvalidReceipt;
        
        bool Initialized { get; }
        bool UseServerValidation { get; set; }

        void Initialize(IEnumerable<Service.IapProduct> products);
        Product GetStoreProduct(string productID);
        int GetProductTrialLengthInDays(string productID);
        void InitiatePurchase(string productID);
        void ConfirmPendingPurchase(PurchaseData subscriptionPurchaseData);
        
        bool HasValidReceiptsForAnyProduct();
        bool HasValidReceiptsForAnySubscription();
        bool HasValidReceiptsForAnyNonConsumable();

        void RestorePurchases();

        PurchaseData GetActiveReceipt();
    }
}
