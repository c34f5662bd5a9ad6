/*
 * Serializable session state saved with Unity's JsonUtility. userId and IsStubUser are computed
 * properties, so they are not written to JSON and are derived again from userData after loading.
 */
using System;
using TellaRel.Service;
using TellaRel.StudentPass;
using VALROVIA.Backend.OAuth;

namespace TellaRel
{
    [Serializable]
    public class SessionData
    {
        public bool hadAccessToGameLastTimeOnline;
        public string defaultUserId;
        /// <summary>
        /// This is null whenever userData or its user is null, and GetUserId then falls back to
        /// defaultUserId.
        /// </summary>
        public string userId => userData?.user?.uuid;
        public bool IsStubUser => userData != null && userData.user != null && userData.user.IsStub();
        public AuthorizationToken token;
        public BackendEnvironment backendEnvironment;
        public string iapProduct;
        public AccessType accessType;
        public int sessionCount;
        public StudentPassFeatureCoupon cachedStudentPassFeatureCoupon;
        public UserData userData;

        public void GenerateDefaultUserId()
        {
            // Produces "auto_" followed by a 36-character hyphenated GUID.
            defaultUserId = "auto_" + Guid.NewGuid().ToString();
        }

        public enum AccessType
        {
            None,
            Subscription,
            OneTimePurchase,
            FreePlayWithoutIntroFlow,
            FreePlayAfterIntroFlow,
            StudentPass,
        }

        public override string ToString()
        {
            // The second argument gives indented, readable JSON.
            return UnityEngine.JsonUtility.ToJson(this, true);
        }
    }
}
