/*
 * Helpers around Unity IAP products: debug logging of product metadata and subscription details, a
 * subscription status check, and a prefixing rule for plan names. IsSubscribed and
 * LogSubscriptionInfo both call CheckIfProductIsAvailableForSubscriptionManager first, so a
 * SubscriptionManager is only built when the receipt wrapper names a supported store and carries a
 * payload. PrependPrefixToPlanName is an extension method on string.
 */
using TellaRel.Service;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

namespace TellaRel.Subscription
{
    public static class SubscriptionUtility
    {
        //Helper method just for debugging. Don't leave this lying in release builds.
        public static void LogProductInfo(Product item)
        {
            // Joins id, title, description, currency code, price, price string, transaction id and
            // receipt with " - " into a single log line.
            Debug.Log($@"LogProductInfo {string.Join(" - ", new List<string>
            {
                item.definition.id,
                item.metadata.localizedTitle,
                item.metadata.localizedDescription,
                item.metadata.isoCurrencyCode,
                item.metadata.localizedPrice.ToString(),
                item.metadata.localizedPriceString,
                item.transactionID,
                item.receipt,
            })}");
        }

        public static bool IsSubscribed(Product item)
        {
            // A receipt that fails the store check gives false without building a
            // SubscriptionManager.
            if (CheckIfProductIsAvailableForSubscriptionManager(item.receipt))
            {
                SubscriptionManager subcriptionManager = new SubscriptionManager(item, null);
                SubscriptionInfo info = subcriptionManager.getSubscriptionInfo();
                // Only a definite True for subscribed counts, while expired and cancelled merely
                // must not be True, so an Unsupported answer for either still passes; for example
                // subscribed True, expired Unsupported and cancelled False returns true.
                if (info.isSubscribed() == Result.True && info.isExpired() != Result.True && info.isCancelled() != Result.True)
                {
                    return true;
                }
            }
            return false;
        }

        public static void LogSubscriptionInfo(Product item)
        {
            // Each failed precondition, whether no receipt, a non-subscription type or an
            // unsupported receipt, logs its own message instead of the details.
            if(item.receipt != null)
            {
                if (item.definition.type == ProductType.Subscription)
                {
                    if (CheckIfProductIsAvailableForSubscriptionManager(item.receipt))
                    {
                        SubscriptionManager subcriptionManager = new SubscriptionManager(item, null);
                        SubscriptionInfo info = subcriptionManager.getSubscriptionInfo();
                        Debug.Log("product id is: " + info.getProductId());
                        Debug.Log("purchase date is: " + info.getPurchaseDate());
                        Debug.Log("subscription next billing date is: " + info.getExpireDate());
                        Debug.Log("is subscribed? " + info.isSubscribed().ToString());
                        Debug.Log("is expired? " + info.isExpired().ToString());
                        Debug.Log("is cancelled? " + info.isCancelled());
                        Debug.Log("product is in free trial period? " + info.isFreeTrial());
                        Debug.Log("product is auto renewing? " + info.isAutoRenewing());
                        Debug.Log("subscription remaining valid time until next billing date is: " + info.getRemainingTime());
                        Debug.Log("is this product in introductory price period? " + info.isIntroductoryPricePeriod());
                        Debug.Log("the product introductory localized price is: " + info.getIntroductoryPrice());
                        Debug.Log("the product introductory price period is: " + info.getIntroductoryPricePeriod());
                        Debug.Log("the number of product introductory price period cycles is: " + info.getIntroductoryPricePeriodCycles());
                    }
                    else
                    {
                        Debug.Log("This product is not available for SubscriptionManager class, only products that are purchase by 1.19+ SDK can use this class.");
                    }
                }
                else
                {
                    Debug.Log("the product is not a subscription product");
                }
            }
            else
            {
                Debug.Log("no receipt for product:" + item.definition.id);
            }
        }

        private static bool CheckIfProductIsAvailableForSubscriptionManager(string receipt)
        {
            // The receipt is decoded as a JSON object holding Store and Payload; a receipt that
            // does not decode to an object gives null here and so false.
            var receipt_wrapper = MiniJson.JsonDecode(receipt) as Dictionary<string, object>;
            if (receipt_wrapper == null)
            {
                return false;
            }
            if (!receipt_wrapper.ContainsKey("Store") || !receipt_wrapper.ContainsKey("Payload"))
            {
                Debug.Log("The product receipt does not contain enough information");
                return false;
            }
            var store = (string)receipt_wrapper["Store"];
            var payload = (string)receipt_wrapper["Payload"];

            // A null payload rejects every store.
            if (payload != null)
            {
                switch (store)
                {
                    // Google Play payloads are themselves JSON and must contain a json key; Apple,
                    // Amazon and Mac stores are accepted with any non-null payload, and any other
                    // store name is rejected.
                    case GooglePlay.Name:
                        {
                            if (!((Dictionary<string, object>)MiniJson.JsonDecode(payload)).ContainsKey("json"))
                            {
                                Debug.Log("The product receipt does not contain enough information, the 'json' field is missing");
                                return false;
                            }
                            Debug.Log("payload:" + payload);
                            return true;
                        }
                    case AppleAppStore.Name:
                    case AmazonApps.Name:
                    case MacAppStore.Name:
                        {
                            return true;
                        }
                    default:
                        {
                            return false;
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// Ensures a plan id starts with the lowercased application identifier: with identifier
        /// Com.Example.App, monthly becomes com.example.app__monthly, while
        /// com.example.app__monthly is returned unchanged. The check is case-sensitive against the
        /// lowercased identifier.
        /// </summary>
        public static string PrependPrefixToPlanName(this string productID)
        {
            if (productID.StartsWith(Application.identifier.ToLower()))
                return productID;
            return Application.identifier.ToLower() + "__" + productID;
        }
    }
}
