/*
 * Lowercase string constants for capture statuses: pending, succeeded and failed.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public static class MollieCaptureStatus
    {
        public const string Pending = "pending";
        public const string Succeeded = "succeeded";
        public const string Failed = "failed";
    }
}
