/*
 * Outcomes of the rate-app dialog across its rating and feedback steps.
 */
namespace TellaRel.RateApp
{
    public enum RateAppDialogResult
    {
        RatingRequested, RateSkipped, FeedbackSkipped, FeedbackSubmitted
    }
}
