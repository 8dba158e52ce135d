/*
 * Bodies the plug-in sends to Mollie: payments with addresses and order lines, refunds, captures
 * and customers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Payments.MolliePayment.Domain.Api
{
    /// <summary>
    /// Body for creating a payment, with property names written in camelCase. The amount is a
    /// MollieAmount, lines are MollieLine items and the addresses are MollieAddress objects.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieCreatePaymentRequest
    {
        public MollieAmount Amount { get; set; }
        public string Description { get; set; }
        public string RedirectUrl { get; set; }
        public string CancelUrl { get; set; }
        public string WebhookUrl { get; set; }
        public string Locale { get; set; }
        public JObject Metadata { get; set; }
        public string Method { get; set; }
        public string Issuer { get; set; }
        public string CardToken { get; set; }
        public string CaptureMode { get; set; }
        public MollieAddress BillingAddress { get; set; }
        public MollieAddress ShippingAddress { get; set; }
        /// <summary>
        /// Order lines; each line's Type takes a MollieLineType value.
        /// </summary>
        public List<MollieLine> Lines { get; set; }
        public string SequenceType { get; set; }
        public string CustomerId { get; set; }
        public string MandateId { get; set; }
    }

    /// <summary>
    /// A billing or shipping address in Mollie's field names.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieAddress
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string OrganizationName { get; set; }
        public string StreetAndNumber { get; set; }
        public string StreetAdditional { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>
    /// One order line. Every money field is a MollieAmount, so each carries its own currency and
    /// decimals, while VatRate is a plain string.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieLine
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public int Quantity { get; set; }
        public MollieAmount UnitPrice { get; set; }
        public MollieAmount DiscountAmount { get; set; }
        public MollieAmount TotalAmount { get; set; }
        public string VatRate { get; set; }
        public MollieAmount VatAmount { get; set; }
        public string Sku { get; set; }
    }

    /// <summary>
    /// String values for MollieLine.Type.
    /// </summary>
    public static class MollieLineType
    {
        public const string PhysicalProduct = "physical";
        public const string DigitalProduct = "digital";
        public const string ShippingFee = "shipping_fee";
        /// <summary>
        /// An alias: Shipping and ShippingFee both give "shipping_fee".
        /// </summary>
        public const string Shipping = ShippingFee;
        public const string Discount = "discount";
        public const string StoreCredit = "store_credit";
        public const string GiftCard = "gift_card";
        public const string Surcharge = "surcharge";
        /// <summary>
        /// An alias: Fee and Surcharge both give "surcharge".
        /// </summary>
        public const string Fee = Surcharge;
    }

    /// <summary>
    /// Body for creating a refund, with amount, description and metadata.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieCreateRefundRequest
    {
        public MollieAmount Amount { get; set; }
        public string Description { get; set; }
        public JObject Metadata { get; set; }
    }

    /// <summary>
    /// Body for creating a capture, with amount and description.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieCreateCaptureRequest
    {
        public MollieAmount Amount { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Body for creating a Mollie customer, with name, email, locale and metadata.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieCreateCustomerRequest
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Locale { get; set; }
        public JObject Metadata { get; set; }
    }
}
