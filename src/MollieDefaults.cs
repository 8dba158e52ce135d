namespace MelveVo.Plugin.Payments.MolliePayment;

public static partial class MollieDefaults
{
    /// <summary>
    /// Base URL of the Mollie API.
    /// </summary>
    public static string ApiBaseUrl { get; } = Environment.GetEnvironmentVariable("MOLLIE_API_BASE_URL") ?? "https://api.mollie.com/v2/";

    /// <summary>
    /// User agent sent with requests to the Mollie API.
    /// </summary>
    public static string UserAgent => "" + PluginLog.ReleaseVersion + "";

    /// <summary>
    /// Base URL of the Components script (the browser library).
    /// </summary>
    public static string ComponentsScriptUrl { get; } = Environment.GetEnvironmentVariable("MOLLIE_COMPONENTS_SCRIPT_URL") ?? "https://js.mollie.com/v1/mollie.js";

    /// <summary>
    /// Session key of the Mollie session token.
    /// </summary>
    public static string SessionToken { get; } = "";

    /// <summary>
    /// Name of the form field that carries the chosen Mollie method on the
    /// checkout payments component.
    /// </summary>
    public static string MethodFieldName { get; } = "MolliePayment_Method";

    /// <summary>
    /// Name of the form field that carries the chosen issuer on the checkout
    /// payments component.
    /// </summary>
    public static string IssuerFieldName { get; } = "MolliePayment_Issuer";

    /// <summary>
    /// Name of the form field that carries the Mollie Components card token
    /// on the checkout payments component.
    /// </summary>
    public static string CardTokenFieldName { get; } = "MolliePayment_CardToken";

    /// <summary>
    /// Custom value identifying the payment method.
    /// </summary>
    public static string MethodCustomValue { get; } = "MolliePayment";

    /// <summary>
    /// Custom value identifying the issuer.
    /// </summary>
    public static string IssuerCustomValue { get; } = "MolliePaymentIssuer";

    /// <summary>
    /// Session key that holds the card token.
    /// </summary>
    public static string CardTokenSessionKey { get; } = "MolliePayment_CardToken";

    /// <summary>
    /// How long cached methods and profile data may be served before being
    /// refreshed from Mollie.
    /// </summary>
    public static int MethodsCacheMinutes { get; } = 30;

    /// <summary>
    /// Customer attribute holding the Mollie customer identifier.
    /// </summary>
    public static string CustomerIdAttribute { get; } = "MolliePayment.CustomerId";

    /// <summary>
    /// Customer attribute holding the last known Mollie payment identifier.
    /// </summary>
    public static string PaymentIdAttribute { get; } = "MolliePayment.PaymentId";

    /// <summary>
    /// Cache key marking a refund in progress.
    /// </summary>
    public static string RefundInProgressCacheKey { get; } = "MolliePayment.RefundInProgress.{0}";

    /// <summary>
    /// Metadata key holding the nopCommerce order GUID on Mollie resources.
    /// </summary>
    public static string MetadataOrderGuid { get; } = "NopCommerceOrderGuid";

    /// <summary>
    /// Metadata key holding the nopCommerce customer GUID on Mollie resources.
    /// </summary>
    public static string MetadataCustomerGuid { get; } = "NopCommerceCustomerGuid";

    /// <summary>
    /// Metadata key holding the store on which the payment was started.
    /// </summary>
    public static string MetadataStoreId { get; } = "NopCommerceStoreId";

    /// <summary>
    /// Metadata key holding the Mollie mode under which the payment was
    /// started.
    /// </summary>
    public static string MetadataMode { get; } = "MollieMode";

    /// <summary>
    /// Route name of the redirect handler.
    /// </summary>
    public static string RedirectHandlerRoute { get; } = "ZENDATRA.MolliePaymentRedirectHandler";

    /// <summary>
    /// Path of the redirect handler.
    /// </summary>
    public static string RedirectHandlerUrl { get; } = "Plugins/MolliePayment/Redirect";

    /// <summary>
    /// Route name of the endpoint that starts a Mollie payment.
    /// </summary>
    public static string StartPaymentRoute { get; } = "ZENDATRA.MolliePaymentStart";

    /// <summary>
    /// Path of the endpoint that starts a Mollie payment.
    /// </summary>
    public static string StartPaymentUrl { get; } = "Plugins/MolliePayment/Start";

    /// <summary>
    /// Route name of the consumer return handler.
    /// </summary>
    public static string ReturnHandlerRoute { get; } = "ZENDATRA.MolliePaymentReturnHandler";

    /// <summary>
    /// Path of the consumer return handler.
    /// </summary>
    public static string ReturnHandlerUrl { get; } = "Plugins/MolliePayment/Return";

    /// <summary>
    /// Route name of the consumer cancel handler.
    /// </summary>
    public static string CancelHandlerRoute { get; } = "ZENDATRA.MolliePaymentCancelHandler";

    /// <summary>
    /// Path of the consumer cancel handler.
    /// </summary>
    public static string CancelHandlerUrl { get; } = "Plugins/MolliePayment/Cancel";

    /// <summary>
    /// Route name of the Mollie webhook.
    /// </summary>
    public static string WebhookRoute { get; } = "ZENDATRA.MolliePaymentWebhook";

    /// <summary>
    /// Path of the Mollie webhook.
    /// </summary>
    public static string WebhookUrl { get; } = "Plugins/MolliePayment/Webhook";

    /// <summary>
    /// Route name of the browser-log endpoint.
    /// </summary>
    public static string ClientLogRoute { get; } = "ZENDATRA.MolliePaymentClientLog";

    /// <summary>
    /// Path of the browser-log endpoint.
    /// </summary>
    public static string ClientLogUrl { get; } = "Plugins/MolliePayment/ClientLog";

    /// <summary>
    /// Maximum length of one browser-log message.
    /// </summary>
    public static int ClientLogMaxLength { get; } = 700;

    /// <summary>
    /// Number of additional attempts made when the return handler cannot
    /// find an order.
    /// </summary>
    public static int OrderLookupRetries { get; } = 6;

    /// <summary>
    /// Pause between order lookup attempts, in milliseconds.
    /// </summary>
    public static int OrderLookupDelayMs { get; } = 500;

    /// <summary>
    /// Mollie caps the description at 255 characters.
    /// </summary>
    public static int DescriptionMaxLength { get; } = 255;

    /// <summary>
    /// Name used as the title of the plug-in's own API errors.
    /// </summary>
    public static string Name => "Mollie";

    public static string PaymentsEndpoint => "payments";
    public static string MethodsEndpoint => "methods";
    public static string AllMethodsEndpoint => "methods/all";
    public static string MethodsResource => "payments";
    public static string MethodsEmbedded => "methods";
    public static string IssuersInclude => "issuers";
    public static string ProfilesMeEndpoint => "profiles/me";
    public static string CustomersEndpoint => "customers";
    public static string MandatesResource => "mandates";

    /// <summary>
    /// Prefix of Mollie payment ids.
    /// </summary>
    public static string PaymentIdPrefix => "tr_";

    /// <summary>
    /// Route name of the host's checkout-completed page.
    /// </summary>
    public static string PostProcessPaymentRouteName => "CheckoutCompleted";

    public static string ErrorPagePath => "ErrorMessage";
    public static string ErrorMultyPagePath => "ErrorMessage";

    public static string OkLocaleKey => "Plugins.Payments.Mollie.Messages.Ok";
    public static string OkCheckoutLocaleKey => "Plugins.Payments.Mollie.Messages.OkCheckout";
    public static string ContinueShoppingLocaleKey => "Plugins.Payments.Mollie.Messages.ContinueShopping";
    public static string AddBillingAddressLocaleKey => "Plugins.Payments.Mollie.Messages.AddBillingAddress";
    public static string AddSelectPaymentMethodLocaleKey => "Plugins.Payments.Mollie.Messages.SelectPaymentMethod";
    public static string NoCartItemsLocaleKey => "Plugins.Payments.Mollie.Messages.NoCartItems";
    public static string CartTotalCalculationFailedLocaleKey => "Plugins.Payments.Mollie.Messages.CartTotalCalculationFailed";
    public static string CartChangedLocaleKey => "Plugins.Payments.Mollie.Messages.CartChanged";
    public static string CustomerNotFoundLocaleKey => "Plugins.Payments.Mollie.Messages.CustomerNotFound";
    public static string OrderCreatedLocaleKey => "Plugins.Payments.Mollie.Messages.OrderCreated";
    public static string OrderCreationErrorLocaleKey => "Plugins.Payments.Mollie.Messages.OrderCreationError";
    public static string OrderPaymentStatusLocaleKey => "Plugins.Payments.Mollie.Messages.OrderPaymentStatus";
    public static string PaymentCanceledLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentCanceled";
    public static string PaymentCanceledKeepOrderLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentCanceledKeepOrder";
    public static string PaymentClosedExceptionLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentClosed";
    public static string PaymentCreationFailedLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentCreationFailed";
    public static string PaymentDataLoadErrorLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentDataLoadError";
    public static string PaymentExpiredLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentExpired";
    public static string PaymentFailedLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentFailed";
    public static string PaymentLinkNotFoundLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentLinkNotFound";
    public static string PaymentPreparationExceptionLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentPreparationException";
    public static string PaymentRejectedByMerchantLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentRejectedByMerchant";
    public static string PaymentUpdateErrorLocaleKey => "Plugins.Payments.Mollie.Messages.PaymentUpdateError";
}
