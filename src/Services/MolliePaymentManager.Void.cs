/*
 * Voids the Mollie payment behind a nopCommerce order by reading the payment from Mollie and then
 * picking one action from its state: cancelling it when Mollie marks it cancelable, releasing the
 * authorization when its status is authorized, or only recording a note when
 * MolliePaymentStatus.IsFailure accepts the status. Each of those three paths writes an order note
 * and reports the payment as Voided. Any other status, a missing transaction id or a thrown
 * exception returns only an error instead. Exceptions are logged first when debug output is
 * switched on.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
                var result = new VoidPaymentResult();
                var order = voidPaymentRequest.Order;
                var settings = await LoadSettingsAsync(order.StoreId);
                string apiKey = GetApiKey(settings);
                string transactionId = GetOrderPaymentId(order);

                // Without a stored Mollie id there is nothing to look up, so the void fails before
                // any API call is made.
                if (transactionId == null)
                {
                    result.AddError("Mollie transaction ID is not found.");
                    return result;
                }

                try
                {
                    var payment = await _apiClient.GetPaymentAsync(transactionId, apiKey);
                    // A null payment or a null status turns into the empty string here, so the
                    // checks below never see null.
                    string status = (payment?.Status ?? string.Empty).ToLowerInvariant();

                    // Cancelability is tested first, so a payment that is both cancelable and
                    // authorized is cancelled, not released.
                    if (payment?.IsCancelable == true)
                    {
                        // The cancel response replaces the fetched payment, so the note records
                        // the status after cancelling.
                        payment = await _apiClient.CancelPaymentAsync(transactionId, apiKey);

                        await SaveOrderNoteAsync(
                            order,
                            $"Mollie payment void requested for {transactionId}. Status: {payment?.Status}.");
                    }
                    else if (status == MolliePaymentStatus.Authorized)
                    {
                        await _apiClient.ReleaseAuthorizationAsync(transactionId, apiKey);

                        await SaveOrderNoteAsync(
                            order,
                            $"Mollie payment authorization release requested for {transactionId}.");
                    }
                    else if (MolliePaymentStatus.IsFailure(status))
                    {
                        await SaveOrderNoteAsync(
                            order,
                            $"Mollie payment void ignored. Transaction {transactionId} status: {status}.");
                    }
                    else
                    {
                        result.AddError($"Mollie payment could not be cancelled or released for Transaction ID: {transactionId} (status: {status}).");
                        return result;
                    }

                    result.NewPaymentStatus = PaymentStatus.Voided;
                    return result;
                }
                catch (MollieException mollieException)
                {
                    if (_showDebugInfo)
                    {
                        await LogDebugAsync($"Order #{order.Id} {mollieException.Message}");
                    }

                    result.AddError(mollieException.Message);
                    return result;
                }
                catch (Exception ex)
                {
                    if (_showDebugInfo)
                    {
                        await LogDebugAsync($"Order #{order.Id} {ex.Message}");
                    }

                    // When an inner exception exists, its message is reported instead of the outer
                    // one.
                    result.AddError((ex.InnerException != null) ? ex.InnerException.Message : ex.Message);
                    return result;
                }
        }
    }
}
