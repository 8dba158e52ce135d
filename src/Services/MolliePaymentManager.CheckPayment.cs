/*
 * Applies the current state of a Mollie payment to the matching nop order. Under a lock keyed by
 * the order GUID, it reloads the order and skips orders that are deleted or use another payment
 * method. It saves the payment id, status and method in the authorization fields with one update,
 * and writes a note only when the stored status differs. It then dispatches on the new status. The
 * paid and authorized branches run on every call, not only on a status change, and the
 * order-processing checks inside them decide whether anything is marked.
 */
using System.Text;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Core.Http;
using Nop.Services.Orders;
using MelveVo.Plugin.Payments.MolliePayment.Domain;

namespace MelveVo.Plugin.Payments.MolliePayment.Services;

/// <summary>
/// Orchestrates post-redirect payment handling by retrieving payment status and performing order updates.
/// </summary>
public partial class MolliePaymentManager : IMolliePaymentManager
{
    /// <summary>
    /// Updates the local order based on the current Mollie payment status.
    /// </summary>
    /// <param name="payment">Mollie payment details.</param>
    /// <param name="order">Local order instance.</param>
    public virtual async Task CheckPaymentAsync(
        Domain.Api.MolliePayment payment,
        Order order)
    {
        // A missing payment or order ends the call without an error.
        if (payment is null || order is null)
            return;

        //Avoid concurrent payment: 都是同一 order 的更新
        using var _ = await Helpers.MollieOrderLock.LockAsync(order.OrderGuid, 30000);

        //重新拉一次 DB 最新版
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order is null || order.Deleted)
            return;

        // Orders that use another payment method are left alone, even when a Mollie payment refers
        // to them.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var settings = await LoadSettingsAsync(order.StoreId);

        // The status is lower-cased before it is compared with the stored result and with the
        // switch cases below; a null status becomes an empty string.
        var newStatus = (payment.Status ?? "").ToLowerInvariant();
        // The last applied status is kept in AuthorizationTransactionResult, which this method
        // overwrites below.
        var oldStatus = order.AuthorizationTransactionResult ?? "";
        var statusChanged = !string.Equals(oldStatus, newStatus, StringComparison.OrdinalIgnoreCase);

        if (_showDebugInfo)
        {
            await LogDebugAsync(
                $"Mollie update order {order.Id} ({order.PaymentStatus}). Payment {payment.Id} => {newStatus} (old={oldStatus}). Method={payment.Method}");
        }

        var changed = false;

        // 保底寫 TransactionId
        if (IsPaymentId(payment.Id)
            && !string.Equals(order.AuthorizationTransactionId, payment.Id, StringComparison.OrdinalIgnoreCase))
        {
            // Only an id that passes IsPaymentId replaces the stored authorization id.
            order.AuthorizationTransactionId = payment.Id;
            changed = true;
        }

        if (statusChanged)
        {
            order.AuthorizationTransactionResult = newStatus;
            changed = true;
        }

        // 只補 method/code（不要改 TransactionId 的意義）
        if (!string.IsNullOrWhiteSpace(payment.Method)
            && string.IsNullOrWhiteSpace(order.AuthorizationTransactionCode))
        {
            order.AuthorizationTransactionCode = payment.Method;
            changed = true;
        }

        // All the field changes above are written with a single UpdateOrderAsync.
        if (changed)
            await _orderService.UpdateOrderAsync(order);


        if (statusChanged)
        {
            // 只要狀態有變，就記一則 order note（避免因為 PaymentStatus “看起來沒變”就漏記）
            var noteBuilder = new StringBuilder();
            noteBuilder.AppendLine($"Mollie payment {payment.Id}, status {newStatus}");
            if (!string.IsNullOrWhiteSpace(payment.Method))
                noteBuilder.AppendLine($"Method: {payment.Method}");

            if (payment.Amount is not null)
                noteBuilder.AppendLine($"Amount: {payment.Amount}");

            if (payment.StatusReason is not null)
                noteBuilder.AppendLine($"Status reason: {payment.StatusReason.Code} {payment.StatusReason.Message}");

            await SaveOrderNoteAsync(order, noteBuilder.ToString(), false, false);

            // Order status processing and saving the method as a custom value happen only when the
            // status changes.
            await ProcessPaymentOrderStatusAsync(order, payment);
            await SaveOrderPaymentMethodAsync(order, payment.Method);
        }

        // This runs on every call with a paid or authorized status, even when the status is
        // unchanged.
        if (newStatus is MolliePaymentStatus.Paid or MolliePaymentStatus.Authorized)
            await AddPaymentDetailsAsync(order, payment);

        // 依 Mollie 狀態對應 nop order/payment 狀態
        switch (newStatus)
        {
            case MolliePaymentStatus.Paid:
                // This branch also syncs refunds, so later calls with an unchanged paid status
                // still pick up refunds that Mollie reports.
                await CompletePaidOrderAsync(payment, order, settings);
                break;
            case MolliePaymentStatus.Authorized:
                await CompleteAuthorizedOrderAsync(payment, order, settings);
                break;
            case MolliePaymentStatus.Canceled:
            case MolliePaymentStatus.Expired:
            case MolliePaymentStatus.Failed:
                // Only an authorized order that can be voided is voided; any other payment status
                // is left as it is for these Mollie statuses.
                if (order.PaymentStatus == PaymentStatus.Authorized
                    && _orderProcessingService.CanVoidOffline(order))
                {
                    await _orderProcessingService.VoidOfflineAsync(order);
                    await SaveOrderNoteAsync(order, $"Mollie payment {payment.Id} = {newStatus} (void)", false, false);
                }
                break;
            // Open and pending need no action, and statuses without a case fall through with no
            // action either.
            case MolliePaymentStatus.Open:
            case MolliePaymentStatus.Pending:
                break;
        }
    }
}
