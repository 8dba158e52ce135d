// Stand-in for Mollie's payment API server, used because the real one can't be reached here.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MollieApiStub;
using Capture = MollieApiStub.Capture;

public static partial class MollieApiServer
{
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = true, PropertyNameCaseInsensitive = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, NumberHandling = JsonNumberHandling.AllowReadingFromString
    };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    static readonly Link Doc = new("https://docs.mollie.com/overview/handling-errors", "text/html");
    static readonly Dictionary<string, (int Dec, decimal Rate)> Cur = new()
    {
        ["EUR"] = (2, 1m), ["USD"] = (2, 1.1m), ["GBP"] = (2, 0.85m), ["CHF"] = (2, 0.95m), ["PLN"] = (2, 4.3m), ["JPY"] = (0, 160m)
    };
    static readonly string[] Eur = ["EUR"], All = [.. Cur.Keys];
    /// <summary>
    /// Every key and profile sees this same fixed list, including the inactive klarna entry,
    /// whereas Mollie answers with the methods enabled on the profile behind the key.
    /// </summary>
    static readonly MethodDef[] Methods =
    [
        new("ideal", "iDEAL", 0.01m, 50000m, Eur, ["NL"], false, true,
            new("ideal_ABNANL2A", "ABN AMRO"), new("ideal_INGBNL2A", "ING"), new("ideal_RABONL2U", "Rabobank")),
        new("creditcard", "Card", 0.01m, 10000m, All, null, true, true),
        new("bancontact", "Bancontact", 0.02m, 50000m, Eur, ["BE"], false, true),
        new("paypal", "PayPal", 0.01m, 8000m, All, null, true, true),
        new("banktransfer", "Bank transfer", 0.01m, 1000000m, Eur, null, false, true),
        new("applepay", "Apple Pay", 0.01m, 10000m, ["EUR", "USD", "GBP"], null, false, true),
        new("directdebit", "SEPA Direct Debit", 0.01m, 1000m, Eur, null, true, true),
        new("klarna", "Pay with Klarna", 35m, 5000m, Eur, null, false, false),
    ];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5180");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();
        var s = app.Services.GetRequiredService<Store>();
        app.Use(async (c, next) =>
        {
            try
            {
                if (c.Request.Path.StartsWithSegments("/v1"))
                {
                    c.Response.Headers.AccessControlAllowOrigin = "*";
                    c.Response.Headers.AccessControlAllowHeaders = "Content-Type";
                    c.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
                    if (HttpMethods.IsOptions(c.Request.Method)) { c.Response.StatusCode = 204; return; }
                }
                if (c.Request.Path.StartsWithSegments("/v2"))
                {
                    // Any bearer value of the form test_ or live_ followed by word characters is
                    // accepted without being looked up, so an invented key authenticates here.
                    // Mollie answers unknown keys with 401 and also accepts OAuth access tokens,
                    // which this pattern refuses.
                    var m = Regex.Match(c.Request.Headers.Authorization.ToString(), @"^Bearer\s+((test|live)_\w+)$");
                    if (!m.Success) throw new ApiError(401, "Missing authentication, or failed to authenticate");
                    c.Items["key"] = m.Groups[1].Value;
                    c.Items["mode"] = m.Groups[2].Value;
                }
                await next();
            }
            catch (ApiError e) { await Error(e.Status, e.Message, e.Field).ExecuteAsync(c); }
        });
        MapApi(app.MapGroup("/v2"), s);
        MapPages(app, s);
        MapJs(app, s);
        app.MapFallback(() => Error(404, "The requested resource does not exist."));
        return app;
    }

    static void MapApi(RouteGroupBuilder v2, Store s)
    {
        v2.MapPost("/payments", async (HttpContext c) =>
        {
            var r = await Body<PaymentRequest>(c);
            Payment p; IResult res;
            lock (s) { p = Create(s, r, Mode(c), (string)c.Items["key"]); res = J(View(p, B(c)), 201); }
            if (p.Status == "paid") _ = Task.Run(async () => { await Task.Delay(500); await Webhook(p); });
            return res;
        });
        v2.MapGet("/payments/{id}", (HttpContext c, string id) => { lock (s) return J(View(Find(s, id, Mode(c)), B(c))); });
        v2.MapDelete("/payments/{id}", (HttpContext c, string id) =>
        {
            lock (s)
            {
                var p = Find(s, id, Mode(c));
                if (p.Status != "open") throw E($"The payment cannot be canceled, its status is {p.Status}.");
                p.Status = "canceled"; p.CanceledAt = Now();
                return J(View(p, B(c)));
            }
        });
        v2.MapPost("/payments/{id}/release-authorization", (HttpContext c, string id) =>
        {
            lock (s)
            {
                var p = Find(s, id, Mode(c));
                if (p.Status != "authorized") throw E("The payment is not authorized.");
                p.Status = "canceled"; p.CanceledAt = Now();
                return Results.StatusCode(202);
            }
        });
        v2.MapPost("/payments/{id}/captures", async (HttpContext c, string id) =>
        {
            var r = await Body<AmountRequest>(c);
            lock (s)
            {
                var p = Find(s, id, Mode(c));
                if (p.Status != "authorized") throw E("The payment cannot be captured, it is not authorized.");
                var amt = r.Amount == null ? D(p.Amount) : Parse(r.Amount, "amount");
                if (r.Amount != null && r.Amount.Currency != p.Amount.Currency) throw E("The currency must match the payment's currency.", "amount.currency");
                if (amt <= 0 || amt > D(p.Amount)) throw E("The amount is higher than the authorized amount.", "amount");
                var cp = new Capture { Id = NewId("cpt_"), Mode = p.Mode, Amount = Amt(amt, p.Amount.Currency), Description = r.Description, PaymentId = p.Id, CreatedAt = Now() };
                p.Captures.Add(cp); p.Status = "paid"; p.PaidAt = cp.CreatedAt;
                return J(cp, 201);
            }
        });
        v2.MapPost("/payments/{id}/refunds", async (HttpContext c, string id) =>
        {
            var r = await Body<AmountRequest>(c);
            lock (s) return J(DoRefund(Find(s, id, Mode(c)), r.Amount, r.Description, r.Metadata), 201);
        });
        v2.MapGet("/methods", (HttpContext c) =>
        {
            var q = c.Request.Query;
            string res = q["resource"], seq = q["sequenceType"], val = q["amount[value]"], cur = q["amount[currency]"];
            if (res != null && res is not ("payments" or "orders")) throw E("The resource must be 'payments' or 'orders'.", "resource");
            if (seq != null && seq is not ("oneoff" or "first" or "recurring")) throw E("The sequence type is invalid.", "sequenceType");
            if (cur != null && !Cur.ContainsKey(cur)) throw E("The currency is not supported.", "amount.currency");
            decimal? amt = val == null ? null : Parse(new Amount { Value = val, Currency = cur ??= "EUR" }, "amount");
            var list = Methods.Where(m => Available(m, amt, cur, q["billingCountry"], seq)).Select(m => MethodJson(m, cur ?? "EUR", q["include"], B(c))).ToList();
            return List(c, "methods", list);
        });
        v2.MapGet("/methods/all", (HttpContext c) => List(c, "methods", Methods.Select(m => MethodJson(m, "EUR", c.Request.Query["include"], B(c))).ToList()));
        // Every key gets the same invented profile: only the id, derived from a hash of the key,
        // and the website, taken from the request's host, vary, and the status is always verified,
        // whereas Mollie returns the stored profile of the key's account.
        v2.MapGet("/profiles/me", (HttpContext c) => J(new
        {
            resource = "profile", id = Profile((string)c.Items["key"]), mode = Mode(c), name = "Stand-in webshop",
            website = B(c), email = "webshop@example.com", status = "verified"
        }));
        v2.MapPost("/customers", async (HttpContext c) =>
        {
            var r = await Body<Customer>(c);
            lock (s)
            {
                r.Resource = "customer"; r.Id = NewId("cst_"); r.Mode = Mode(c); r.CreatedAt = Now();
                s.Customers[r.Id] = r;
                return J(r, 201);
            }
        });
        v2.MapGet("/customers/{id}", (HttpContext c, string id) => { lock (s) return J(Cst(s, id, Mode(c))); });
        v2.MapGet("/customers/{id}/mandates", (HttpContext c, string id) => { lock (s) return List(c, "mandates", Cst(s, id, Mode(c)).Mandates.ToList()); });
        v2.MapGet("/customers/{id}/mandates/{mid}", (HttpContext c, string id, string mid) => { lock (s) return J(Mdt(Cst(s, id, Mode(c)), mid)); });
        v2.MapDelete("/customers/{id}/mandates/{mid}", (HttpContext c, string id, string mid) =>
        {
            lock (s) { var cu = Cst(s, id, Mode(c)); cu.Mandates.Remove(Mdt(cu, mid)); }
            return Results.NoContent();
        });
    }

    static Payment Create(Store s, PaymentRequest r, string mode, string key)
    {
        var amt = Parse(r.Amount, "amount");
        var cur = r.Amount.Currency;
        if (amt <= 0) throw E("The amount must be higher than zero.", "amount.value");
        if (string.IsNullOrWhiteSpace(r.Description)) throw E("The description is required.", "description");
        var seq = r.SequenceType ?? "oneoff";
        if (seq is not ("oneoff" or "first" or "recurring")) throw E("The sequence type is invalid.", "sequenceType");
        if (seq != "recurring" && string.IsNullOrWhiteSpace(r.RedirectUrl)) throw E("The redirect URL is required.", "redirectUrl");
        if (r.CaptureMode is not (null or "manual" or "automatic")) throw E("The capture mode is invalid.", "captureMode");
        Customer cst = null;
        if ((r.CustomerId != null || seq != "oneoff") && (r.CustomerId == null || !s.Customers.TryGetValue(r.CustomerId, out cst) || cst.Mode != mode))
            throw E("The customer does not exist.", "customerId");
        var mdt = seq != "recurring" ? null : cst.Mandates.FirstOrDefault(m => m.Status == "valid" && (r.MandateId == null || m.Id == r.MandateId))
            ?? throw E("The customer has no valid mandate for this payment.", "mandateId");
        var method = mdt?.Method ?? r.Method;
        var def = Methods.FirstOrDefault(m => m.Id == method);
        if (method != null && mdt == null && (def == null || !Available(def, amt, cur, null, seq)))
            throw E($"The payment method '{method}' is not enabled or not available for this payment.", "method");
        if (r.Issuer != null && (def == null || !def.Issuers.Any(i => i.Id == r.Issuer))) throw E("The issuer is invalid.", "issuer");
        for (var i = 0; r.Lines != null && i < r.Lines.Count; i++)
        {
            var l = r.Lines[i]; var f = $"lines.{i}.";
            var want = Parse(l.UnitPrice, f + "unitPrice") * l.Quantity - (l.DiscountAmount == null ? 0 : Parse(l.DiscountAmount, f + "discountAmount"));
            if (Parse(l.TotalAmount, f + "totalAmount") != want) throw E($"The line's total amount should be {Amt(want, cur).Value}.", f + "totalAmount");
        }
        if (r.Lines != null && r.Lines.Sum(l => D(l.TotalAmount)) != amt) throw E("The lines' total amounts do not add up to the amount.", "lines");
        Card card = null;
        if (r.CardToken != null && (method != "creditcard" || !s.Tokens.Remove(r.CardToken, out card))) throw E("The card token is invalid.", "cardToken");
        var now = DateTime.UtcNow;
        var p = new Payment
        {
            Id = NewId("tr_"), Mode = mode, CreatedAt = Iso(now), Amount = Amt(amt, cur), Description = r.Description, Method = method,
            Metadata = r.Metadata, ProfileId = Profile(key), SequenceType = seq, RedirectUrl = r.RedirectUrl, CancelUrl = r.CancelUrl,
            WebhookUrl = r.WebhookUrl, Locale = r.Locale, CaptureMode = r.CaptureMode, Expires = Iso(now.AddMinutes(15)),
            CustomerId = cst?.Id, Lines = r.Lines, Issuer = r.Issuer, Card = card, Billing = r.BillingAddress
        };
        if (card != null) p.Details = Details(p);
        if (mdt != null) { p.Status = "paid"; p.PaidAt = p.CreatedAt; p.MandateId = mdt.Id; p.Details = new(mdt.Details); p.Details.Remove("cardExpiryDate"); }
        s.Payments[p.Id] = p;
        return p;
    }

    static Refund DoRefund(Payment p, Amount a, string desc, System.Text.Json.Nodes.JsonNode meta)
    {
        if (p.Status != "paid") throw E($"The payment cannot be refunded, its status is {p.Status}.");
        if (a == null) throw E("The amount is required.", "amount");
        var amt = Parse(a, "amount");
        if (a.Currency != p.Amount.Currency) throw E("The currency must match the payment's currency.", "amount.currency");
        if (amt <= 0 || amt > Remaining(p)) throw E($"The amount must be between 0 and the remaining {Amt(Remaining(p), a.Currency).Value}.", "amount");
        var re = new Refund { Id = NewId("re_"), Mode = p.Mode, Amount = Amt(amt, a.Currency), Description = desc, Metadata = meta, PaymentId = p.Id, CreatedAt = Now() };
        p.Refunds.Add(re);
        return re;
    }

    static Payment View(Payment p, string b)
    {
        var cur = p.Amount.Currency;
        var refunded = p.Refunds.Sum(r => D(r.Amount));
        var captured = p.Captures.Sum(r => D(r.Amount));
        p.IsCancelable = p.Status == "open";
        p.ExpiresAt = p.IsCancelable ? p.Expires : null;
        p.AmountRefunded = refunded > 0 ? Amt(refunded, cur) : null;
        p.AmountCaptured = captured > 0 ? Amt(captured, cur) : null;
        p.AmountRemaining = Amt(Remaining(p), cur);
        p.Links = new() { ["self"] = new(b + "/v2/payments/" + p.Id, "application/hal+json") };
        if (p.Status == "open") p.Links["checkout"] = new(b + "/checkout/" + p.Id, "text/html");
        p.Links["dashboard"] = new(b + "/dashboard/" + p.Id, "text/html");
        return p;
    }

    static decimal Remaining(Payment p)
    {
        var captured = p.Captures.Sum(r => D(r.Amount));
        return (captured > 0 ? captured : D(p.Amount)) - p.Refunds.Sum(r => D(r.Amount));
    }

    static Dictionary<string, object> Details(Payment p)
    {
        var b = p.Billing;
        var name = $"{b?.GivenName} {b?.FamilyName}".Trim();
        var bic = p.Issuer?.Replace("ideal_", "");
        var n = p.Card?.Number;
        // Card details come from the number alone: the label from its first digits, the
        // fingerprint from its hash, and fixed audience, security and funding values, while Mollie
        // reports what it learns about the actual card.
        return p.Method switch
        {
            "creditcard" when n != null => Dict(("cardHolder", p.Card.Holder), ("cardNumber", n[^4..]),
                ("cardLabel", n[0] == '4' ? "Visa" : n[0] == '5' ? "Mastercard" : n[..2] is "34" or "37" ? "American Express" : null),
                ("cardFingerprint", Hash(n)[..24]), ("cardAudience", "consumer"), ("cardSecurity", "normal"), ("cardFunding", "credit"),
                ("cardCountryCode", b?.Country)),
            "ideal" => Dict(("consumerName", name == "" ? null : name), ("consumerAccount", Iban(p.Id, bic)), ("consumerBic", bic)),
            "paypal" => Dict(("consumerName", name == "" ? null : name), ("consumerAccount", b?.Email), ("paypalPayerId", Hash(p.Id)[..13].ToUpperInvariant())),
            _ => null
        };
    }

    static void AddMandate(Store s, Payment p)
    {
        if (p.SequenceType != "first" || p.CustomerId == null || !s.Customers.TryGetValue(p.CustomerId, out var cu)) return;
        var d = p.Details ?? [];
        var card = p.Method == "creditcard";
        var m = new Mandate
        {
            Id = NewId("mdt_"), Mode = p.Mode, Method = card ? "creditcard" : "directdebit", SignatureDate = DateTime.UtcNow.ToString("yyyy-MM-dd", Inv), CreatedAt = Now(),
            Details = card
                ? Dict(("cardHolder", d.GetValueOrDefault("cardHolder")), ("cardNumber", d.GetValueOrDefault("cardNumber")), ("cardLabel", d.GetValueOrDefault("cardLabel")),
                    ("cardFingerprint", d.GetValueOrDefault("cardFingerprint")), ("cardExpiryDate", p.Card?.Expiry))
                : Dict(("consumerName", d.GetValueOrDefault("consumerName") ?? cu.Name), ("consumerAccount", Iban(p.Id, d.GetValueOrDefault("consumerBic") as string)),
                    ("consumerBic", d.GetValueOrDefault("consumerBic")))
        };
        cu.Mandates.Add(m);
        p.MandateId = m.Id;
    }

    static bool Available(MethodDef m, decimal? amt, string cur, string country, string seq) =>
        m.Active && (seq is not ("first" or "recurring") || m.Mandate)
        && (string.IsNullOrEmpty(country) || m.Countries == null || m.Countries.Contains(country.ToUpperInvariant()))
        && (cur == null || m.Currencies.Contains(cur) && (amt == null || amt >= Conv(m.Min, cur) && amt <= Conv(m.Max, cur)));

    static decimal Conv(decimal eur, string cur) => Math.Max(Math.Round(eur * Cur[cur].Rate, Cur[cur].Dec), Cur[cur].Dec == 0 ? 1 : 0.01m);

    static MethodView MethodJson(MethodDef m, string cur, string include, string b) => new()
    {
        Id = m.Id, Description = m.Description, MinimumAmount = Amt(Conv(m.Min, cur), cur), MaximumAmount = Amt(Conv(m.Max, cur), cur),
        Image = Img(b, "methods", m.Id), Status = m.Active ? "activated" : null,
        Issuers = include?.Contains("issuers") == true && m.Issuers.Length > 0
            ? m.Issuers.Select(i => new { resource = "issuer", id = i.Id, name = i.Name, image = Img(b, "issuers", i.Id) }) : null
    };

    static Image Img(string b, string kind, string id) { var u = $"{b}/images/{kind}/{id}.svg"; return new(u, u, u); }

    static IResult List<T>(HttpContext c, string name, List<T> items) => J(new Dictionary<string, object>
    {
        ["count"] = items.Count, ["_embedded"] = new Dictionary<string, object> { [name] = items },
        ["_links"] = new { self = new Link(B(c) + c.Request.Path + c.Request.QueryString, "application/hal+json") }
    });

    static decimal Parse(Amount a, string field)
    {
        if (a?.Value == null) throw E($"The {field} is required.", field);
        if (a.Currency == null || !Cur.TryGetValue(a.Currency, out var c)) throw E("The currency is not supported.", field + ".currency");
        if (!Regex.IsMatch(a.Value, c.Dec == 0 ? @"^-?\d+$" : @"^-?\d+\.\d{" + c.Dec + "}$"))
            throw E($"The amount must have {c.Dec} decimals for {a.Currency}.", field + ".value");
        return decimal.Parse(a.Value, Inv);
    }

    static async Task<T> Body<T>(HttpContext c) where T : new()
    {
        var t = await new StreamReader(c.Request.Body).ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(t) ? new T() : JsonSerializer.Deserialize<T>(t, Json) ?? new T(); }
        catch (JsonException) { throw new ApiError(400, "The request body is not valid JSON."); }
    }

    /// <summary>
    /// The webhook is posted once with no retry, and every failure, including the five-second
    /// timeout, is swallowed, unlike Mollie, which retries webhook calls that fail.
    /// </summary>
    static async Task Webhook(Payment p)
    {
        if (string.IsNullOrEmpty(p.WebhookUrl)) return;
        try { using var _ = await Http.PostAsync(p.WebhookUrl, new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = p.Id })); }
        catch { }
    }

    static Payment Find(Store s, string id, string mode) =>
        s.Payments.TryGetValue(id, out var p) && p.Mode == mode ? p : throw new ApiError(404, $"No payment exists with token {id}.");
    static Customer Cst(Store s, string id, string mode) =>
        s.Customers.TryGetValue(id, out var c) && c.Mode == mode ? c : throw new ApiError(404, $"No customer exists with token {id}.");
    static Mandate Mdt(Customer c, string id) => c.Mandates.FirstOrDefault(m => m.Id == id) ?? throw new ApiError(404, $"No mandate exists with token {id}.");

    /// <summary>
    /// Consumer IBANs are invented: a ten-digit Dutch account number from the SHA-256 of the seed
    /// follows the first four letters of the BIC, with check digits from the IBAN mod-97 rule. They
    /// pass checksum tests but match no account, whereas Mollie reports the payer's real account.
    /// </summary>
    static string Iban(string seed, string bic)
    {
        var bank = (bic ?? "MOLLNL2A")[..4];
        var acct = (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(seed))) % 10_000_000_000UL).ToString("D10");
        var m = 0;
        foreach (var ch in bank + acct + "NL00")
            foreach (var dg in char.IsDigit(ch) ? ch.ToString() : (ch - 'A' + 10).ToString()) m = (m * 10 + dg - '0') % 97;
        return $"NL{98 - m:D2}{bank}{acct}";
    }

    static Dictionary<string, object> Dict(params (string K, object V)[] kv) => kv.Where(x => x.V != null).ToDictionary(x => x.K, x => x.V);
    static string Hash(string v) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(v))).ToLowerInvariant();
    static string Profile(string key) => "pfl_" + Hash(key)[..10];
    static string NewId(string prefix) => prefix + RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 10);
    static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", Inv);
    static string Now() => Iso(DateTime.UtcNow);
    static decimal D(Amount a) => decimal.Parse(a.Value, Inv);
    static Amount Amt(decimal v, string cur) => new() { Value = v.ToString("F" + Cur[cur].Dec, Inv), Currency = cur };
    static string Mode(HttpContext c) => (string)c.Items["mode"];
    static string B(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    static ApiError E(string detail, string field = null) => new(422, detail, field);
    static IResult J(object o, int code = 200) => Results.Text(JsonSerializer.Serialize(o, Json), "application/hal+json", Encoding.UTF8, code);
    static IResult Error(int status, string detail, string field = null) => J(new
    {
        status, title = status switch { 400 => "Bad Request", 401 => "Unauthorized Request", 404 => "Not Found", _ => "Unprocessable Entity" },
        detail, field, _links = new { documentation = Doc }
    }, status);
}
