/*
 * Mollie's payment resource (API v2) with the fields the plug-in reads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Payments.MolliePayment.Domain.Api
{
    /// <summary>
    /// Payment resource as read from Mollie's JSON, with properties matched to camelCase names.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MolliePayment
    {
        public string Id { get; set; }
        public string Mode { get; set; }
        public string Status { get; set; }
        public bool IsCancelable { get; set; }
        public MollieAmount Amount { get; set; }
        public MollieAmount AmountRefunded { get; set; }
        public MollieAmount AmountCaptured { get; set; }
        public MollieAmount AmountChargedBack { get; set; }
        public MollieAmount SettlementAmount { get; set; }
        public string SettlementId { get; set; }
        public string Method { get; set; }
        /// <summary>
        /// Kept as raw JSON so that metadata of any shape deserializes. GetMetadata reads it only
        /// when it is an object.
        /// </summary>
        public JToken Metadata { get; set; }
        public JObject Details { get; set; }
        public string SequenceType { get; set; }
        public string CaptureMode { get; set; }
        public DateTime? CaptureBefore { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? PaidAt { get; set; }
        public DateTime? AuthorizedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string CustomerId { get; set; }
        public string MandateId { get; set; }
        public MollieStatusReason StatusReason { get; set; }

        /// <summary>
        /// Mollie's links object, named _links in the JSON.
        /// </summary>
        [JsonProperty("_links")]
        public MolliePaymentLinks Links { get; set; }

        /// <summary>
        /// The hosted checkout URL; null when the links or the checkout link are absent.
        /// </summary>
        [JsonIgnore]
        public string CheckoutUrl => Links?.Checkout?.Href;

        public string GetMetadata(string key)
        {
            // Returns null when metadata is missing, is not an object, or lacks the key. Any other
            // value comes back in its string form.
            return (Metadata as JObject)?[key]?.ToString();
        }

        public string GetDetail(string key)
        {
            var value = Details?[key];
            // Returns scalar details as strings. Missing keys, nested objects and arrays all give
            // null, so callers only ever get flat values.
            return value == null || value.Type is JTokenType.Object or JTokenType.Array ? null : value.ToString();
        }
    }

    /// <summary>
    /// The code and message explaining the payment's status.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieStatusReason
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MolliePaymentLinks
    {
        public MollieLink Checkout { get; set; }
        public MollieLink Dashboard { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieLink
    {
        public string Href { get; set; }
        public string Type { get; set; }
    }
}
