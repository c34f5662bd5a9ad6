/*
 * Kinds of in-app purchase product: non-consumable or subscription.
 */
namespace TellaRel.Service
{
    public enum IAPProductType
    {
        NonConsumable,
        Subscription
    }
}
