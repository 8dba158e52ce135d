/*
 * Builds the itemised line list sent with a payment for an existing order. Product lines for each
 * order item come first. Optional lines follow for any gap between item prices and the subtotal,
 * subtotal discount, shipping, payment method fee, order discount, each used gift card and
 * redeemed reward points. Every price passes through ConvertPrice with the single rate from
 * GetCurrencyRate, and AppendBalanceLine gets the finished list last.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Infrastructure.Cache;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Payments.MolliePayment.Services;

/// <summary>
/// Represents a plugin manager implementation
/// </summary>
public partial class MolliePaymentManager : IMolliePaymentManager
{
    public async Task<List<MollieLine>> GetLinesAsync(Order order, Currency currency, decimal amount, bool supportMultiCurrency)
    {
        var lines = new List<MollieLine>();
        var currencyCode = currency.CurrencyCode;
        var rate = GetCurrencyRate(order, currency, supportMultiCurrency);
        var productsTotal = 0.0m;

        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            var productName = product != null
                ? await _localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId)
                : $"Unknown ({item.ProductId}";

            // Downloadable products become digital lines; anything else is sent as physical,
            // including an item whose product is null, which also gets a null SKU.
            lines.Add(CreateLine(product is { IsDownload: true } ? MollieLineType.DigitalProduct : MollieLineType.PhysicalProduct, productName, item.Quantity,
                ConvertPrice(item.PriceInclTax, rate),
                ConvertPrice(item.PriceExclTax, rate),
                currencyCode, product?.Sku));

            // Summed before conversion, so it is compared below with the unconverted subtotal.
            productsTotal += item.PriceInclTax;
        }

        var subTotalIncl = order.OrderSubtotalInclTax - productsTotal;
        // The half-cent threshold keeps rounding noise from adding a line: a subtotal of 100.00
        // against items summing 99.99 leaves 0.01 and adds an Unlisted costs fee, while a gap of
        // 0.004 adds nothing.
        if (subTotalIncl > 0.005m)
        {
            var totalVat = lines.Sum(l => (l.TotalAmount.ToDecimal() - l.VatAmount.ToDecimal()));
            // The fifth argument is the converted subtotal excluding tax minus the sum of
            // TotalAmount less VatAmount over the lines so far, floored at zero.
            var subTotalVat = Math.Max(0.0m, ConvertPrice(order.OrderSubtotalExclTax, rate) - totalVat);
            lines.Add(CreateLine(MollieLineType.Fee, "Unlisted costs", 1, ConvertPrice(subTotalIncl, rate), subTotalVat, currencyCode));
        }

        // Reductions are passed as negated converted values so they lower the total.
        if (order.OrderSubTotalDiscountInclTax > 0)
            lines.Add(CreateLine(MollieLineType.Discount, "Discount", 1, -ConvertPrice(order.OrderSubTotalDiscountInclTax, rate), -ConvertPrice(order.OrderSubTotalDiscountExclTax, rate), currencyCode));

        if (order.OrderShippingInclTax > 0)
            lines.Add(CreateLine(MollieLineType.ShippingFee, string.IsNullOrWhiteSpace(order.ShippingMethod) ? "Shipping" : order.ShippingMethod, 1,
            ConvertPrice(order.OrderShippingInclTax, rate),
            ConvertPrice(order.OrderShippingExclTax, rate),
            currencyCode));

        if (order.PaymentMethodAdditionalFeeInclTax > 0)
            lines.Add(CreateLine(MollieLineType.Fee, "Payment method costs", 1, ConvertPrice(order.PaymentMethodAdditionalFeeInclTax, rate), ConvertPrice(order.PaymentMethodAdditionalFeeExclTax, rate), currencyCode));

        // OrderDiscount fills both price arguments here, as gift card and reward point values do
        // below.
        if (order.OrderDiscount > 0)
            lines.Add(CreateLine(MollieLineType.Discount, "Order discount", 1, -ConvertPrice(order.OrderDiscount, rate), -ConvertPrice(order.OrderDiscount, rate), currencyCode));

        foreach (var gc in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
            if(gc.UsedValue > 0)
                lines.Add(CreateLine(MollieLineType.GiftCard, "Gift card", 1, -ConvertPrice(gc.UsedValue, rate), -ConvertPrice(gc.UsedValue, rate), currencyCode));

        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            var rp = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (rp is { UsedAmount: > 0 })
                lines.Add(CreateLine(MollieLineType.StoreCredit, "Reward Points", 1, -ConvertPrice(rp.UsedAmount, rate), -ConvertPrice(rp.UsedAmount, rate), currencyCode));
        }

        // Called last, so it sees every line added above along with the target amount.
        AppendBalanceLine(lines, amount, currencyCode);

        return lines;
    }
}
