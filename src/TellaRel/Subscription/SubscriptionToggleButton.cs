/*
 * Fills one subscription plan option from SubscriptionPlanViewData: a promo label for trial or
 * discount, the plan duration above the price, the price itself, and a per-month line below it for
 * multi-month plans. Most text comes from LocalizedString instances whose StringChanged handlers
 * write into the Text fields, and RefreshString pushes the current value through them. Where two
 * localized pieces share one label, each handler caches its piece in a field so whichever fires
 * later can combine both. Initialize must run before any text appears, and OnDestroy detaches
 * every handler it may have added.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.Subscription
{
    public class SubscriptionToggleButton : View
    {
        /// <summary>
        /// Setting this only replaces the stored plan; the labels are filled only by Initialize.
        /// </summary>
        public SubscriptionPlanViewData Plan
        {
            get => subscriptionPlan;
            set => subscriptionPlan = value;
        }

        /// <summary>
        /// Cached localized fragments that let two separately refreshed strings be combined into
        /// one label.
        /// </summary>
        private string localizedDiscount;
        private string localizedTrialDuration;
        private string localizedPricePerMonth;
        private string localizedPriceAfterFirstYear;

        [Header("Dependencies")]
        [SerializeField] private Text trialDurationText;
        [SerializeField] private Text priceText;
        [SerializeField] private Text pricePerMonthText;
        [SerializeField] private Text planDurationText;
        [SerializeField] private Text promoText;
        [SerializeField] private Toggle toggle;
        [SerializeField] private GameObject blueLabel;

        [Header("Localization")]
        [SerializeField] private LocalizedString paidTrialDaysString;
        [SerializeField] private LocalizedString paidTrialMonthsString;
        [SerializeField] private LocalizedString daysString;
        [SerializeField] private LocalizedString monthsString;
        [SerializeField] private LocalizedString pricePerMonthString;

        [Header("Localization Discount")]
        [SerializeField] private LocalizedString discountString;
        [SerializeField] private LocalizedString firstYearString;
        [SerializeField] private LocalizedString afterFirstYearString;

        /// <summary>
        /// Units are matched by exact, case-sensitive string equality against these values.
        /// </summary>
        private const string Days = "DAYS";
        public const string Months = "MONTHS";

        private SubscriptionPlanViewData subscriptionPlan;
        private bool discountIsTemporary;
        private string strikethroughPrice = "";

        public void Initialize(SubscriptionPlanViewData subscriptionPlan)
        {
            this.subscriptionPlan = subscriptionPlan;

            // Rejects any plan unit other than DAYS or MONTHS before any label is touched. The
            // trial unit is not checked here.
            if (!subscriptionPlan.planIntervalUnit.Equals(Days) && !subscriptionPlan.planIntervalUnit.Equals(Months))
            {
                throw new System.NotImplementedException("Plan interval unity " + subscriptionPlan.planIntervalUnit + " is not supported");
            }

            var isDiscounted = subscriptionPlan.discountPercent > 0;
            var isPlanUnitInDays = subscriptionPlan.planIntervalUnit.Equals(Days);
            var currencySymbol = LocalizationUtility.GetCurrencySymbol(subscriptionPlan.isoCurrencyCode);
            // Index of the currency symbol inside the store price string. For "$9.99" with "$" it
            // is 0 (symbol first); for "9,99 €" it is 5, and a missing symbol gives -1. Both of
            // those put the symbol after.
            var currencyPosition = subscriptionPlan.localizedPriceString.IndexOf(currencySymbol);

            InitializeTopLabelText(subscriptionPlan, isDiscounted);
            InitializeTextAbovePrice(subscriptionPlan, isDiscounted, isPlanUnitInDays, currencyPosition, currencySymbol);

            priceText.text = subscriptionPlan.localizedPriceString;

            InitializeTextBelowPrice(subscriptionPlan, isDiscounted, currencyPosition, currencySymbol);
        }

        /// <summary>
        /// Places the symbol with no space: position 0 with "$" and 4.5 gives "$4.5"; any other
        /// position gives "4.5$". The number uses default double formatting, so 5.0 prints as "5".
        /// </summary>
        private string LocalizePriceSymbolPosition(int currencyPosition, string currencySymbol, double value)
        {
            return currencyPosition == 0
                ? currencySymbol + value
                : value + currencySymbol;
        }

        private void InitializeTopLabelText(SubscriptionPlanViewData subscriptionPlan, bool isDiscounted)
        {
            // With no discount and no trial, the promo text is cleared and the label is hidden.
            if (!isDiscounted && subscriptionPlan.trialIntervalLength == 0)
            {
                promoText.text = "";
                blueLabel.SetActive(false);
                return;
            }

            // Any trial unit other than DAYS selects the months string.
            var isTrialIntervalInDays = subscriptionPlan.trialIntervalUnit.Equals(Days);
            var inputParam = new object[] { subscriptionPlan.trialIntervalLength };
            // When discounted, the trial handler also caches its text so the discount handler can
            // join the two.
            var localizedTrialDays = isTrialIntervalInDays
                ? paidTrialDaysString
                : paidTrialMonthsString;

            localizedTrialDays.Arguments = inputParam;
            if (isDiscounted)
            {
                localizedTrialDays.StringChanged += RefreshPaidTrialDuration;
            }
            else
            {
                localizedTrialDays.StringChanged += RefreshPaidTrial;
            }
            localizedTrialDays.RefreshString();

            if (isDiscounted)
            {
                discountString.Arguments = new object[] { subscriptionPlan.discountPercent };

                // With a discount but no trial, the discount text alone replaces the promo text;
                // with a trial, it is joined to the cached trial text.
                if (subscriptionPlan.trialIntervalLength == 0)
                {
                    discountString.StringChanged += RefreshPaidTrial;
                }
                else
                {
                    discountString.StringChanged += RefreshPaidTrialDiscounted;
                }
            }
        }

        private void RefreshPaidTrial(string value)
        {
            promoText.text = value;
        }

        private void RefreshPaidTrialDuration(string value)
        {
            localizedTrialDuration = value;
            promoText.text = value;
        }

        private void RefreshPaidTrialDiscounted(string value)
        {
            // Passes the cached trial text first and the discount text second, so the label reads
            // trial, then " • ", then discount.
            UpdateDiscountedDuration(localizedTrialDuration, value);
        }

        private void InitializeTextAbovePrice(SubscriptionPlanViewData subscriptionPlan, bool isDiscounted, bool isPlanUnitInDays, int currencyPosition, string currencySymbol)
        {
            var localizedPlanDays = isPlanUnitInDays
                ? daysString
                : monthsString;

            if (isDiscounted && subscriptionPlan.planIntervalUnit.Equals(Months) && subscriptionPlan.planIntervalLength > 1)
            {
                localizedPlanDays.Arguments = new object[] { subscriptionPlan.planIntervalLength };
                localizedPlanDays.StringChanged += RefreshPlanDuration;
                localizedPlanDays.RefreshString();

                return;
            }

            // The count argument is the plan length, e.g. 12 for a twelve-month plan, and fills
            // the days or months template.
            localizedPlanDays.Arguments = new object[] { subscriptionPlan.planIntervalLength };
            localizedPlanDays.StringChanged += RefreshPlanDuration;
            localizedPlanDays.RefreshString();
        }

        private void RefreshPlanDuration(string value)
        {
            planDurationText.text = value;
        }

        private void InitializeTextBelowPrice(SubscriptionPlanViewData subscriptionPlan, bool isDiscounted, int currencyPosition, string currencySymbol)
        {
            // The per-month line appears only for MONTHS plans longer than one month; otherwise it
            // is hidden below.
            if (subscriptionPlan.planIntervalUnit.Equals(Months) && subscriptionPlan.planIntervalLength > 1)
            {
                // Rounds to cents via a ×100 round ÷100 trip. For 59.99 over 12 months: 5999 / 12
                // ≈ 499.92, which rounds to 500 and gives 5, displayed as "5". Math.Round's
                // default rounds exact halves to even.
                var pricePerMonth = (System.Math.Round((subscriptionPlan.localizedPrice * 100) / subscriptionPlan.planIntervalLength)) / 100;

                pricePerMonthText.gameObject.SetActive(true);
                pricePerMonthString.Arguments = new string[] { LocalizePriceSymbolPosition(currencyPosition, currencySymbol, pricePerMonth) };

                if (isDiscounted)
                {
                    // Both discounted handlers go through UpdateTextBelowPrice, which stores both
                    // fragments, so the later refresh sees the earlier one.
                    pricePerMonthString.StringChanged += RefreshPricePerMonthDiscounted;

                    // Example: a 20% discount on 47.99 gives a coefficient of 100/80 = 1.25 and
                    // 59.99 before rounding, which rounds to a whole 60.
                    var priceAfterFirstYear = PriceWithoutDiscount(subscriptionPlan);
                    afterFirstYearString.Arguments = new object[] { LocalizePriceSymbolPosition(currencyPosition, currencySymbol, priceAfterFirstYear) };
                    afterFirstYearString.StringChanged += RefreshAfterFirstYearText;
                    afterFirstYearString.RefreshString();
                }
                else
                {
                    pricePerMonthString.StringChanged += RefreshPricePerMonth;
                }

                pricePerMonthString.RefreshString();

                return;
            }

            pricePerMonthText.gameObject.SetActive(false);
        }

        private void RefreshPricePerMonth(string value)
        {
            pricePerMonthText.text = value;
        }

        private void RefreshPricePerMonthDiscounted(string value)
        {
            UpdateTextBelowPrice(value, localizedPriceAfterFirstYear);
        }

        private void RefreshAfterFirstYearText(string value)
        {
            UpdateTextBelowPrice(localizedPricePerMonth, value);
        }

        private double PriceWithoutDiscount(SubscriptionPlanViewData subscriptionPlan)
        {
            var discountCoefficient = 100f / (100 - subscriptionPlan.discountPercent);
            var priceWithoutDiscount = discountCoefficient * subscriptionPlan.localizedPrice;
            return System.Math.Round(priceWithoutDiscount);
        }

        private void UpdateDiscountedDuration(string discount, string duration)
        {
            promoText.text = discount + " • " + duration;
        }

        private void UpdateTextBelowPrice(string pricePerMonth, string priceAfterFirstYear)
        {
            localizedPricePerMonth = pricePerMonth;
            localizedPriceAfterFirstYear = priceAfterFirstYear;

            if(discountIsTemporary)
            {
                // Shows both fragments separated by a blank line only when the flag is set;
                // otherwise only the per-month text is shown.
                pricePerMonthText.text = localizedPricePerMonth + "\n\n" + localizedPriceAfterFirstYear;
                return;
            }

            pricePerMonthText.text = localizedPricePerMonth;
        }

        /// <summary>
        /// Appends the combining character in the literal after every input character. Empty input
        /// returns an empty string.
        /// </summary>
        public string StrikeThroughUnicodeText(string inputText)
        {
            string outputString = "";
            string inputString = inputText;
            for (int i = 0; i < inputString.Length; i++)
            {
                outputString += inputString[i] + "̶";
            }
            return outputString;
        }

        /// <summary>
        /// Detaches every handler Initialize could have attached, whichever branches ran.
        /// </summary>
        private void OnDestroy()
        {
            paidTrialDaysString.StringChanged -= RefreshPaidTrialDuration;
            paidTrialDaysString.StringChanged -= RefreshPaidTrial;
            paidTrialMonthsString.StringChanged -= RefreshPaidTrialDuration;
            paidTrialMonthsString.StringChanged -= RefreshPaidTrial;
            discountString.StringChanged -= RefreshPaidTrial;
            discountString.StringChanged -= RefreshPaidTrialDiscounted;
            firstYearString.StringChanged -= RefreshPlanDuration;
            daysString.StringChanged -= RefreshPlanDuration;
            monthsString.StringChanged -= RefreshPlanDuration;
            pricePerMonthString.StringChanged -= RefreshPricePerMonth;
            pricePerMonthString.StringChanged -= RefreshPricePerMonthDiscounted;
            afterFirstYearString.StringChanged -= RefreshAfterFirstYearText;
        }

        public void ToggleInteractable(bool isInteractable)
        {
            // Only changes whether the toggle accepts input; its on/off state is left as is.
            toggle.interactable = isInteractable;
        }
    }
}
