/*
 * Holds the purchase data set in the inspector and the results and failures the subscription flow
 * reports. AppsIncludedInSubscription is an asset listing the apps a subscription covers, and
 * NonConsumablesSettings pairs a fallback product id with LocalizedIap entries, each naming a
 * product and the currencies it serves. SubscriptionScreenCompletion carries where the
 * subscription screen leads next. RecoverablePurchaseException keeps the store's failure reason,
 * while NoPurchasesToRestoreException stands for a restore that found nothing.
 */
using System;
using System.Collections.Generic;
using TellaRel.Service;
using UnityEngine;

namespace TellaRel.Subscription
{
    /// <summary>
    /// The maker's apps a subscription gives access to.
    /// </summary>
    [CreateAssetMenu(fileName = "AppsIncludedInSubscription", menuName = "TellaRel/AppsIncludedInSubscription")]
    public class AppsIncludedInSubscription : ScriptableObject
    {
        [Serializable]
        public class App
        {
            [SerializeField] private string appName;
            [SerializeField] private string shortName;
            [SerializeField] private Sprite icon;
            [SerializeField] private string uri;

            public string AppName => appName;
            public string ShortName => shortName;
            public Sprite Icon => icon;
            /// <summary>The app's bundle id.</summary>
            public string Uri => uri;
        }

        /// <summary>
        /// Starts as an empty list, so Apps is not null on a newly created asset; serialized asset
        /// data replaces it on load.
        /// </summary>
        [SerializeField] private List<App> apps = new List<App>();

        public List<App> Apps => apps;
    }

    /// <summary>
    /// Where the subscription screen sends the user next.
    /// </summary>
    public class SubscriptionScreenCompletion : ScreenCompletionDefault
    {
        public enum Destinations
        {
            Game,
            LoginOrSignup,
            Login
        }

        /// <summary>
        /// The destination is fixed at construction and only readable afterwards.
        /// </summary>
        public SubscriptionScreenCompletion(Destinations destination)
        {
            Destination = destination;
        }

        public Destinations Destination { get; }
    }

    /// <summary>
    /// A purchase the store refused, for a reason the user may act on.
    /// </summary>
    public class RecoverablePurchaseException : Exception
    {
        /// <summary>
        /// The message embeds the enum name, for example "purchase failed: UserCancelled", while
        /// Reason keeps the value itself for code that branches on it.
        /// </summary>
        public RecoverablePurchaseException(UnityEngine.Purchasing.PurchaseFailureReason reason) : base("purchase failed: " + reason)
        {
            Reason = reason;
        }

        public UnityEngine.Purchasing.PurchaseFailureReason Reason { get; }
    }

    public class NoPurchasesToRestoreException : Exception
    {
        public NoPurchasesToRestoreException() : base("no purchases to restore")
        {
        }
    }
}

namespace TellaRel
{
    using TellaRel.Service;

    /// <summary>
    /// The one-time purchase offered: a product per set of currencies, else the default product.
    /// </summary>
    [Serializable]
    public class NonConsumablesSettings
    {
        [SerializeField] private string defaultProductId;
        /// <summary>
        /// Starts empty, so a new settings object yields an empty list rather than null.
        /// </summary>
        [SerializeField] private List<LocalizedIap> localizedNonConsumables = new List<LocalizedIap>();

        public string DefaultProductId => defaultProductId;
        public List<LocalizedIap> LocalizedNonConsumables => localizedNonConsumables;
    }

    [Serializable]
    public class LocalizedIap
    {
        [SerializeField] private string productId;
        [SerializeField] private IAPProductType productType;
        /// <summary>
        /// ISO 4217 currency codes, such as "EUR", for which this product is offered.
        /// </summary>
        [SerializeField] private List<string> isoCurrencyCodes = new List<string>();

        public string ProductId => productId;
        public IAPProductType ProductType => productType;
        public List<string> IsoCurrencyCodes => isoCurrencyCodes;
    }
}
