/*
 * Runs whole checkouts against the shop and the Mollie pages at Shop.Mollie. Each test starts a
 * shop with a payment flow and an order mode. It then starts a payment through the checkout, the
 * Start link or an order's repost, and pays, fails or cancels it at Mollie. Finally it checks the
 * resulting page and the order's payment status, transaction id, notes and cart. Steps.Hosted and
 * Steps.Direct supply the settings, and Steps.PaymentAsync reads a payment back as JSON.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

[Collection("shop")]
public class CheckoutTests
{
    [Fact]
    public async Task Order_created_before_payment_is_paid_through_the_hosted_page()
    {
        // Flow 10 with order mode 0 creates the order at confirmation, so the payment's
        // description names it: Order 1.
        await using var shop = await Shop.StartAsync(settings: new() { ["PaymentFlowId"] = "10", ["CreateOrderModeId"] = "0" });

        await shop.Browser.GetAsync("/checkout");
        await shop.Browser.PostAsync("/checkout", new Dictionary<string, string> { ["nextstep"] = "confirm" });
        Assert.StartsWith(Shop.Mollie, shop.Browser.Current.ToString());
        var paymentId = shop.Browser.PaymentId;
        Assert.Equal("Order 1", (await Steps.PaymentAsync(paymentId))["description"].ToString());

        // Paying marks the order paid and stores the payment id as its authorization transaction
        // id. The browser then lands on the completed page.
        var page = await shop.Browser.PayAsync();

        var order = (await shop.Get<IOrderService>().SearchOrdersAsync()).Single();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(paymentId, order.AuthorizationTransactionId);
        Assert.Contains($"/checkout/completed/{order.Id}", shop.Browser.Current.ToString());
    }

    [Fact]
    public async Task Payment_started_by_ajax_in_direct_checkout_creates_the_paid_order_from_the_webhook()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Direct);

        // The ajax start answers with JSON whose redirectUrl leads to Mollie, and no order exists
        // yet.
        var answer = JsonNode.Parse(await shop.Browser.PostAsync("/Plugins/MolliePayment/Start", Steps.Ideal, ajax: true));
        await shop.Browser.GetAsync(answer["redirectUrl"].ToString());
        var paymentId = shop.Browser.PaymentId;
        Assert.Null(await shop.LastOrderAsync());

        // The payment's webhook creates the paid order, records the method and empties the cart.
        await Steps.PayAtMollieAsync(paymentId);

        var order = await shop.LastOrderAsync();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(paymentId, order.AuthorizationTransactionId);
        Assert.Equal("iDEAL", HostController.Values(order)["Paid with"]);
        var payment = await Steps.PaymentAsync(paymentId);
        Assert.Equal("ideal", payment["method"].ToString());
        var customer = await shop.Get<ICustomerService>().GetCustomerByIdAsync(order.CustomerId);
        Assert.Empty(await shop.Get<IShoppingCartService>().GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, order.StoreId));

        // the way back from Mollie's page finds the order the webhook created
        await shop.Browser.GetAsync(payment["redirectUrl"].ToString());
        // The return visit must not create a second order.
        Assert.Equal($"/checkout/completed/{order.Id}", shop.Browser.Current.AbsolutePath);
        Assert.Single(await shop.Get<IOrderService>().SearchOrdersAsync());
    }

    [Fact]
    public async Task Canceling_at_Mollie_keeps_an_order_created_before_payment_pending()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.ConfirmAsync();
        var paymentId = shop.Browser.PaymentId;

        // Canceling keeps the order pending and links to its details. It also adds a note with the
        // payment id and the canceled status.
        var page = await shop.Browser.PayAsync("cancel");

        Assert.Contains("The payment was canceled. Your order is kept", page);
        Assert.Contains($"/orderdetails/{order.Id}", page);
        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(order.Id)).PaymentStatus);
        Assert.Contains($"payment {paymentId}, status canceled", (await shop.NotesAsync(order.Id)).Last());
    }

    [Fact]
    public async Task Canceling_a_payment_started_by_the_plain_link_goes_back_to_checkout_without_an_order()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Direct);
        // A plain GET to Start with a method and an issuer creates no order before payment.
        await shop.Browser.GetAsync("/Plugins/MolliePayment/Start?method=ideal&issuer=ideal_ABNANL2A");
        Assert.StartsWith(Shop.Mollie, shop.Browser.Current.ToString());

        var page = await shop.Browser.PayAsync("cancel");

        // The cancel leads back to checkout, and still no order exists.
        Assert.Equal("/checkout", shop.Browser.Current.AbsolutePath);
        Assert.Contains("The payment was canceled. You can choose another payment method.", page);
        Assert.Null(await shop.LastOrderAsync());
    }

    [Fact]
    public async Task An_unpaid_order_resumes_its_open_payment_and_after_a_failure_is_paid_with_a_new_one()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.ConfirmAsync();
        var first = shop.Browser.PaymentId;
        var details = $"{shop.Url}/orderdetails/{order.Id}";
        var repost = new Dictionary<string, string> { ["repost"] = "repost" };

        // A repost from the order details while the first payment is open reuses that payment.
        await shop.Browser.PostAsync(details, repost);
        Assert.Equal(first, shop.Browser.PaymentId);

        // After the failure, the details page offers to complete the payment. A repost then starts
        // a new tr_ payment, which becomes the order's transaction id once paid.
        Assert.Contains("The payment failed.", await shop.Browser.PayAsync("fail"));
        Assert.Contains("Complete payment", await shop.Browser.GetAsync(details));
        await shop.Browser.PostAsync(details, repost);
        var second = shop.Browser.PaymentId;
        Assert.StartsWith("tr_", second);
        Assert.NotEqual(first, second);
        await shop.Browser.PayAsync();

        order = await shop.OrderAsync(order.Id);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(second, order.AuthorizationTransactionId);

        // an order that isn't the customer's: the host's challenge leads to its home page
        await shop.Browser.GetAsync("/Plugins/MolliePayment/Redirect?orderId=9999");
        Assert.Equal(("/", System.Net.HttpStatusCode.OK), (shop.Browser.Current.AbsolutePath, shop.Browser.Status));
    }

    [Fact]
    public async Task A_cart_changed_after_the_payment_started_places_no_order_for_another_amount()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Direct);
        await shop.Browser.GetAsync("/Plugins/MolliePayment/Start?method=ideal&issuer=ideal_ABNANL2A");
        var paymentId = shop.Browser.PaymentId;
        // Adding three more of product 2 after the start changes the cart total.
        await shop.Browser.PostAsync($"{shop.Url}/addtocart", new Dictionary<string, string> { ["productId"] = "2", ["quantity"] = "3" });

        // Mollie still marks the payment paid, but the shop places no order because the cart no
        // longer matches.
        var page = await shop.Browser.PostAsync($"{Shop.Mollie}/checkout/{paymentId}", Steps.PayForm("pay"));

        Assert.Contains("The shopping cart changed after the payment was started", page);
        Assert.Equal("paid", (await Steps.PaymentAsync(paymentId))["status"].ToString());
        Assert.Null(await shop.LastOrderAsync());
    }

    [Fact]
    public async Task Confirming_an_after_payment_checkout_without_a_payment_places_no_order()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Direct);

        // Confirming in a flow that creates orders after payment, with no payment made, reports
        // that the payment wasn't completed.
        var page = await shop.Browser.PostAsync("/checkout", new Dictionary<string, string> { ["nextstep"] = "confirm", ["MolliePayment_Method"] = "ideal" });

        Assert.Contains("The payment was not completed.", page);
        Assert.Null(await shop.LastOrderAsync());
    }

    [Fact]
    public async Task Return_links_that_match_no_payment_of_theirs_show_the_invalid_link_page()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Direct);
        await shop.Browser.GetAsync("/Plugins/MolliePayment/Start?method=ideal&issuer=ideal_ABNANL2A");
        var paymentId = shop.Browser.PaymentId;
        var returnUrl = (await Steps.PaymentAsync(paymentId))["redirectUrl"].ToString();
        // Swaps the order guid in the payment's real return link for another one.
        string WithOrderGuid(Guid guid) => Regex.Replace(returnUrl, "orderGuid=[^&]+", $"orderGuid={guid}");

        // An unknown guid gives the invalid-link page.
        var unknown = await shop.Browser.GetAsync(WithOrderGuid(Guid.NewGuid()));
        Assert.Contains("This payment link is not valid.", unknown);
        Assert.Contains("Continue shopping", unknown);

        // the customer's pending payment filed under another order guid than the payment's own
        var other = Guid.NewGuid();
        var customer = await shop.Get<ICustomerService>().GetCustomerByIdAsync(1);
        // The value is stored as guid|paymentId for store 1. The link names that guid, but the
        // payment belongs to another, so the link is still refused.
        await shop.Get<IGenericAttributeService>().SaveAttributeAsync(customer, "MolliePayment.PaymentId", $"{other}|{paymentId}", 1);
        Assert.Contains("This payment link is not valid.", await shop.Browser.GetAsync(WithOrderGuid(other)));
        Assert.Null(await shop.LastOrderAsync());
    }

    [Fact]
    public async Task Canceling_after_the_payment_was_paid_leads_to_the_completed_order()
    {
        await using var shop = await Shop.StartAsync(settings: Steps.Hosted);
        var order = await shop.PaidOrderAsync();

        // Following the cancel link of an already paid payment leads to the completed order, which
        // stays paid.
        await shop.Browser.GetAsync((await Steps.PaymentAsync(order.AuthorizationTransactionId))["cancelUrl"].ToString());

        Assert.Equal($"/checkout/completed/{order.Id}", shop.Browser.Current.AbsolutePath);
        Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(order.Id)).PaymentStatus);
    }
}
