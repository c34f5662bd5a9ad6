/*
 * Imitates an in-app purchase store without a real backend, keeping a fixed product list and using
 * UniRx timers to deliver callbacks after a delay. Initialize stores the plans and, after the
 * delay, sets Initialized and raises onInitialized; purchase and restore calls throw until then.
 * InitiatePurchase raises onProcessPurchase and then either completes at once or, for
 * subscriptions under server validation, raises onProcessPendingPurchase later and waits for
 * ConfirmPendingPurchase. The last purchased or restored product is kept and answers every receipt
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.Purchasing;
using TellaRel.Service;

namespace TellaRel.Subscription
{
    //Test class to mimic IAP behaviour before proper implementation: This is a stub class for IAP stuff.
    public class StoreStub : IStore
    {
        public event Action onInitialized = delegate { };
        public event Action<InitializationFailureReason> onInitializationFailed = delegate { };
        public event Action<PurchaseData> onProcessPendingPurchase = delegate { };
        public event Action<PurchaseData> onProcessPurchase = delegate { };
        public event Action<PurchaseData> onPurchaseComplete = delegate { };
        public event Action<Product, PurchaseFailureReason> onPurchaseFailed = delegate { };
        public event Action<bool> onPurchasesRestored = delegate { };
        public event Action onInvalidReceipt = delegate { };

        public bool Initialized { get; private set; }

        /// <summary>
        /// Seconds before delayed callbacks fire; the constructor overwrites this default, using
        /// 0.25 when no value is passed, which DelayTimeSpan turns into 250 ms.
        /// </summary>
        private float delay = 0;
        public TimeSpan DelayTimeSpan { get { return TimeSpan.FromSeconds(delay); } }

        /// <summary>
        /// Set by InitiatePurchase and by a successful restore; the receipt checks below read only
        /// this one product.
        /// </summary>
        private Product purchasedProduct;
        private IEnumerable<IapProduct> plans;
        private bool useServerValidation;
        public bool UseServerValidation { get { return useServerValidation; } set { useServerValidation = value; } }

        private readonly List<Product> products = new List<Product>();

        public StoreStub(IEnumerable<Product> products, float delay = 0.25f)
        {
            this.products.AddRange(products);
            this.delay = delay;
        }

        public void Initialize(IEnumerable<IapProduct> plans)
        {
            this.plans = plans;
            // The timer emits once after the delay, so Initialized stays false until then even
            // though Initialize has already returned.
            Observable.Timer(DelayTimeSpan).Subscribe(_ =>
            {
                Initialized = true;
                onInitialized?.Invoke();
            });
        }

        public Product GetStoreProduct(string productID)
        {
            var pp = products.FirstOrDefault(p => p.definition.id == productID);
            if (pp != null) {
                Debug.Log($"candidate product Found in stub store: {productID}");
            } else {
                Debug.Log($"candidate product Not Available to sell in stub store: {productID}. Will not try to sell this product");
            }
            // A product is found and logged even before initialization, but null is returned until
            // Initialized is true.
            return Initialized ? pp : null;
        }

        /// <summary>
        /// Converts the plan's trial interval to days by matching the unit string, counting months
        /// as 30 days and years as 365, so 2 WEEKS gives 14 and 1 MONTHS gives 30. Returns 0 when
        /// no plan has this code or the unit is none of the four. Needs Initialize first so plans
        /// is set.
        /// </summary>
        public int GetProductTrialLengthInDays(string productID)
        {
            var plan = plans.FirstOrDefault(p => p.planCode == productID);
            if (plan != null)
            {
                if (plan.trialIntervalUnit == "DAYS") return plan.trialIntervalLength;
                if (plan.trialIntervalUnit == "WEEKS") return plan.trialIntervalLength * 7;
                if (plan.trialIntervalUnit == "MONTHS") return plan.trialIntervalLength * 30;
                if (plan.trialIntervalUnit == "YEARS") return plan.trialIntervalLength * 365;
            }
            return 0;
        }

        public void InitiatePurchase(string productID)
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Not properly initialized");
            }

            var purchasedData = new PurchaseData(productID, "stub receipt");

            // onProcessPurchase fires for every purchase, before the product is looked up.
            onProcessPurchase?.Invoke(purchasedData);

            // Expects productID to be one of the constructor's products, since the result is
            // dereferenced below without a check.
            var purchasedProduct = products.FirstOrDefault(p => p.definition.id == productID);
            this.purchasedProduct = purchasedProduct;

            Debug.Log($"StoreStub InitiatePurchase productID:{productID}" +
                $"   useServerValidation:{useServerValidation}" +
                $"    product.definition.type:{purchasedProduct.definition.type}");
            // Subscriptions under server validation take the pending path:
            // onProcessPendingPurchase fires after the delay and completion waits for
            // ConfirmPendingPurchase; every other purchase completes immediately.
            if (purchasedProduct.definition.type == ProductType.Subscription && useServerValidation)
            {
                Observable.Timer(DelayTimeSpan).Subscribe(_ =>
                {
                    onProcessPendingPurchase?.Invoke(purchasedData);
                });
            }
            else
            {
                onPurchaseComplete?.Invoke(purchasedData);
            }
        }

        /// <summary>
        /// Completes whatever purchase data is passed in, without checking it against the stored
        /// product.
        /// </summary>
        public void ConfirmPendingPurchase(PurchaseData subscriptionPurchaseData)
        {
            onPurchaseComplete?.Invoke(subscriptionPurchaseData);
        }
        public bool HasValidReceiptsForAnyProduct()
        {
            return HasValidReceiptsForAnySubscription() || 
                HasValidReceiptsForAnyNonConsumable();
        }
        public bool HasValidReceiptsForAnySubscription()
        {
            // Products are told apart only by whether the id contains one_time_app_purchase:
            // without it the stored purchase counts as a subscription, with it as a
            // non-consumable, and with nothing stored both checks are false.
            if(this.purchasedProduct != null && !this.purchasedProduct.definition.id.Contains("one_time_app_purchase"))
                return true;
            return false;
        }

        public bool HasValidReceiptsForAnyNonConsumable()
        {
            if(this.purchasedProduct != null && this.purchasedProduct.definition.id.Contains("one_time_app_purchase"))
                return true;
            return false;
        }

        public PurchaseData GetActiveReceipt()
        {
            if (purchasedProduct != null)
            {
                // Uses the product's own receipt when it has one and the stub receipt text
                // otherwise; returns null when nothing has been purchased or restored.
                return new PurchaseData(purchasedProduct.definition.id,
                    purchasedProduct.receipt != null
                        ? purchasedProduct.receipt
                        : "stub receipt");
            }

            return null;
        }

        public void RestorePurchases()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Not properly initialized");
            }

            // Restores the first product whose id contains one_time_app_purchase; the list must
            // hold one, since its definition is read without a null check.
            var purchasedProduct = products.FirstOrDefault(x => x.definition.id.Contains("one_time_app_purchase"));

            var purchasedData = new PurchaseData(purchasedProduct.definition.id, "stub receipt");

            // The constant picks the simulated restore outcome, so only the
            // SuccessfullyRestoreNonConsumable branch runs unless it is changed here.
            const RestoreTestCase testScenario = RestoreTestCase.SuccessfullyRestoreNonConsumable;

            switch (testScenario)
            {
                case RestoreTestCase.SuccessfullyRestoreNonConsumable:
                    onProcessPurchase?.Invoke(purchasedData);
                    this.purchasedProduct = purchasedProduct;

                    Observable.Timer(DelayTimeSpan).Subscribe(_ => onPurchaseComplete?.Invoke(purchasedData));
                    break;
                case RestoreTestCase.FailToRestoreNonConsumable:
                    onProcessPurchase?.Invoke(purchasedData);
                    // This outcome reports the first product in the list rather than the restored
                    // one, and the stored purchase stays unchanged.
                    Observable.Timer(DelayTimeSpan).Subscribe(_ => onPurchaseFailed?.Invoke(products[0], PurchaseFailureReason.Unknown));
                    break;
                case RestoreTestCase.NothingToRestore:
                    // Reports a finished restore without raising any purchase event.
                    onPurchasesRestored?.Invoke(true);
                    break;
            }
        }

        private enum RestoreTestCase
        {
            SuccessfullyRestoreNonConsumable,
            FailToRestoreNonConsumable,
            NothingToRestore
        }
    }
}
