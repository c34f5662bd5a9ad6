/*
 * Converts store product records into the flat view data that the subscription views consume,
 * copying fields without validation or transformation.
 */
using TellaRel.Service;

namespace TellaRel.Subscription
{
    /// <summary>
    /// Utility class to convert subscription models from services and request to model that can be used by view
    /// </summary>
    public static class SubscriptionViewUtility
    {
        /// <summary>
        /// Copies price, currency, plan, trial and discount fields one to one. Plan units pass
        /// through unchecked, so SubscriptionToggleButton.Initialize still throws for units other
        /// than DAYS or MONTHS. A null product throws NullReferenceException on the first field
        /// read.
        /// </summary>
        public static SubscriptionPlanViewData ToSubscriptionPlanViewData(this IapProduct iapProduct)
        {
            var subscriptionViewData = new SubscriptionPlanViewData
            {
                planCode = iapProduct.planCode,
                localizedPrice = iapProduct.localizedPrice,
                isoCurrencyCode = iapProduct.isoCurrencyCode,
                localizedPriceString = iapProduct.localizedPriceString,
                planIntervalLength = iapProduct.planIntervalLength,
                planIntervalUnit = iapProduct.planIntervalUnit,
                trialIntervalLength = iapProduct.trialIntervalLength,
                trialIntervalUnit = iapProduct.trialIntervalUnit,
                discountPercent = iapProduct.discountPercent
            };
            return subscriptionViewData;
        }

        /// <summary>
        /// Copies only the plan code and price fields; interval, trial and discount data are
        /// dropped.
        /// </summary>
        public static NonConsumableIAPViewData ToNonConsumableIAPViewData(this IapProduct iapProduct)
        {
            var nonConsumableIapData = new NonConsumableIAPViewData {
                planCode = iapProduct.planCode,
                localizedPrice = iapProduct.localizedPrice,
                isoCurrencyCode = iapProduct.isoCurrencyCode,
                localizedPriceString = iapProduct.localizedPriceString
            };
            return nonConsumableIapData;
        }
    }
}
