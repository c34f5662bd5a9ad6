/*
 * Serializable display data for one non-consumable product: code, price text, numeric price and
 * currency.
 */
using System;
using Ralvania.CloudStorage.Client;

namespace TellaRel.Subscription{
	[Serializable]
	public class NonConsumableIAPViewData{
		public string planCode;
		public string localizedPriceString;
		public float localizedPrice;
		public string isoCurrencyCode;
	}
}
