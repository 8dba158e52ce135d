/*
 * Names the lowercase status strings a payment can carry and groups them into final, success,
 * failure and started checks, each built on the case-insensitive Is comparison.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public static class MolliePaymentStatus
    {
        public const string Open = "open";
        public const string Pending = "pending";
        public const string Authorized = "authorized";
        public const string Paid = "paid";
        public const string Canceled = "canceled";
        public const string Expired = "expired";
        public const string Failed = "failed";

        /// <summary>
        /// Authorized is not final here, although IsSuccess counts it as a success.
        /// </summary>
        public static bool IsFinal(string status)
        {
            return Is(status, Paid)
                || Is(status, Canceled)
                || Is(status, Expired)
                || Is(status, Failed);
        }

        public static bool IsSuccess(string status)
        {
            return Is(status, Paid)
                || Is(status, Authorized);
        }

        public static bool IsFailure(string status)
        {
            return Is(status, Canceled)
                || Is(status, Expired)
                || Is(status, Failed);
        }

        /// <summary>
        /// Started means success or pending; open and any unlisted value return false.
        /// </summary>
        public static bool IsStarted(string status)
        {
            return IsSuccess(status)
                || Is(status, Pending);
        }

        /// <summary>
        /// A null status is compared as an empty string, so it matches none of the constants above;
        /// ignoring case means "PAID" equals "paid".
        /// </summary>
        public static bool Is(string status, string expected)
        {
            return string.Equals(status ?? string.Empty, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
