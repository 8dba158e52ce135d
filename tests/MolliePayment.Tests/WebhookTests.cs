/*
 * End-to-end webhook tests across a store host and the Mollie server. Orders are confirmed in the
 * hosted flow, and outcomes are chosen on Mollie's page without returning to the store, so order
 * state changes only through the webhook. They check a paid card payment and its details, a
 * repeated refund notification, an amount mismatch, a released authorization and ids the store
 * does not know.
 */
using System.Net;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

[Collection("shop")]
public class WebhookTests
{
    [Fact]
    public async Task The_webhook_marks_a_card_payment_paid_with_its_details_and_registers_a_dashboard_refund_once()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.ConfirmAsync();
        var paymentId = shop.Browser.PaymentId;

        // The browser never returns to the store, so the paid status checked below comes from
        // Mollie's webhook call alone.
        await Steps.PayAtMollieAsync(paymentId);

        order = await shop.OrderAsync(order.Id);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(paymentId, order.CaptureTransactionId);
        Assert.StartsWith("Card Visa ···· 1111 (credit card", HostController.Values(order)["Paid with"]);

        // Refunding 5.00 in Mollie's dashboard already updates the order. A second webhook for the
        // same refund must leave it at 5 and partially refunded, not double it.
        await Steps.Http.PostAsync($"{Shop.Mollie}/dashboard/{paymentId}/refund", new FormUrlEncodedContent(new Dictionary<string, string> { ["amount"] = "5.00" }));
        Assert.Equal(5m, (await shop.OrderAsync(order.Id)).RefundedAmount);
        await shop.WebhookAsync(paymentId); // Mollie calls again for the same refund

        order = await shop.OrderAsync(order.Id);
        Assert.Equal(5m, order.RefundedAmount);
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
    }

    [Fact]
    public async Task A_paid_amount_other_than_the_order_total_is_noted_as_an_error_and_not_marked_paid()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.ConfirmAsync();
        // Raising the order total by 1 after the payment was created makes the paid amount differ
        // from it. The order stays pending with an error note.
        order.OrderTotal += 1;
        await shop.Get<IOrderService>().UpdateOrderAsync(order);

        await Steps.PayAtMollieAsync(shop.Browser.PaymentId);

        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(order.Id)).PaymentStatus);
        Assert.Contains(await shop.NotesAsync(order.Id), n => n.StartsWith("Difference between mollie amount") && n.Contains("is too large"));
    }

    [Fact]
    public async Task An_authorization_released_at_Mollie_voids_the_authorized_order()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.HostedManualCapture);
        var order = await shop.PaidOrderAsync();
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        // A non-null body makes MollieAsync POST, releasing the authorization at Mollie; the
        // webhook then voids the order.
        await Steps.MollieAsync($"payments/{order.AuthorizationTransactionId}/release-authorization", new { });
        await shop.WebhookAsync(order.AuthorizationTransactionId);

        Assert.Equal(PaymentStatus.Voided, (await shop.OrderAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task The_webhook_answers_200_and_changes_nothing_for_ids_of_no_known_Mollie_payment()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.ConfirmAsync();
        var notes = await shop.NotesAsync(order.Id);

        // An empty id, a refund id and an unknown payment id each get 200, and the order's status
        // and notes stay as they were.
        foreach (var id in new[] { "", "re_foreign123", "tr_unknown123" })
            Assert.Equal(HttpStatusCode.OK, (await shop.WebhookAsync(id)).StatusCode);

        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(order.Id)).PaymentStatus);
        Assert.Equal(notes, await shop.NotesAsync(order.Id));
    }
}
