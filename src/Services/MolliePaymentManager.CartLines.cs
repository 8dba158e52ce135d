/*
 * Turns a shopping cart into Mollie payment lines. Amounts are collected in the primary store
 * currency from nop's cart, tax and total services. Each amount is then converted into the payment
 * currency and rounded by the local Round helper before it becomes a line. Lines are added in a
 * fixed order: products, a surcharge for any gap between the undiscounted subtotal and the product
 * lines, subtotal discount, shipping, payment fee, order total discount, gift cards and reward
 * points. Finally AppendBalanceLine receives the list together with the requested amount.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        #region Cart

        public async Task<List<MollieLine>> GetMolliePaymentLinesAsync(Currency currency, IList<ShoppingCartItem> cart, Customer customer, decimal amount)
        {
            var lines = new List<MollieLine>();
            var currencyCode = currency.CurrencyCode;
            var language = await _workContext.GetWorkingLanguageAsync();
            var productsTotal = 0.0M;
            //an amount in the primary store currency, converted into the payment currency and rounded to its decimals
            async Task<decimal> Round(decimal price) => await _priceCalculationService.RoundPriceAsync(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency), currency);

            #region products

            //products
            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                // A product that no longer exists gets no line and adds nothing to productsTotal.
                if (product is null) continue;
                // GetSubTotalAsync(item, true) gives the item's discounted subtotal for all its
                // units, which is then split into prices with and without tax.
                var subTotalWithDiscountBase = (await _shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
                var priceIncludingTax = (await _taxService.GetProductPriceAsync(product, subTotalWithDiscountBase, true, customer)).price;
                var priceExcludingTax = (await _taxService.GetProductPriceAsync(product, subTotalWithDiscountBase, false, customer)).price;
                var localizedName = await _localizationService.GetLocalizedAsync(product, x => x.Name, language?.Id ?? 0);
                // Downloadable products become digital lines and all other products become
                // physical lines; the SKU is passed along.
                lines.Add(CreateLine(product.IsDownload ? MollieLineType.DigitalProduct : MollieLineType.PhysicalProduct, localizedName, item.Quantity, await Round(priceIncludingTax), await Round(priceExcludingTax), currencyCode, product.Sku));

                // productsTotal keeps the unconverted price including tax, so it can be compared
                // with the cart subtotals, which are also in the primary currency.
                productsTotal += priceIncludingTax;
            }

            #endregion

            var cartDiscounts = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);

            var remainingProductDiscount = cartDiscounts.subTotalWithoutDiscountInclTax - productsTotal;
            // Example: a subTotalWithoutDiscountInclTax of 100.00 and product lines summing to
            // 95.00 give 5.00, which is added as one positive Surcharge line. Gaps of half a cent
            // or less are ignored.
            if (remainingProductDiscount > 0.005M)
            {
                // The part without tax is clamped at zero and capped at the gap including tax, so
                // it is never negative and never larger than that gap.
                var remainingAmountExcludingTax = Math.Max(0.0M, cartDiscounts.subTotalWithoutDiscountExclTax - (cartDiscounts.subTotalWithoutDiscountInclTax - remainingProductDiscount));
                lines.Add(CreateLine(MollieLineType.Surcharge, "Remaining product discount", 1, await Round(remainingProductDiscount), await Round(Math.Min(remainingAmountExcludingTax, remainingProductDiscount)), currencyCode));
            }

            #region Subtotal discount

            // Discount lines carry negative amounts.
            if (cartDiscounts.discountAmountInclTax > 0.0M)
                lines.Add(CreateLine(MollieLineType.Discount, "Subtotal discount", 1, -await Round(cartDiscounts.discountAmountInclTax), -await Round(cartDiscounts.discountAmountExclTax), currencyCode));

            #endregion

            var (shippingTotalInclTax, shippingTotalExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
            #region Shipping

            // Free or unknown shipping gets no line. A missing total without tax falls back to the
            // total with tax.
            if (shippingTotalInclTax.HasValue && shippingTotalInclTax.Value > 0.0M)
                lines.Add(CreateLine(MollieLineType.ShippingFee, "Shipping cost", 1, await Round(shippingTotalInclTax.Value), await Round(shippingTotalExclTax.HasValue ? shippingTotalExclTax.Value : shippingTotalInclTax.Value), currencyCode));

            #endregion

            #region Additional handling fee

            // The fee configured for this plug-in's system name is split into amounts with and
            // without tax, in the same way as product prices.
            var additionalHandlingFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);
            if (additionalHandlingFee > 0.0M)
            {
                var priceIncludingTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFee, true, customer)).price;
                var priceExcludingTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFee, false, customer)).price;
                lines.Add(CreateLine(MollieLineType.Surcharge, "Additional handling fee", 1, await Round(priceIncludingTax), await Round(priceExcludingTax), currencyCode));
            }

            #endregion

            #region Cart total (cart + shipping + fee)

            // The order total discount and the reward points are sent with equal amounts with and
            // without tax, because no tax split is taken for them.
            var cartTotal = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);

            //order total discount
            if (cartTotal.discountAmount > 0.0M)
                lines.Add(CreateLine(MollieLineType.Discount, "Order total discount", 1, -await Round(cartTotal.discountAmount), -await Round(cartTotal.discountAmount), currencyCode));

            //other payment methods
            var appliedGiftCards = cartTotal.appliedGiftCards ?? new List<AppliedGiftCard>();
            // A null gift-card list counts as empty, and only cards with a positive usable amount
            // get a line.
            foreach (var appliedGiftCard in appliedGiftCards)
            {
                if (appliedGiftCard.AmountCanBeUsed > 0.0M)
                    lines.Add(CreateLine(MollieLineType.GiftCard, "Gift Card", 1, -await Round(appliedGiftCard.AmountCanBeUsed), -await Round(appliedGiftCard.AmountCanBeUsed), currencyCode));
            }

            if (cartTotal.redeemedRewardPointsAmount > 0.0M)
                lines.Add(CreateLine(MollieLineType.StoreCredit, "Reward points", 1, -await Round(cartTotal.redeemedRewardPointsAmount), -await Round(cartTotal.redeemedRewardPointsAmount), currencyCode));


            // AppendBalanceLine is called last, after every other line exists, and receives the
            // requested amount.
            AppendBalanceLine(lines, amount, currencyCode);

            return lines;

            #endregion
        }

        #endregion
    }
}
