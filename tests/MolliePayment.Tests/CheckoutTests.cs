using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

[Collection("shop")]
public class CheckoutTests
{
    [Fact]
    public async Task Order_created_before_payment_is_paid_through_the_hosted_page()
    {
        await using var shop = await Shop.StartAsync(settings: new() { ["PaymentFlowId"] = "10", ["CreateOrderModeId"] = "0" });

        await shop.Browser.GetAsync("/checkout");
        await shop.Browser.PostAsync("/checkout", new Dictionary<string, string> { ["nextstep"] = "confirm" });
        Assert.StartsWith(Shop.Mollie, shop.Browser.Current.ToString());
        var paymentId = shop.Browser.PaymentId;

        var page = await shop.Browser.PayAsync();

        var order = (await shop.Get<IOrderService>().SearchOrdersAsync()).Single();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(paymentId, order.AuthorizationTransactionId);
        Assert.Contains($"/checkout/completed/{order.Id}", shop.Browser.Current.ToString());
    }
}
