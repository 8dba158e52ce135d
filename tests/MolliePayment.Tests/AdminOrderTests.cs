/*
 * Exercises the plugin's admin order actions end to end: each test starts a shop with given plugin
 * settings, pays an order, triggers an admin action on it and then checks both the stored order
 * and the payment as read back from Mollie. `Shop` runs the store, places paid orders, posts admin
 * actions (returning the resulting page) and reloads orders, notes and services. `Steps` supplies
 * settings presets and reads or writes Mollie resources directly. Some tests change the payment at
 * Mollie behind the store's back, to check that the plugin trusts Mollie's state over the order's.
 */
using System.Globalization;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

/// <summary>
/// xUnit never runs tests of the same collection in parallel, so these tests do not overlap with
/// each other.
/// </summary>
[Collection("shop")]
public class AdminOrderTests
{
    /// <summary>
    /// Two decimals with the invariant culture give the form Mollie uses for amount values, e.g.
    /// 12.5m gives "12.50" under any thread culture.
    /// </summary>
    private static string Eur(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    [Fact]
    public async Task Capturing_an_authorized_payment_makes_the_order_paid_here_and_at_Mollie()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.HostedManualCapture);
        var order = await shop.PaidOrderAsync();
        // With manual capture the payment is only authorized at checkout, which is what makes the
        // later capture possible.
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.StartsWith("Card Visa ···· 1111 (credit card", HostController.Values(order)["Paid with"]);

        await shop.AdminAsync(order.Id, "capture");

        order = await shop.OrderAsync(order.Id);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.StartsWith("cpt_", order.CaptureTransactionId);
        // The capture must also show at Mollie: the payment found under the authorization id must
        // report the paid status.
        Assert.Equal("paid", (await Steps.PaymentAsync(order.AuthorizationTransactionId))["status"].ToString());
    }

    [Fact]
    public async Task A_full_refund_refunds_the_whole_payment_at_Mollie()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.PaidOrderAsync();

        await shop.AdminAsync(order.Id, "refund");

        order = await shop.OrderAsync(order.Id);
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
        Assert.Equal(order.OrderTotal, order.RefundedAmount);
        // Mollie's refunded amount must equal the whole order total, compared as its two-decimal
        // string.
        Assert.Equal(Eur(order.OrderTotal), (await Steps.PaymentAsync(order.AuthorizationTransactionId))["amountRefunded"]["value"].ToString());
    }

    [Fact]
    public async Task A_partial_refund_is_registered_and_one_over_what_remains_at_Mollie_is_refused()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.PaidOrderAsync();
        var paymentId = order.AuthorizationTransactionId;

        await shop.AdminAsync(order.Id, "partial", 5m);

        order = await shop.OrderAsync(order.Id);
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Equal(5m, order.RefundedAmount);
        Assert.Equal("5.00", (await Steps.PaymentAsync(paymentId))["amountRefunded"]["value"].ToString());

        // a refund made at Mollie that the store has not heard of yet leaves less there than the store thinks
        await Steps.MollieAsync($"payments/{paymentId}/refunds", new { amount = new { value = "10.00", currency = "EUR" } });
        // The store still believes total minus 5 is left, but Mollie now holds only total minus
        // 15. For a 40.00 total the store asks for 35.00 while Mollie has 25.00 left, so Mollie
        // must refuse.
        var page = await shop.AdminAsync(order.Id, "partial", order.OrderTotal - 5m);

        Assert.Contains("Error: The amount must be between 0 and the remaining", page);
        order = await shop.OrderAsync(order.Id);
        // A refused refund must leave the stored refunded amount and payment status unchanged.
        Assert.Equal(5m, order.RefundedAmount);
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        // 5 from the store plus 10 made directly at Mollie gives 15.00, which shows the refused
        // refund added nothing at Mollie.
        Assert.Equal("15.00", (await Steps.PaymentAsync(paymentId))["amountRefunded"]["value"].ToString());
    }

    [Fact]
    public async Task Voiding_an_authorized_payment_releases_it_at_Mollie()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.HostedManualCapture);
        var order = await shop.PaidOrderAsync();

        await shop.AdminAsync(order.Id, "void");

        Assert.Equal(PaymentStatus.Voided, (await shop.OrderAsync(order.Id)).PaymentStatus);
        Assert.Equal("canceled", (await Steps.PaymentAsync(order.AuthorizationTransactionId))["status"].ToString());
    }

    [Fact]
    public async Task Voiding_a_payment_already_captured_at_Mollie_is_refused_and_leaves_the_order_as_it_was()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.HostedManualCapture);
        var order = await shop.PaidOrderAsync();
        // Capturing directly at Mollie leaves the order still marked Authorized, so the store
        // would allow a void that Mollie can no longer perform.
        await Steps.MollieAsync($"payments/{order.AuthorizationTransactionId}/captures", new { });

        var page = await shop.AdminAsync(order.Id, "void");

        Assert.Contains("Error: Mollie payment could not be cancelled or released", page);
        Assert.Equal(PaymentStatus.Authorized, (await shop.OrderAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task A_subscription_of_the_second_store_is_charged_on_its_mandate_from_the_first_store_until_it_is_canceled()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        // The same server under another host name serves the second store, which the later StoreId
        // assertion of 2 confirms.
        var secondStore = new Browser(shop.Url.Replace("127.0.0.1", "localhost"));
        // The cart is emptied first so that only the product added next is ordered.
        await secondStore.PostAsync("/removefromcart", []);
        await secondStore.PostAsync("/addtocart", new Dictionary<string, string> { ["productId"] = "3" });
        await secondStore.PostAsync("/checkout", new Dictionary<string, string> { ["nextstep"] = "confirm" });
        await secondStore.PayAsync();

        var first = await shop.LastOrderAsync();
        Assert.Equal((2, PaymentStatus.Paid), (first.StoreId, first.PaymentStatus));
        var payment = await Steps.PaymentAsync(first.AuthorizationTransactionId);
        Assert.Equal("first", payment["sequenceType"].ToString());
        Assert.StartsWith("cst_", payment["customerId"].ToString());
        Assert.StartsWith("mdt_", first.SubscriptionTransactionId);
        Assert.Equal(payment["mandateId"].ToString(), first.SubscriptionTransactionId);
        // Single also asserts that the first order created exactly one recurring payment.
        var recurring = (await shop.Get<IOrderService>().SearchRecurringPaymentsAsync(first.Id)).Single();

        await shop.AdminAsync(first.Id, "next", recurringId: recurring.Id);

        var next = await shop.LastOrderAsync();
        Assert.NotEqual(first.Id, next.Id);
        Assert.Equal(PaymentStatus.Paid, next.PaymentStatus);
        var charge = await Steps.PaymentAsync(next.AuthorizationTransactionId);
        Assert.Equal("recurring", charge["sequenceType"].ToString());
        Assert.Equal(first.SubscriptionTransactionId, charge["mandateId"].ToString());
        // A recurring charge has no checkout link, so it is taken on the mandate without the
        // customer visiting Mollie.
        Assert.Null(charge["_links"]["checkout"]);

        // A wrong API key makes the cancel fail at Mollie, and the recurring payment must then
        // stay active. Calling ConfigureAsync with no values afterwards restores the working
        // settings.
        await shop.ConfigureAsync(new() { ["ApiKey"] = "test-mistyped" });
        Assert.Contains("Error: ", await shop.AdminAsync(first.Id, "cancel", recurringId: recurring.Id));
        Assert.True((await shop.Get<IOrderService>().SearchRecurringPaymentsAsync(first.Id)).Single().IsActive);
        await shop.ConfigureAsync();

        await shop.AdminAsync(first.Id, "cancel", recurringId: recurring.Id);

        // A successful cancel removes the customer's mandate at Mollie, leaving no mandates.
        Assert.Equal(0, (int)(await Steps.MollieAsync($"customers/{payment["customerId"]}/mandates"))["count"]);
        Assert.Contains(await shop.NotesAsync(first.Id), n => n.StartsWith($"Cancelled subscription {first.SubscriptionTransactionId}"));
        // After cancelling, a further charge must fail, and no new order may appear: the last
        // order is still the one from the earlier charge.
        Assert.Contains("Error: ", await shop.AdminAsync(first.Id, "next", recurringId: recurring.Id));
        Assert.Equal(next.Id, (await shop.LastOrderAsync()).Id);
    }
}
