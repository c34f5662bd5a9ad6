/*
 * Serializable pair of an IAP product id and its receipt string, both set by the constructor.
 */
using System;
using TellaRel.Service;

namespace TellaRel.Subscription
{
    [Serializable]
    public class PurchaseData
    {
        public string iapProductID;
        public string receipt;

        public PurchaseData(string iapProductID, string receipt)
        {
            this.iapProductID = iapProductID;
            this.receipt = receipt;
        }

    }
}
