using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

/// <summary>
/// Steps the tests share: the settings they run with, the checkout, Mollie's side (its API with the test key,
/// its page without the way back to the store) and the admin order page.
/// </summary>
public static class Steps
{
    public static Dictionary<string, string> Hosted => new() { ["PaymentFlowId"] = "10", ["CreateOrderModeId"] = "0" };
    public static Dictionary<string, string> HostedManualCapture => new(Hosted) { ["TransactModeId"] = "0" };
    public static Dictionary<string, string> Direct => new() { ["PaymentFlowId"] = "0" };
    public static Dictionary<string, string> Ideal => new() { ["method"] = "ideal", ["issuer"] = "ideal_ABNANL2A" };

    public static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>Calls Mollie's API with the shop's test key (POST when a body is given).</summary>
    public static async Task<JsonNode> MollieAsync(string path, object body = null)
    {
        var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, $"{Shop.Mollie}/v2/{path}")
        {
            Content = body == null ? null : JsonContent.Create(body)
        };
        request.Headers.Authorization = new("Bearer", Shop.ApiKey);
        var text = await (await Http.SendAsync(request)).Content.ReadAsStringAsync();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    public static Task<JsonNode> PaymentAsync(string paymentId) => MollieAsync($"payments/{paymentId}");

    /// <summary>Chooses an outcome on Mollie's page without following the way back: the store only hears Mollie's webhook.</summary>
    public static Task PayAtMollieAsync(string paymentId, string action = "pay") => Http.PostAsync($"{Shop.Mollie}/checkout/{paymentId}",
        new FormUrlEncodedContent(PayForm(action)));

    /// <summary>The outcome and the card a customer enters on Mollie's page.</summary>
    public static Dictionary<string, string> PayForm(string action, string method = "creditcard") =>
        new() { ["action"] = action, ["method"] = method, ["cardHolder"] = "J. Doe", ["cardNumber"] = "4111111111111111" };

    /// <summary>Posts Mollie's webhook call for a payment id to the store.</summary>
    public static Task<HttpResponseMessage> WebhookAsync(this Shop shop, string id) =>
        Http.PostAsync($"{shop.Url}/Plugins/MolliePayment/Webhook", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = id }));

    /// <summary>Confirms the cart on the checkout page (order created before payment): the browser ends on Mollie's page.</summary>
    public static async Task<Order> ConfirmAsync(this Shop shop)
    {
        await shop.Browser.PostAsync($"{shop.Url}/checkout", new Dictionary<string, string> { ["nextstep"] = "confirm" });
        return await shop.LastOrderAsync();
    }

    /// <summary>An order confirmed and paid (or authorized, by the shop's capture mode) on Mollie's page, heard by the webhook.</summary>
    public static async Task<Order> PaidOrderAsync(this Shop shop)
    {
        var order = await shop.ConfirmAsync();
        await PayAtMollieAsync(shop.Browser.PaymentId);
        return await shop.OrderAsync(order.Id);
    }

    public static async Task<Order> LastOrderAsync(this Shop shop) => (await shop.Get<IOrderService>().SearchOrdersAsync()).FirstOrDefault();
    public static Task<Order> OrderAsync(this Shop shop, int id) => shop.Get<IOrderService>().GetOrderByIdAsync(id);
    public static async Task<List<string>> NotesAsync(this Shop shop, int id) =>
        (await shop.Get<IOrderService>().GetOrderNotesByOrderIdAsync(id)).Select(n => n.Note).ToList();

    /// <summary>An operation on the admin order page (capture, refund, partial, void, next, cancel); answers the page after it.</summary>
    public static Task<string> AdminAsync(this Shop shop, int orderId, string op, decimal amount = 0, int recurringId = 0) =>
        shop.Browser.PostAsync($"{shop.Url}/admin/order/{orderId}", new Dictionary<string, string>
        {
            ["op"] = op, ["amount"] = amount.ToString(System.Globalization.CultureInfo.InvariantCulture), ["recurringId"] = recurringId.ToString()
        });
}
