// Stand-in for the engine's Purchasing package, a billing stand-in: the store lists the products
// of store-catalog.json (beside this assembly) with their prices, answers every purchase as unpaid
// (payment declined) and has nothing to restore. Only a test's own call to
// BillingStandIn.ApprovePurchases can make it approve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription
    }

    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ExistingPurchasePending,
        ProductUnavailable,
        SignatureInvalid,
        UserCancelled,
        PaymentDeclined,
        DuplicateTransaction,
        Unknown
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
        NoProductsAvailable,
        AppNotKnown
    }

    public enum PurchaseProcessingResult
    {
        Complete,
        Pending
    }

    public enum Result
    {
        True,
        False,
        Unsupported
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            storeSpecificId = id;
            this.type = type;
        }

        public string id { get; }
        public string storeSpecificId { get; }
        public ProductType type { get; }
    }

    public class ProductMetadata
    {
        public ProductMetadata(string priceString, string title, string description, string currencyCode, decimal localizedPrice)
        {
            localizedPriceString = priceString;
            localizedTitle = title;
            localizedDescription = description;
            isoCurrencyCode = currencyCode;
            this.localizedPrice = localizedPrice;
        }

        public string localizedPriceString { get; }
        public string localizedTitle { get; }
        public string localizedDescription { get; }
        public string isoCurrencyCode { get; }
        public decimal localizedPrice { get; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition, ProductMetadata metadata)
        {
            this.definition = definition;
            this.metadata = metadata;
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        public bool availableToPurchase => metadata != null;
        public string receipt { get; internal set; }
        public string transactionID { get; internal set; }
        public bool hasReceipt => !string.IsNullOrEmpty(receipt);
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] products)
        {
            all = products;
        }

        public Product[] all { get; }

        public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product product)
        {
            purchasedProduct = product;
        }

        public Product purchasedProduct { get; }
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEvent);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreExtension
    {
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public interface IAppleExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IGooglePlayStoreExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IPurchasingModule
    {
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance() => new StandardPurchasingModule();
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> products = new List<ProductDefinition>();

        /// <summary>
        /// The module argument is ignored in this stub, whereas Unity builds the store from the
        /// modules passed to Instance.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule module) => new ConfigurationBuilder();

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        /// <summary>Answers the listener on the next frame with the products the store lists.</summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var store = new BillingStandIn(listener, builder.products);
            EngineLoop.NextFrame(store.Initialize);
        }
    }

    /// <summary>The stand-in device's store.</summary>
    public sealed class BillingStandIn : IStoreController, IExtensionProvider, IAppleExtensions, IGooglePlayStoreExtensions
    {
        /// <summary>
        /// Static, so one ApprovePurchases call holds for every store instance, including stores
        /// made later, until it is called again with false.
        /// </summary>
        private static bool approve;
        private readonly IStoreListener listener;
        private readonly List<ProductDefinition> definitions;

        internal BillingStandIn(IStoreListener listener, List<ProductDefinition> definitions)
        {
            this.listener = listener;
            this.definitions = definitions;
        }

        /// <summary>For a test's own call only: the store approves purchases from now on.</summary>
        public static void ApprovePurchases(bool approved) => approve = approved;

        public ProductCollection products { get; private set; }

        internal void Initialize()
        {
            // The catalog comes from store-catalog.json beside the assembly, not from a store as
            // in Unity. A requested product with no entry there gets null metadata and so is
            // unavailable. With no file at all, every product is unavailable and the listener gets
            // NoProductsAvailable.
            var catalog = Path.Combine(AppContext.BaseDirectory, "store-catalog.json");
            var listed = File.Exists(catalog) ? JObject.Parse(File.ReadAllText(catalog))["products"].ToObject<List<JObject>>() : new List<JObject>();
            products = new ProductCollection(definitions.Select(d =>
            {
                var entry = listed.FirstOrDefault(p => (string)p["id"] == d.id);
                return new Product(d, entry == null ? null : new ProductMetadata((string)entry["priceString"], (string)entry["title"], (string)entry["description"], (string)entry["currency"], (decimal)entry["price"]));
            }).ToArray());
            if (products.all.Any(p => p.availableToPurchase)) listener.OnInitialized(this, this);
            else listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
        }

        public void InitiatePurchase(string productId)
        {
            var product = products.WithID(productId);
            EngineLoop.NextFrame(() =>
            {
                // Unless a test has called ApprovePurchases(true), an available product is always
                // declined with PaymentDeclined. Unity would instead show the store's payment
                // flow.
                if (product == null || !product.availableToPurchase)
                {
                    listener.OnPurchaseFailed(product, PurchaseFailureReason.ProductUnavailable);
                }
                else if (!approve)
                {
                    Debug.Log("Store: payment declined for " + productId);
                    listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                }
                else
                {
                    product.transactionID = Guid.NewGuid().ToString("N");
                    product.receipt = JsonConvert.SerializeObject(new { Store = "fake", TransactionID = product.transactionID, Payload = "approved by a test" });
                    // The Complete or Pending answer is ignored here, whereas Unity keeps a
                    // Pending purchase open until ConfirmPendingPurchase.
                    listener.ProcessPurchase(new PurchaseEventArgs(product));
                }
            });
        }

        /// <summary>
        /// Empty in this stub, whereas Unity tells the store to finish the pending transaction.
        /// </summary>
        public void ConfirmPendingPurchase(Product product)
        {
        }

        public T GetExtension<T>() where T : IStoreExtension => (T)(object)this;

        /// <summary>Replays the purchases the store holds: this store holds none.</summary>
        public void RestoreTransactions(Action<bool> callback)
        {
            EngineLoop.NextFrame(() =>
            {
                // Replays only products given a receipt by a purchase approved earlier in this
                // run, then always reports success. Unity asks the store for past purchases
                // instead.
                foreach (var product in products.all.Where(p => p.hasReceipt)) listener.ProcessPurchase(new PurchaseEventArgs(product));
                callback(true);
            });
        }
    }

    public static class GooglePlay
    {
        public const string Name = "GooglePlay";
    }

    public static class AppleAppStore
    {
        public const string Name = "AppleAppStore";
    }

    public static class AmazonApps
    {
        public const string Name = "AmazonAppStore";
    }

    public static class MacAppStore
    {
        public const string Name = "MacAppStore";
    }

    public static class MiniJson
    {
        /// <summary>JSON as dictionaries, lists and values; null for text that is not JSON.</summary>
        public static object JsonDecode(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // Newtonsoft turns date-like strings into DateTime values by default, so these
                // come back as DateTime rather than the plain strings that Unity's MiniJson
                // returns.
                return Convert(JToken.Parse(json));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object Convert(JToken token) => token switch
        {
            JObject o => o.Properties().ToDictionary(p => p.Name, p => Convert(p.Value)),
            JArray a => a.Select(Convert).ToList(),
            JValue v => v.Value,
            _ => null
        };
    }

    /// <summary>Reads a subscription from its receipt.</summary>
    public class SubscriptionManager
    {
        private readonly Product product;

        /// <summary>
        /// Neither the receipt's content nor introPriceJson is read. Any receipt counts as an
        /// active, auto-renewing, unexpired subscription, and dates, remaining time and intro price
        /// are fixed values. Unity reads all of these from the store receipt.
        /// </summary>
        public SubscriptionManager(Product product, string introPriceJson)
        {
            this.product = product;
        }

        public SubscriptionInfo getSubscriptionInfo() => new SubscriptionInfo(product);
    }

    public class SubscriptionInfo
    {
        private readonly Product product;

        internal SubscriptionInfo(Product product)
        {
            this.product = product;
        }

        public string getProductId() => product.definition.id;
        public DateTime getPurchaseDate() => DateTime.MinValue;
        public DateTime getExpireDate() => DateTime.MinValue;
        public Result isSubscribed() => product.hasReceipt ? Result.True : Result.False;
        public Result isExpired() => product.hasReceipt ? Result.False : Result.True;
        public Result isCancelled() => Result.False;
        public Result isFreeTrial() => Result.False;
        public Result isAutoRenewing() => product.hasReceipt ? Result.True : Result.False;
        public TimeSpan getRemainingTime() => TimeSpan.Zero;
        public Result isIntroductoryPricePeriod() => Result.False;
        public string getIntroductoryPrice() => "not available";
        public TimeSpan getIntroductoryPricePeriod() => TimeSpan.Zero;
        public long getIntroductoryPricePeriodCycles() => 0;
    }
}
