using MelveVo.Plugin.Payments.MolliePayment.Domain;
using Nop.Core;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    public static partial class MollieDefaults
    {
        /// <summary>
        /// Gets a system name
        /// </summary>
        public static string SystemName => "MolliePayments";

        /// <summary>
        /// Gets a partner code
        /// </summary>
        public static string PartnerCode => "YOUR_PARTNER_CODE";

        /// <summary>
        /// Gets a optional API key header
        /// </summary>
        public static string OptionalApiKeyMark => "#";

        /// <summary>
        /// Gets a order payment callback URL
        /// </summary>
        public static string OrderPaymentCallbackUrl => "Plugins/PaymentMollie/OrderCallback";

        /// <summary>
        /// Gets a payment return URL
        /// </summary>
        public static string PaymentReturnUrl => "Plugins/PaymentMollie/Return/{0}";

        /// <summary>
        /// Gets a metadata key holding the nopCommerce order id
        /// </summary>
        public static string MetadataOrderId => "nopOrderId";

        /// <summary>
        /// Gets a metadata key holding the local shopping cart row id (recurring mandates)
        /// </summary>
        public static string MetadataShoppingCartId => "nopShoppingCartItemId";

        /// <summary>
        /// Cache key for the list of payment methods available for the current order
        /// </summary>
        public static string MethodsCacheKey => "Nop.pres.molliepayment.methods.{0}.{1}.{2}.{3}.{4}.{5}";

        /// <summary>
        /// Cache key for the current profile (used to resolve the profile id when no profile id is configured)
        /// </summary>
        public static string ProfileCacheKey => "Nop.pres.molliepayment.profile.{0}";

        /// <summary>
        /// Cache key for all payment methods (used for the admin method configuration screen)
        /// </summary>
        public static string AllMethodsCacheKey => "Nop.pres.molliepayment.allmethods.{0}";
    }
}
