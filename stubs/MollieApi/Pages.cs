// Stand-in for Mollie's hosted checkout and dashboard pages, used because the real ones can't be reached here.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using MollieApiStub;

public static partial class MollieApiServer
{
    static readonly JsonSerializerOptions Indented = new(Json) { WriteIndented = true };

    static void MapPages(WebApplication app, Store s)
    {
        app.MapGet("/checkout/{id}", (string id) => { lock (s) return Checkout(s, id); });
        app.MapPost("/checkout/{id}", async Task<IResult> (HttpContext c, string id) =>
        {
            var f = await c.Request.ReadFormAsync();
            string a = f["action"], target;
            Payment p;
            lock (s)
            {
                if (!s.Payments.TryGetValue(id, out p)) return Html("<p>Payment not found.</p>", 404);
                if (p.Status != "open") return Checkout(s, id, "This payment is no longer open.", 409);
                if (a is "pay" or "fail")
                {
                    var method = p.Method ?? (string)f["method"];
                    var def = Methods.FirstOrDefault(m => m.Id == method);
                    if (def == null || p.Method == null && !Available(def, D(p.Amount), p.Amount.Currency, null, p.SequenceType))
                        return Checkout(s, id, "Choose a payment method.", 400);
                    var issuer = def.Issuers.Length == 0 ? null : p.Issuer ?? (string)f["issuer"];
                    if (def.Issuers.Length > 0 && !def.Issuers.Any(i => i.Id == issuer)) return Checkout(s, id, "Choose your bank.", 400);
                    var number = new string(((string)f["cardNumber"] ?? "").Where(char.IsDigit).ToArray());
                    if (method == "creditcard" && p.Card == null && a == "pay" && number.Length is < 12 or > 19) return Checkout(s, id, "Enter a valid card number.", 400);
                    if (method == "creditcard" && p.Card == null && number.Length >= 12) p.Card = new Card { Holder = f["cardHolder"], Number = number };
                    p.Method = method; p.Issuer = issuer; p.Details = Details(p);
                    if (a == "fail") { p.Status = "failed"; p.FailedAt = Now(); p.StatusReason = new("authentication_failed", "The payment was declined during authentication."); }
                    else if (p.CaptureMode == "manual") { p.Status = "authorized"; p.AuthorizedAt = Now(); p.CaptureBefore = Iso(DateTime.UtcNow.AddDays(28)); }
                    else { p.Status = "paid"; p.PaidAt = Now(); }
                    if (a == "pay") AddMandate(s, p);
                }
                else if (a == "cancel") { p.Status = "canceled"; p.CanceledAt = Now(); }
                else if (a == "expire") { p.Status = "expired"; p.ExpiredAt = Now(); }
                else return Checkout(s, id, "Unknown action.", 400);
                target = a == "cancel" && !string.IsNullOrEmpty(p.CancelUrl) ? p.CancelUrl : p.RedirectUrl;
            }
            await Webhook(p);
            return Results.Redirect(target);
        });
        app.MapGet("/dashboard/{id}", (HttpContext c, string id) => { lock (s) return Dashboard(s, id, B(c)); });
        app.MapPost("/dashboard/{id}/refund", async Task<IResult> (HttpContext c, string id) =>
        {
            var f = await c.Request.ReadFormAsync();
            Payment p;
            string msg;
            lock (s)
            {
                if (!s.Payments.TryGetValue(id, out p)) return Html("<p>Payment not found.</p>", 404);
                string v = f["amount"];
                if (decimal.TryParse(v, NumberStyles.Number, Inv, out var d)) v = Amt(d, p.Amount.Currency).Value;
                try { msg = $"Refund {DoRefund(p, new Amount { Value = v, Currency = p.Amount.Currency }, f["description"], null).Id} registered."; }
                catch (ApiError e) { return Dashboard(s, id, B(c), e.Message, 422); }
            }
            await Webhook(p);
            lock (s) return Dashboard(s, id, B(c), msg);
        });
        // Mollie serves real method and issuer logos. This route ignores kind and draws a grey box
        // with the name as text instead.
        app.MapGet("/images/{kind}/{name}.svg", (string name) => Results.Text(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"24\"><rect width=\"64\" height=\"24\" fill=\"#eee\"/><text x=\"4\" y=\"16\" font-size=\"9\">{H(name)}</text></svg>",
            "image/svg+xml"));
    }

    static IResult Checkout(Store s, string id, string msg = null, int code = 200)
    {
        if (!s.Payments.TryGetValue(id, out var p)) return Html("<p>Payment not found.</p>", 404);
        var h = new StringBuilder($"<h1>Checkout ({p.Mode} mode)</h1><p>Payment {p.Id}</p><p>Amount: {p.Amount.Currency} {p.Amount.Value}</p><p>Description: {H(p.Description)}</p>");
        if (msg != null) h.Append($"<p><strong>{H(msg)}</strong></p>");
        if (p.Status != "open") return Html(h.Append($"<p>Status: {p.Status}</p><p><a href=\"{H(p.RedirectUrl)}\">Back to the shop</a></p>").ToString(), code);
        var methods = p.Method != null ? Methods.Where(m => m.Id == p.Method).ToArray()
            : Methods.Where(m => Available(m, D(p.Amount), p.Amount.Currency, null, p.SequenceType)).ToArray();
        h.Append("<form method=\"post\">");
        if (p.Method != null) h.Append($"<p>Method: {H(p.Method)}</p>");
        else h.Append("<fieldset><legend>Method</legend>").AppendJoin("<br>", methods.Select((m, i) =>
            $"<label><input type=\"radio\" name=\"method\" value=\"{m.Id}\"{(i == 0 ? " checked" : "")}> {H(m.Description)}</label>")).Append("</fieldset>");
        foreach (var m in methods.Where(m => m.Issuers.Length > 0 && p.Issuer == null))
            h.Append($"<fieldset><legend>{H(m.Description)} bank</legend><select name=\"issuer\">")
             .AppendJoin("", m.Issuers.Select(i => $"<option value=\"{i.Id}\">{H(i.Name)}</option>")).Append("</select></fieldset>");
        if (p.Issuer != null) h.Append($"<p>Bank: {H(p.Issuer)}</p>");
        if (p.Card != null) h.Append($"<p>Card {H(p.Card.Holder)} ending in {p.Card.Number[^4..]}: 3-D Secure check</p>");
        else if (methods.Any(m => m.Id == "creditcard"))
            h.Append("<fieldset><legend>Card</legend><label>Card holder <input name=\"cardHolder\"></label> <label>Card number <input name=\"cardNumber\"></label></fieldset>");
        // Pay, Fail, Cancel and Expire are offered whatever p.Mode is. Mollie lets the payer pick
        // an outcome only on its test-mode checkout; in live mode, the real page runs the actual
        // payment method.
        h.Append("<p><button name=\"action\" value=\"pay\">Pay</button> <button name=\"action\" value=\"fail\">Fail</button> ")
         .Append("<button name=\"action\" value=\"cancel\">Cancel</button> <button name=\"action\" value=\"expire\">Expire</button></p></form>");
        return Html(h.ToString(), code);
    }

    static IResult Dashboard(Store s, string id, string b, string msg = null, int code = 200)
    {
        if (!s.Payments.TryGetValue(id, out var p)) return Html("<p>Payment not found.</p>", 404);
        var h = new StringBuilder($"<h1>Dashboard: payment {p.Id}</h1>");
        if (msg != null) h.Append($"<p><strong>{H(msg)}</strong></p>");
        h.Append($"<pre>{H(JsonSerializer.Serialize(View(p, b), Indented))}</pre><h2>Refunds</h2><ul>")
         .AppendJoin("", p.Refunds.Select(r => $"<li>{r.Id}: {r.Amount.Currency} {r.Amount.Value}, {r.Status}, {H(r.Description)}</li>"))
         .Append($"</ul><form method=\"post\" action=\"/dashboard/{p.Id}/refund\"><label>Amount ({p.Amount.Currency}) <input name=\"amount\" value=\"{Amt(Remaining(p), p.Amount.Currency).Value}\"></label> ")
         .Append("<label>Description <input name=\"description\"></label> <button>Refund</button></form>");
        return Html(h.ToString(), code);
    }

    static IResult Html(string body, int code = 200) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Mollie stand-in</title></head><body>{body}</body></html>", "text/html; charset=utf-8", null, code);

    static string H(string v) => WebUtility.HtmlEncode(v);
}
