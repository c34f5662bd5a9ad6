/*
 * Narrows a product list to the non-consumables meant for the user's currency. The public method
 * reads the default product id and the localized entries from the settings and passes them to the
 * private filter. That filter keeps the localized product ids whose currency list contains the
 * first plan's currency, or, if none match, keeps only the default product.
 */
using System.Collections.Generic;
using System.Linq;
using TellaRel.Service;

namespace TellaRel.Subscription{
	public class IAPLocalizationFilter{
		private NonConsumablesSettings _nonConsumablesSettings;

		public IAPLocalizationFilter(NonConsumablesSettings nonConsumablesSettings){
			_nonConsumablesSettings = nonConsumablesSettings;
		}

		public IEnumerable<IapProduct> ExtractLocalizedNonConsumableOrFallbackToDefault(IEnumerable<IapProduct> plans){
			var defaultProductId = _nonConsumablesSettings.DefaultProductId;
			var localizedNonConsumables = _nonConsumablesSettings.LocalizedNonConsumables;
			return ExtractLocalizedIAPOrFallbackToDefault(plans, localizedNonConsumables, defaultProductId, IAPProductType.NonConsumable);
		}

		private IEnumerable<IapProduct> ExtractLocalizedIAPOrFallbackToDefault(
			IEnumerable<IapProduct> plans, 
			List<LocalizedIap> localizedIaps, 
			string defaultProductId,
			IAPProductType productType
		){
			// plans must hold at least one product, because First throws on an empty sequence; the
			// currency of that first plan, whatever its type, decides for the whole list.
			var isoCurrencyCode = plans.First().isoCurrencyCode;
			var plansByProductType = plans.Where(x => x.productType == productType);
			var localizedIAPsMatchingIsoCurrencyCode = ExtractProductIds(localizedIaps, productType, isoCurrencyCode);
			
			// For example, an entry with ProductId a and codes EUR and USD, and a first plan in
			// EUR, keeps only the NonConsumable plans whose planCode is a; localized ids are
			// compared as they stand, while the default id is prefixed first.
			if (localizedIAPsMatchingIsoCurrencyCode.Any()){
				return plansByProductType
					.Where(x => localizedIAPsMatchingIsoCurrencyCode.Contains(x.planCode));
			}
			// The result is a deferred sequence, so plans is enumerated again each time the caller
			// enumerates it.
			return plansByProductType
				.Where(x => x.planCode == defaultProductId.PrependPrefixToPlanName());
		}

		private List<string> ExtractProductIds(List<LocalizedIap> localizedIaps, IAPProductType productType, string isoCurrencyCode){
			var result = localizedIaps
				.Where(x => x.ProductType == productType && x.IsoCurrencyCodes.Contains(isoCurrencyCode) )
				.Select(y => y.ProductId)
				.ToList();
			return result;
		}
	}
}
