using Newtonsoft.Json;
using UnityEngine;


namespace TellaRel.StudentPass
{
    /// <summary>
    /// Serializable data model for one feature of a feature coupon, filled from the coupon's JSON.
    /// </summary>
    [System.Serializable]
    public class FeatureCouponFeature
    {
        public string name;
        public string quantifier;
        public int weight;
        public string description;
        public bool studentPrivacy;
    }

    [System.Serializable]
    public class FeatureCouponAppAssociation
    {
        public string deepLink;
        public string appStoreId;
        public string playStoreLink;
    }

    [System.Serializable]
    public class FeatureCouponLogo
    {
        public string id;
        public string altText;
        public string contentType;
        public FeatureCouponLogoCrop crop;
        public string origin;
        public string resources;
        public string externalRef;
        public FeatureCouponLogoCrops crops;
        public float width;
        public float height;
        public FeatureCouponLogoEffect[] effects;
        public string type;
        public string bitmojiAvatarId;
        public string emoteId;
        public float zIndex;
    }

    [System.Serializable]
    public class FeatureCouponLogoEffect
    {
        public string type;

        /// <summary>
        /// JsonIgnore keeps Newtonsoft.Json from filling this, so it stays null after
        /// deserialization unless code sets it.
        /// </summary>
        [JsonIgnore]
        public object[] @params;
    }

    [System.Serializable]
    public class FeatureCouponLogoCrops
    {
        public FeatureCouponLogoCrop defaultCrop;
        public FeatureCouponLogoCrop campaignCrop;
        public FeatureCouponLogoCrop discoverCrop;
    }

    /// <summary>
    /// Describes a crop rectangle by two points, optionally shown as a circle.
    /// </summary>
    [System.Serializable]
    public class FeatureCouponLogoCrop
    {
        public Vector2 origin;
        public Vector2 target;
        public bool circular;
    }
    
    /// <summary>
    /// Token returned with a redeemed coupon; created and expires are kept as raw longs.
    /// </summary>
    [System.Serializable]
    public class FeatureCouponToken
    {
        public string featureCouponUsageId;
        public FeatureCouponOwner owner;
        public string[] highlightedFeatureCouponItemIds;
        public string token;
        public string type;
        public long created;
        public long expires;
    }
}
