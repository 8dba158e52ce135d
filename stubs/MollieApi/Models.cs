// Stand-in for Mollie's payment API server, used because the real one can't be reached here.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MollieApiStub;

class ApiError(int status, string detail, string field = null) : Exception(detail)
{
    public readonly int Status = status;
    public readonly string Field = field;
}

class Amount { public string Value, Currency; }
class Address { public string GivenName, FamilyName, Email, Phone, OrganizationName, StreetAndNumber, StreetAdditional, PostalCode, City, Region, Country; }
class Line { public string Type, Description; public int Quantity; public Amount UnitPrice, DiscountAmount, TotalAmount; public string VatRate; public Amount VatAmount; public string Sku; }
class PaymentRequest
{
    public Amount Amount;
    public string Description, RedirectUrl, CancelUrl, WebhookUrl, Locale, Method, Issuer, CardToken, CaptureMode, SequenceType, CustomerId, MandateId;
    public JsonNode Metadata;
    public Address BillingAddress, ShippingAddress;
    public List<Line> Lines;
}
class AmountRequest { public Amount Amount; public string Description; public JsonNode Metadata; }
class TokenRequest { public string ProfileId, CardHolder, CardNumber, ExpiryDate, VerificationCode; }
class Card { public string Holder, Number, Expiry; }
record Link(string Href, string Type);
record Image(string Size1x, string Size2x, string Svg);
record Reason(string Code, string Message);
record Issuer(string Id, string Name);
record MethodDef(string Id, string Description, decimal Min, decimal Max, string[] Currencies, string[] Countries, bool Mandate, bool Active, params Issuer[] Issuers);
class MethodView
{
    public string Resource = "method", Id, Description;
    public Amount MinimumAmount, MaximumAmount;
    public Image Image;
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)] public string Status;
    public object Issuers;
}

class Payment
{
    public string Resource = "payment", Id, Mode, CreatedAt, Status = "open";
    public bool IsCancelable;
    public Amount Amount, AmountRemaining, AmountRefunded, AmountCaptured;
    public string Description, Method;
    public JsonNode Metadata;
    public Dictionary<string, object> Details;
    public string ProfileId, SequenceType, RedirectUrl, CancelUrl, WebhookUrl, Locale, CaptureMode, CaptureBefore, ExpiresAt,
        PaidAt, AuthorizedAt, CanceledAt, FailedAt, ExpiredAt, CustomerId, MandateId;
    public Reason StatusReason;
    public List<Line> Lines;
    [JsonPropertyName("_links")] public Dictionary<string, Link> Links;
    [JsonIgnore] public string Issuer, Expires;
    [JsonIgnore] public Card Card;
    [JsonIgnore] public Address Billing;
    [JsonIgnore] public List<Refund> Refunds = [];
    [JsonIgnore] public List<Capture> Captures = [];
}
class Capture { public string Resource = "capture", Id, Mode; public Amount Amount; public string Status = "succeeded", Description, PaymentId, CreatedAt; }
class Refund { public string Resource = "refund", Id, Mode; public Amount Amount; public string Status = "pending", Description; public JsonNode Metadata; public string PaymentId, CreatedAt; }
class Customer { public string Resource = "customer", Id, Mode, Name, Email, Locale; public JsonNode Metadata; public string CreatedAt; [JsonIgnore] public List<Mandate> Mandates = []; }
class Mandate { public string Resource = "mandate", Id, Mode, Status = "valid", Method; public Dictionary<string, object> Details; public string MandateReference, SignatureDate, CreatedAt; }

/// <summary>
/// Payments, customers and card tokens live only in these in-memory dictionaries for as long as the
/// process runs, so a restart forgets every id handed out, unlike Mollie's API, which keeps the
/// resources it creates.
/// </summary>
class Store
{
    public readonly Dictionary<string, Payment> Payments = [];
    public readonly Dictionary<string, Customer> Customers = [];
    public readonly Dictionary<string, Card> Tokens = [];
}
