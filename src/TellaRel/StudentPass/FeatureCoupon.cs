using System;
using TellaRel.Service;
using UnityEngine;

namespace TellaRel.StudentPass
{
    /// <summary>
    /// JSON shape of a coupon; type "STUDENT_PASS" marks a student pass.
    /// </summary>
    [Serializable]
    public class FeatureCoupon
    {
        public string type;
        public string id;
        public string name;
        public string description;
        public int maxRedemption;
        public int usedRedemptions;
        /// <summary>
        /// Logged as the number of student passes still available after a redemption.
        /// </summary>
        public int remainingRedemptions;
        public string redemptionUnit;
        public string featureCouponUsageId;
        /// <summary>
        /// Count of redemptionUnit, logged together with it on redeem.
        /// </summary>
        public int redemptionLength;
        public FeatureCouponItemGroup[] itemGroups;
        public FeatureCouponOwner owner;
        public long startTime;
        public long resetTime;
        public bool trial;
    }

    [Serializable]
    public class FeatureCouponOwner
    {
        public string type;
        public string id;
    }

    [Serializable]
    public class FeatureCouponItemGroup
    {
        public string id;
        public string name;
        public string[] names;
        public FeatureCouponItem[] items;
    }

    [Serializable]
    public class FeatureCouponItem
    {
        public string id;
        public string title;
        public string[] titles;
        public string subtitle;
        public string[] subtitles;
        public string description;
        public string[] descriptions;
        public FeatureCouponLogo logo;
        public bool highlighted;
        public FeatureCouponFeature[] features;
        public FeatureCouponAppAssociation associatedApp;
        public string logoId;
    }
}
