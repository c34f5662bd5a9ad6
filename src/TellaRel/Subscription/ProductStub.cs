/*
 * Serializable product description that ToProduct turns into a Unity IAP Product, with the
 * prefixed planCode as the definition id and the price text, title, description, currency and
 * price as metadata.
 */
using System;
using System.Reflection;
using UnityEngine.Purchasing;

namespace TellaRel.Subscription
{    
    [Serializable]
    public class ProductStub
    {
        public bool enabled;
        public string title;
        public string description;
        public String planCode;
        public float localizedPrice;
        public string priceString;
        public string isoCurrencyCode;
        public UnityEngine.Purchasing.ProductType productType;
        public Product ToProduct()
        {
            // The float price is cast to decimal; an explicit float-to-decimal conversion keeps at
            // most seven significant digits, so 0.99f becomes 0.99.
            return CreateInstance<Product>(new ProductDefinition(planCode.PrependPrefixToPlanName(), productType), new ProductMetadata(priceString, title, description, isoCurrencyCode, (decimal)localizedPrice));
        }
        static T CreateInstance<T>(params object[] args) {
            var type = typeof(T);
            // Reflection with NonPublic instance binding reaches a non-public constructor of T, so
            // args must match that constructor's parameters in order and type.
            return (T)type.Assembly.CreateInstance(type.FullName, false, BindingFlags.Instance | BindingFlags.NonPublic, null, args, null, null);
        }
    }
}
