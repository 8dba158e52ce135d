/*
 * Holds lowercase payment method identifiers as string constants and tells whether an identifier
 * names a wallet method.
 */
namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public static class MollieMethodId
    {
        public const string CreditCard = "creditcard";
        public const string Ideal = "ideal";
        public const string PayPal = "paypal";
        public const string ApplePay = "applepay";
        public const string GooglePay = "googlepay";
        public const string GiftCard = "giftcard";
        public const string Voucher = "voucher";

        /// <summary>
        /// Matches case-insensitively through MolliePaymentStatus.Is, so "ApplePay" counts as a
        /// wallet while null returns false.
        /// </summary>
        public static bool IsWallet(string methodId)
        {
            return MolliePaymentStatus.Is(methodId, ApplePay)
                || MolliePaymentStatus.Is(methodId, GooglePay);
        }
    }
}
