/*
 * The other Mollie API v2 resources the plug-in reads: methods with issuers and images, refunds,
 * captures, the profile, customers, mandates, embedded lists and error bodies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Payments.MolliePayment.Domain.Api
{
    /// <summary>
    /// A payment method as Mollie lists it, with optional issuers and image URLs.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieMethod
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public MollieImage Image { get; set; }
        public List<MollieIssuer> Issuers { get; set; }

        /// <summary>
        /// True only for the status "activated" in any letter case; a null status gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsActivated => string.Equals(Status, "activated", StringComparison.OrdinalIgnoreCase);
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieIssuer
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public MollieImage Image { get; set; }
    }

    /// <summary>
    /// Image URLs. JSON names are set on each property rather than by a naming strategy.
    /// </summary>
    public class MollieImage
    {
        [JsonProperty("size1x")]
        public string Size1x { get; set; }

        [JsonProperty("size2x")]
        public string Size2x { get; set; }

        [JsonProperty("svg")]
        public string Svg { get; set; }
    }

    /// <summary>
    /// A refund's id, status and amount as Mollie returns them.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieRefund
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public MollieAmount Amount { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieCapture
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public MollieAmount Amount { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieProfile
    {
        public string Id { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieCustomer
    {
        public string Id { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieMandate
    {
        public string Id { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// True only for the status "valid" in any letter case.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => string.Equals(Status, "valid", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wrapper for list responses, whose items sit under _embedded, keyed by resource name.
    /// </summary>
    public class MollieList
    {
        [JsonProperty("_embedded")]
        public JObject Embedded { get; set; }

        public List<T> GetEmbedded<T>(string key)
        {
            // Returns an empty list, never null, when _embedded, the key or its value is missing
            // or null. The items deserialize as T.
            return Embedded?[key]?.ToObject<List<T>>() ?? new List<T>();
        }
    }

    /// <summary>
    /// Mollie's error body: HTTP status, title, detail text and, when one is named, the field it
    /// concerns.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieError
    {
        public int Status { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Field { get; set; }
    }
}
