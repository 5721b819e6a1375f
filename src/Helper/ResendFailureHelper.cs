using GarnoNor.Exceptions;

namespace GarnoNor.Helper
{
    /// <summary>
    /// Pure helpers for resend-on-store failure aging decisions. No I/O, no infra
    /// dependencies, so the expiry rule can be unit-tested deterministically against any clock
    /// reference, including the recorded creation timestamp.
    /// </summary>
    public static class ResendFailureHelper
    {
        /// <summary>Window during which transient failures keep the resend pending. Beyond this a transient failure escalates to rejected.</summary>
        public const int GracePeriodMinutes = 50;

        /// <summary>
        /// Decides whether a resend failure must be persisted as <see cref="GarnoNor.Models.Data.ResendStatus.Rejected"/>
        /// instead of leaving the resend pending for a next retry.
        /// </summary>
        /// <param name="failure">The classified resend failure.</param>
        /// <param name="createdDateUtc">The resend entry creation date (UTC).</param>
        /// <param name="utcNow">The current UTC reference.</param>
        /// <returns>True when the failure is permanent OR the resend is older than the grace window.</returns>
        public static bool ShouldReject(ResendProcessingException failure, System.DateTime createdDateUtc, System.DateTime utcNow)
        {
            if (failure == null)
                throw new System.ArgumentNullException(nameof(failure));

            // Any failure other than a retry-later one counts as permanent and is rejected at
            // once, whatever the entry's age.
            if (!(failure is ResendRetryLaterException))
                return true;

            // The age check is strictly greater than, so a failure at exactly 50 minutes stays
            // pending. For example, 50.01 minutes old rejects and 49 minutes does not. A creation
            // date in the future gives a negative age and never rejects. Both dates must use the
            // same time zone for the age to be right.
            return (utcNow - createdDateUtc).TotalMinutes > GracePeriodMinutes;
        }
    }
}
