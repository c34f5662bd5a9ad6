/*
 * ScriptableObject asset holding the test choices and stub data that the installer and stub
 * services read. These cover the backend environment, browser and sync settings, the test
 * analytics key, JSON responses, and stub plans and products. Reset restores the defaults and runs
 * whenever Unity disables the asset. TestEnvironment is a plain property, so it is not saved with
 * the asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TellaRel.Service;
using TellaRel.Subscription;
using TellaRel.Profiles;
using UnityEngine;
using UnityEngine.Purchasing;

namespace TellaRel.Testing
{

    [CreateAssetMenu(fileName = "TestSettings", menuName = "TellaRel/TestSettings")]
    public class TestSettings : ScriptableObject
    {
        public bool freshStart;
        public bool useTestAnalytics;
        public string amplitudeTestAPIKey;
        public BackendEnvironment backendEnvironment;
        public ProfileSystemInstaller.SyncMode profileSystemInstallationSyncMode;
        
        public TextAsset sharedLoginJsonUsersList;
        public TextAsset redeemStudentPassJsonResponse;
        public TextAsset studentPassCouponResponse;
        public TextAsset stubUserJsonResponse;

        public IOSBrowserTestSettings iosBrowserSettings;
        public AndroidBrowserTestSettings androidBrowserSettings;

        public IapProductStub[] plans;
        public ProductStub[] products;
        public bool TestEnvironment { get; set; }
        public string[] nonConsumableIDs;


        /// <summary>
        /// Only enabled entries are exposed: each plan through its Clone and each product through
        /// ToProduct.
        /// </summary>
        public IEnumerable<IapProduct> Plans => plans.Where(p => p.enabled).Select(p => (IapProduct)p.plan.Clone());
        public IEnumerable<Product> Products => products.Where(p => p.enabled).Select(p => p.ToProduct());

        public void Reset()
        {
            TestEnvironment = false;
            useTestAnalytics = false;
            freshStart = false;
            backendEnvironment = BackendEnvironment.production;
            profileSystemInstallationSyncMode = ProfileSystemInstaller.SyncMode.Synchronized;
            iosBrowserSettings = IOSBrowserTestSettings.Default;
            androidBrowserSettings = AndroidBrowserTestSettings.Default;
        }

        private void OnDisable()
        {
            Reset();
        }
    }

    /// <summary>
    /// Lets a plan be switched on or off in the asset without removing it.
    /// </summary>
    [Serializable]
    public class IapProductStub
    {
        public bool enabled;
        public IapProduct plan;
    }
}
