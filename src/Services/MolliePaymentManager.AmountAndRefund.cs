/*
 * Checks the amount Mollie reports against the local order, and copies refunds made in Mollie onto
 * the order. CheckAmountAsync converts the order total into the payment currency through
 * GetCurrencyAmountFromOrderAsync. It tolerates gaps under a cent and throws NopException on
 * anything larger, so a caller stops before it changes order state. RefundAsync turns Mollie's
 * refunded total into a delta against order.RefundedAmount and records only that delta offline. It
 * does nothing while the refund-in-progress cache flag for the order is set.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    /// <summary>
    /// Represents logic of the Mollie Payments
    /// </summary>
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        /// <summary>
        /// Outcomes in the same currency: a gap of 0.004 passes with at most a debug log, a gap of
        /// 0.007 passes with an order note, and a gap of 0.02 writes a note and throws. When the
        /// currencies differ, the size of the gap does not matter and the method always throws.
        /// </summary>
        public async Task CheckAmountAsync(Domain.Api.MolliePayment payment, Order order, MolliePaymentSettings settings)
        {
            // Without an amount from Mollie there is nothing to compare, so the check passes
            // silently.
            if (payment.Amount == null)
            {
                return;
            }

            var amountCheck = new StringBuilder();
            amountCheck.AppendLine("Amount check (order vs. mollie)");
            amountCheck.AppendLine($"    order amount={order.OrderTotal} {order.CustomerCurrencyCode}; currencyRate={order.CurrencyRate}; currencyEnabled={settings.SupportMultiCurrency}");

            (decimal currencyAmount, Currency currency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);

            var paymentAmount = payment.Amount.ToDecimal();
            amountCheck.AppendLine($"    calculated amount={currencyAmount} {currency.CurrencyCode}; mollie returned order amount={payment.Amount}");

            // Currency codes are compared case-insensitively, and a mismatch rules out both
            // tolerance branches below.
            var sameCurrency = string.Equals(currency.CurrencyCode, payment.Amount.Currency, StringComparison.OrdinalIgnoreCase);
            var discrepancy = Math.Abs(paymentAmount - currencyAmount);

            if (sameCurrency && (discrepancy < 0.005M))
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync(amountCheck.ToString());
                }
                return;
            }

            if (sameCurrency && (discrepancy < 0.01M))
            {
                var discrepancyMsg = $"Difference between mollie amount {paymentAmount} and calculated Amount {currencyAmount}, order {order.Id}, is less than 0.01.";
                await SaveOrderNoteAsync(order, discrepancyMsg, true);
                return;
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync(amountCheck.ToString());
            }

            var errorStr = new StringBuilder();
            errorStr.AppendLine($"Difference between mollie amount {payment.Amount} and calculated Amount {FormatAmount(currencyAmount)} {currency.CurrencyCode}, order {order.Id}, is too large.");

            if (settings.SupportMultiCurrency)
            {
                errorStr.AppendLine($"    order currencyRate={order.CurrencyRate}; currency rate={currency.Rate}.");
            }

            // The note is saved before the throw, so the mismatch stays visible on the order even
            // though the exception aborts the caller.
            await SaveOrderNoteAsync(order, errorStr.ToString(), true);
            throw new NopException(errorStr.ToString());
        }

        /// <summary>
        /// Refunds Mollie an order or an order line if applicable.
        /// </summary>
        /// <param name="payment">The instance of payment.</param>
        /// <param name="order">The instance of order.</param>
        /// <param name="settings">A settings of MolliePaymentPlugin.</param>
        public async Task RefundAsync(Domain.Api.MolliePayment payment, Order order, MolliePaymentSettings settings)
        {
            // AmountRefunded is treated as Mollie's running total for the payment, not as the
            // latest single refund; a missing value counts as zero.
            var refunded = payment.AmountRefunded?.ToDecimal() ?? decimal.Zero;

            if (refunded <= 0)
            {
                return;
            }

            // RefundAsync(RefundPaymentRequest) sets this flag before it creates a refund through
            // the API, so this path returns early instead of booking the same refund a second
            // time.
            var key = new CacheKey(string.Format(MollieDefaults.RefundInProgressCacheKey, order.Id));
            var inProgress = await _staticCacheManager.GetAsync<bool>(key, () => false);

            if (inProgress)
            {
                return;
            }

            // The order is reloaded so that RefundedAmount includes refunds recorded since the
            // caller loaded its copy.
            order = await _orderService.GetOrderByIdAsync(order.Id);

            var amount = refunded;

            if (settings.SupportMultiCurrency && order.CurrencyRate > decimal.Zero)
            {
                var mollieRefunded = payment.AmountRefunded;
                var isRefundCurrencyOrderCurrency = string.Equals(order.CustomerCurrencyCode, mollieRefunded?.Currency, StringComparison.OrdinalIgnoreCase);

                // Only a refund in the customer's currency is divided by CurrencyRate, which
                // brings it back to the units of OrderTotal; for example, 22.00 at a rate of 1.10
                // becomes 20.00.
                if (isRefundCurrencyOrderCurrency)
                {
                    amount = refunded / order.CurrencyRate;
                }
            }

            amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);

            // Example: Mollie reports 30.00 refunded and the order already holds 10.00, so delta
            // is 20.00. A delta under 0.01 means the refund is already recorded.
            var delta = amount - order.RefundedAmount;
            if (delta < 0.01M)
            {
                return;
            }

            // It counts as a full refund when the amount is within a cent of OrderTotal.
            // Otherwise, or when a full offline refund is not allowed, only the delta is refunded
            // as a partial refund.
            var isFullRefund = Math.Abs(order.OrderTotal - amount) < 0.01M;

            if (isFullRefund && _orderProcessingService.CanRefundOffline(order))
            {
                await _orderProcessingService.RefundOfflineAsync(order);
                await SaveOrderNoteAsync(order, $"Mollie payment {payment.Id} is in status 'refunded' for a total amount of {payment.AmountRefunded}");
            }
            else if (_orderProcessingService.CanPartiallyRefundOffline(order, delta))
            {
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, delta);
                await SaveOrderNoteAsync(order, $"Mollie payment {payment.Id} is in status 'refunded'. Refunded amount of {payment.AmountRefunded}, {FormatAmount(delta)} refunded to customer.");
            }
            else
            {
                // When neither offline refund is allowed, the payment state is left as it is and
                // only a note records Mollie's amount.
                await SaveOrderNoteAsync(order, $"Mollie payment {payment.Id} is in status 'refunded'. Refunded amount of {payment.AmountRefunded} registered. Set payment state as {order.PaymentStatus}", true);
            }
        }
    }
}
