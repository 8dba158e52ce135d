/*
 * Lowercase string constants for the six refund statuses. Code comparing a refund's status to them
 * must match these exact strings.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public static class MollieRefundStatus
    {
        public const string Queued = "queued";
        public const string Pending = "pending";
        public const string Processing = "processing";
        public const string Refunded = "refunded";
        public const string Failed = "failed";
        public const string Canceled = "canceled";
    }
}
