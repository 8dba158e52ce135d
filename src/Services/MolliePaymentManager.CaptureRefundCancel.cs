/*
 * Captures, refunds and cancels recurring payments for orders paid through Mollie. Capture and
 * refund read the Mollie payment id stored on the order, convert the amount into the payment
 * currency and call the API client. Failures inside the call come back as errors on the nop result
 * instead of propagating. The refund path also sets a short-lived cache flag, which the
 * webhook-side RefundAsync(payment, order, settings) reads, so a refund started here is not booked
 * again when Mollie reports it. Cancellation revokes the mandate saved in the order's
 * SubscriptionTransactionId.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        #region Private methods

        /// <summary>
        /// The authorization id takes priority over the capture id. A null result, when both are
        /// blank, makes capture and refund return an error without calling Mollie.
        /// </summary>
        private static string GetOrderPaymentId(Order order)
        {
            var authorizationTransactionId = order.AuthorizationTransactionId;
            var captureTransactionId = order.CaptureTransactionId;

            if (!string.IsNullOrWhiteSpace(authorizationTransactionId))
            {
                return authorizationTransactionId;
            }
            if (!string.IsNullOrWhiteSpace(captureTransactionId))
            {
                return captureTransactionId;
            }
            return null;
        }

        /// <summary>
        /// The suffix depends on test mode, which gives test mode and live mode separate attribute
        /// names.
        /// </summary>
        private string GetCustomerIdAttributeName(MolliePaymentSettings settings)
        {
            return MollieDefaults.CustomerIdAttribute + (IsTestMode(settings) ? "<test-suffix>" : "<live-suffix>");
        }
        #endregion

        #region Methods

        public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            CapturePaymentResult result = new CapturePaymentResult();
            Order order = capturePaymentRequest.Order;
            MolliePaymentSettings settings = await LoadSettingsAsync(order.StoreId);

            string paymentId = GetOrderPaymentId(order);
            if (paymentId == null)
            {
                result.AddError("Mollie payment id not found for this order.");
                return result;
            }

            try
            {
                // The whole OrderTotal is captured, converted into the amount and currency that
                // are sent to Mollie.
                var orderTotalInCurrency = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);

                var capture = await _apiClient.CreateCaptureAsync(
                    paymentId,
                    MollieAmount.Create(orderTotalInCurrency.amount, orderTotalInCurrency.currency.CurrencyCode),
                    BuildDescription(settings, order.CustomOrderNumber),
                    GetApiKey(settings));
                if (_showDebugInfo)
                {
                    await LogDebugAsync(
                        $"CaptureAsync: order {order.Id} paymentId {paymentId} captureId {capture?.Id} - Status: {capture?.Status}");
                }
                // Only a null capture or a Failed status is rejected; any other status string
                // marks the payment as Paid.
                if (capture == null || string.Equals(capture.Status, MollieCaptureStatus.Failed, StringComparison.OrdinalIgnoreCase))
                {
                    result.AddError("Unexpected capture status '" + capture?.Status + "'.");
                    return result;
                }
                result.CaptureTransactionId = capture.Id;
                result.CaptureTransactionResult = capture.Status;
                result.NewPaymentStatus = Nop.Core.Domain.Payments.PaymentStatus.Paid;
                await SaveOrderNoteAsync(order, $"Capture payment confirmed. Capture ID: {capture.Id} - Transaction ID: {paymentId} - amount {capture.Amount} - Status: {capture.Status}", false, false);
            }
            catch (MollieException ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"CaptureAsync: order {order.Id} Exception {ex.Message}");
                }
                result.AddError(ex.Message);
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"CaptureAsync: order {order.Id} Exception {ex.Message}");
                }
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            return result;
        }

        public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            RefundPaymentResult result = new RefundPaymentResult();
            Order order = refundPaymentRequest.Order;
            MolliePaymentSettings settings = await LoadSettingsAsync(order.StoreId);

            string paymentId = GetOrderPaymentId(order);
            if (paymentId == null)
            {
                result.AddError("Mollie payment id not found for this order.");
                return result;
            }

            // The key uses the same format that RefundAsync(payment, order, settings) checks;
            // CacheTime 5 limits how long the flag lives.
            var cacheKey = new CacheKey(string.Format(MollieDefaults.RefundInProgressCacheKey, order.Id))
            {
                CacheTime = 5
            };

            // The flag is set before the API call, so a webhook that arrives while the refund is
            // being created already sees it.
            await _staticCacheManager.SetAsync(cacheKey, true);

            try
            {
                // AmountToRefund is converted instead of the order total, so a partial refund
                // sends only its own amount.
                var orderTotalInCurrency = await GetCurrencyAmountFromOrderAsync(refundPaymentRequest.AmountToRefund, order, settings.SupportMultiCurrency);
                
                var refund = await _apiClient.CreateRefundAsync(
                    paymentId,
                    MollieAmount.Create(orderTotalInCurrency.amount, orderTotalInCurrency.currency.CurrencyCode),
                    "Refund: " + order.CustomOrderNumber,
                    new JObject()
                    {
                        {MollieDefaults.MetadataOrderGuid, order.OrderGuid.ToString()}
                    },
                    GetApiKey(settings)
                    );

                if (_showDebugInfo)
                {
                    await LogDebugAsync(
                        $"RefundAsync: order {order.Id} paymentId {paymentId} refundId {refund?.Id} - Status: {refund?.Status} amount {refund?.Amount}");
                }

                // Queued is treated like Failed: the result carries an error instead of a new
                // payment status.
                if (refund == null || string.Equals(refund.Status, MollieRefundStatus.Failed, StringComparison.OrdinalIgnoreCase) || string.Equals(refund.Status, MollieRefundStatus.Queued, StringComparison.OrdinalIgnoreCase))
                {
                    result.AddError("Unexpected refund status '" + refund?.Status + "'.");
                    return result;
                }
                result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? Nop.Core.Domain.Payments.PaymentStatus.PartiallyRefunded : Nop.Core.Domain.Payments.PaymentStatus.Refunded;
                // Example: OrderTotal 50, RefundedAmount 30 and AmountToRefund 20 give 50 == 50,
                // so the status becomes Refunded even when the request was marked partial. The
                // comparison is exact.
                if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                {
                    result.NewPaymentStatus = Nop.Core.Domain.Payments.PaymentStatus.Refunded;
                }

                await SaveOrderNoteAsync(order, $"Refund ID: {refund.Id} - Transaction ID: {paymentId} - amount {refund.Amount} - Status: {refund.Status}", false, false);

            }
            catch (MollieException ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"RefundAsync: order {order.Id} Exception {ex.Message}");
                }
                result.AddError(ex.Message);
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"RefundAsync: order {order.Id} Exception {ex.Message}");
                }
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            return result;
        }

        public virtual async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult();
            var order = cancelPaymentRequest.Order;

            // Without an order there is nothing to cancel, and the result comes back without
            // errors.
            if (order == null)
            {
                return result;
            }

            try
            {
                var settings = await LoadSettingsAsync(order.StoreId);
                var apiKey = GetApiKey(settings);
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                // The Mollie customer id comes from GetOrCreateMollieCustomerIdAsync for the
                // order's customer and store. The mandate id is the one saved on the order.
                var mollieCustomerId = await GetOrCreateMollieCustomerIdAsync(customer, await _storeService.GetStoreByIdAsync(order.StoreId), settings);

                var mandateId = !string.IsNullOrWhiteSpace(order.SubscriptionTransactionId)
                    ? order.SubscriptionTransactionId
                    : null;

                // A missing customer id or mandate id is not an error: only a note is saved and
                // the result stays successful.
                if (!string.IsNullOrWhiteSpace(mollieCustomerId) && mandateId != null)
                {
                    await _apiClient.RevokeMandateAsync(mollieCustomerId, mandateId, apiKey);
                    await SaveOrderNoteAsync(order, "Cancelled subscription " + mandateId + " (and unlinked mandate).", false, false);
                }
                else
                {
                    await SaveOrderNoteAsync(order, "Attempted to cancel a subscription, but no recurring details were found.", false, false);
                }
            }
            catch (Exception exc)
            {
                // Every failure is logged as a warning and noted on the order before the check
                // below decides whether the result gets an error.
                await _logger.WarningAsync($"An error occured while cancelling subscription for order {order.Id}: {exc.Message}", exc, null);
                await SaveOrderNoteAsync(order, "An error occured while cancelling subscription: " + exc.Message, true, false);
                //a mandate that Mollie no longer has is revoked already
                if (exc is not MollieException { IsNotFound: true })
                    result.AddError(exc.Message);
            }
            return result;
        }
        #endregion
    }
}
