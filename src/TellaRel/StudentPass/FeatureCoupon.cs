/*
 * Data shapes for feature coupons as read from JSON. A coupon holds item groups, each group holds
 * items, and each item can carry a logo with crops and effects, a list of features, and a linked
 * app with store details. FeatureCouponToken is a separate record that ties a usage id and an
 * owner to a token string with created and expiry times. The classes hold only fields and have no
 * behavior, and with Newtonsoft.Json the public field names serve as the JSON property names.
 */
using System;
using Newtonsoft.Json;
using TellaRel.Service;
using UnityEngine;

namespace TellaRel.StudentPass
{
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
        /// StudentPassController logs this value from the redeem response as the number of student
        /// passes still available, alongside id, redemptionLength, redemptionUnit and trial.
        /// </summary>
        public int remainingRedemptions;
        public string redemptionUnit;
        public string featureCouponUsageId;
        public int redemptionLength;
        /// <summary>
        /// Each group's items are grouped here rather than stored directly on the coupon.
        /// </summary>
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
        /// <summary>
        /// Carries the deep link and store identifiers for the app an item points to.
        /// </summary>
        public FeatureCouponAppAssociation associatedApp;
        public string logoId;
    }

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
        /// <summary>
        /// Holds three named crop variants, in addition to the single crop above.
        /// </summary>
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
        /// Newtonsoft.Json skips this field both ways, so it stays null after deserializing. The @
        /// prefix is needed because params is a C# keyword.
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

    [System.Serializable]
    public class FeatureCouponLogoCrop
    {
        public Vector2 origin;
        public Vector2 target;
        public bool circular;
    }
    
    [System.Serializable]
    public class FeatureCouponToken
    {
        public string featureCouponUsageId;
        public FeatureCouponOwner owner;
        /// <summary>
        /// Lists item ids by reference instead of embedding the items.
        /// </summary>
        public string[] highlightedFeatureCouponItemIds;
        public string token;
        public string type;
        public long created;
        public long expires;
    }
}
