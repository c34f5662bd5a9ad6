/*
 * Builds the store page address for a platform from the AppConfig ids and opens it with
 * Application.OpenURL; review switches from the product page to its review page.
 */
using UnityEngine;

namespace VALROVIA.Store
{
    public interface IStoreService
    {
        void OpenBuyAppDialog(AppConfig appConfig);

        void OpenRateDialog(AppConfig appConfig);
    }

    /// <summary>
    /// Opens the app's page in the store of the platform it runs on.
    /// </summary>
    public class StoreService : IStoreService
    {
        public void OpenBuyAppDialog(AppConfig appConfig)
        {
            Application.OpenURL(GetStoreUrl(appConfig, Application.platform, false));
        }

        public void OpenRateDialog(AppConfig appConfig)
        {
            Application.OpenURL(GetStoreUrl(appConfig, Application.platform, true));
        }

        /// <summary>
        /// Public and static, with the platform as an argument, so the address for any platform can
        /// be built, not just for the running one.
        /// </summary>
        public static string GetStoreUrl(AppConfig appConfig, RuntimePlatform platform, bool review)
        {
            switch (platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return "itms-apps://itunes.apple.com/app/id" + appConfig.GetAppIdIOS() + (review ? "?action=write-review" : "");
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "macappstore://itunes.apple.com/app/id" + appConfig.GetAppIdOSX() + (review ? "?action=write-review" : "");
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    // The Windows store uses a different path for reviews and puts the id last,
                    // instead of adding a query to the product address.
                    return (review ? "ms-windows-store://review/?ProductId=" : "ms-windows-store://pdp/?ProductId=") + appConfig.GetAppIdWinRT();
                // Every platform not listed above, Android and the Linux editor included, gets the
                // Google Play address.
                default:
                    return "https://play.google.com/store/apps/details?id=" + appConfig.GetAppIdAndroid() + (review ? "&showAllReviews=true" : "");
            }
        }
    }
}
