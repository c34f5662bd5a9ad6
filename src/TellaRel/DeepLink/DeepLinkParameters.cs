/*
 * Holds the string keys the app looks up as launch parameters; for example, the installer passes
 * TestDomain, ReferrerApp and ReferrerProfile to AppInfoUtility.ExtractLaunchParameter.
 */
namespace TellaRel.DeepLink
{
    public class DeepLinkParameters
    {
        public static string ReferrerApp = "referrerApp";
        public static string ReferrerProfile = "referrerProfile";
        public static string TestDomain = "testDomain";
        public static string UserId = "userId";
        public static string DeleteSharedLoginData = "deleteSharedLoginData";
        public static string Logreceipt = "logreceipt";
        public static string ConsumeNonConsumables = "consumeNonConsumables";
        public static string EnableStubUserQA = "stubUserQA";
    }
}
