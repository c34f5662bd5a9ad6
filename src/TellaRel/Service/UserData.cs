using System;
using System.Collections.Generic;
using System.Linq;
using TellaRel.StudentPass;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Service
{
    /// <summary>
    /// What the backend knows of a user: the account, its subscriptions, the features it may
    /// use and its feature coupons (student passes).
    /// </summary>
    [Serializable]
    public class UserData
    {
        public User user;
        public UserSubscription[] subscriptions = new UserSubscription[0];
        public string[] features = new string[0];
        public StudentPassFeatureCoupon[] featureCoupons = new StudentPassFeatureCoupon[0];

        public bool HasAccessToFeature(string featureName) => features != null && features.Contains(featureName);

        /// <summary>The subscription that is active and not expired; null when there is none.</summary>
        public UserSubscription GetActiveSubscription() => subscriptions?.FirstOrDefault(s => s.IsActive());

        /// <summary>The student pass coupon still in force; null when there is none.</summary>
        public StudentPassFeatureCoupon GetValidStudentPassFeatureCoupon()
            => featureCoupons?.FirstOrDefault(c => c.featureCoupon != null && c.featureCoupon.type == "STUDENT_PASS" && c.IsActive());

        /// <summary>The keystore entry that lets the maker's other apps sign this user in.</summary>
        public SharedLoginUser GetSharedLoginUserFromUserData(AuthorizationToken token, string backendEnvironment)
        {
            return new SharedLoginUser
            {
                username = user.username,
                uuid = user.uuid,
                environment = backendEnvironment,
                oauth = new SharedLoginOAuth
                {
                    id_token = token.id_token,
                    device_secret = token.device_secret,
                    expires = new DateTimeOffset(token.ExpiresAt).ToUnixTimeMilliseconds()
                }
            };
        }

        [Serializable]
        public class User
        {
            public string uuid;
            public string username;
            public string email;
            public string type;

            /// <summary>An anonymous account the app made for a user who has not signed in.</summary>
            public bool IsStub() => type == "STUB";
        }
    }

    [Serializable]
    public class UserSubscription
    {
        public string planCode;
        public string status;
        public long expires;

        public bool IsActive() => status == "ACTIVE" && expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// A plan the store sells: its code, kind, period and trial, and the price the store gives.
    /// </summary>
    [Serializable]
    public class IapProduct : ICloneable
    {
        public string planCode;
        public IAPProductType productType;
        public float localizedPrice;
        public string localizedPriceString;
        public string isoCurrencyCode;
        public int planIntervalLength;
        /// <summary>DAYS, WEEKS, MONTHS or YEARS.</summary>
        public string planIntervalUnit;
        public int trialIntervalLength;
        public string trialIntervalUnit;
        public int discountPercent;

        public object Clone() => MemberwiseClone();
    }

    /// <summary>
    /// The error body the backend sends with a failed request.
    /// </summary>
    [Serializable]
    public class RalvaniaBackendException
    {
        public int errorCode;
        public string key;
        public string message;
    }
}
