/*
 * String keys for reading single values from a Mollie payment's details object, suited to
 * MolliePayment.GetDetail, which returns only scalar values.
 */
namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// Names of the keys of a Mollie payment's details.
    /// </summary>
    public static class MollieOrderDetailKeys
    {
        public const string QrCodeImage = "qrCode";
        public const string QrCodeSource = "qrCodeSource";
        public const string CardNumber = "cardNumber";
        public const string CardHolder = "cardHolder";
        public const string CardBrand = "cardBrand";
        public const string CardLabel = "cardLabel";
        public const string ConsumerName = "consumerName";
        /// <summary>
        /// The constant is named ConsumerIban, but the key it holds is "consumerAccount".
        /// </summary>
        public const string ConsumerIban = "consumerAccount";
        public const string ConsumerBic = "consumerBic";
        public const string CardSecurity = "cardSecurity";
        public const string FailureReason = "failureReason";
    }
}
