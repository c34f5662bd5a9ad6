/*
 * Serializable response holding a redeemed feature coupon and its token.
 */
using System;
using UnityEngine;

namespace TellaRel.StudentPass
{
    [Serializable]
    public class RedeemFeatureCouponResponse
    {
        public FeatureCoupon featureCoupon;
        public FeatureCouponToken token;
    }
}
