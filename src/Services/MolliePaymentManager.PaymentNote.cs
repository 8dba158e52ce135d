/*
 * Writes a plain-text order note summarising a Mollie payment. Fixed fields come first, then each
 * optional field only when the payment carries a value, then selected entries from the payment
 * details and the dashboard link. The text is stored through SaveOrderNoteAsync.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    /// <summary>
    /// Represents payment manager
    /// </summary>
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        #region Methods

        /// <summary>
        /// Add an order note with the payment info
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="payment">Payment</param>
        /// <returns><see cref="Task"/> containing the result of the asynchronous operation</returns>
        public async Task ProcessPaymentOrderStatusAsync(Order order, Domain.Api.MolliePayment payment)
        {
            var note = new StringBuilder();
            note.AppendLine("MelveVo plugin:");
            // Reads the order's payment status at call time, so a caller that changes the status
            // must do so before calling for the note to show the new value.
            note.AppendLine($"Payment status set to: {order.PaymentStatus}");
            note.AppendLine($"Payment Id: {payment.Id}");
            note.AppendLine($"Payment Mode: {payment.Mode}");
            note.AppendLine($"Status: {payment.Status}");
            note.AppendLine($"Method: {payment.Method}");
            note.AppendLine($"Amount: {payment.Amount}");

            // Captured and settlement amounts print whenever present, even at zero, while refunded
            // and charged-back amounts below print only above zero.
            if (payment.AmountCaptured != null)
                note.AppendLine($"AmountCaptured: {payment.AmountCaptured}");

            if (payment.AmountRefunded != null && payment.AmountRefunded.ToDecimal() > 0m)
                note.AppendLine($"AmountRefunded: {payment.AmountRefunded}");

            if (payment.AmountChargedBack != null && payment.AmountChargedBack.ToDecimal() > 0m)
                note.AppendLine($"AmountChargedBack: {payment.AmountChargedBack}");

            if (payment.SettlementAmount != null)
                note.AppendLine($"SettlementAmount: {payment.SettlementAmount}");

            if (!string.IsNullOrWhiteSpace(payment.CaptureMode))
                note.AppendLine($"CaptureMode: {payment.CaptureMode}");

            // The UTC suffix is literal text added after formatting; the code does no time zone
            // conversion.
            if (payment.CaptureBefore.HasValue)
                note.AppendLine($"CaptureBefore: {payment.CaptureBefore:yyyy-MM-dd HH:mm:ss} UTC");

            // Payments whose sequence type equals MollieSequenceType.OneOff are left out, so only
            // other types such as first or recurring are recorded.
            if (!string.IsNullOrWhiteSpace(payment.SequenceType) && payment.SequenceType != MollieSequenceType.OneOff)
                note.AppendLine($"SequenceType: {payment.SequenceType}");

            if (!string.IsNullOrWhiteSpace(payment.CustomerId))
                note.AppendLine($"CustomerId: {payment.CustomerId}");

            if (!string.IsNullOrWhiteSpace(payment.MandateId))
                note.AppendLine($"MandateId: {payment.MandateId}");

            if (!string.IsNullOrWhiteSpace(payment.SettlementId))
                note.AppendLine($"SettlementId: {payment.SettlementId}");

            if (payment.StatusReason != null)
                note.AppendLine($"StatusReason: {payment.StatusReason.Code} - {payment.StatusReason.Message}");

            if (payment.CreatedAt.HasValue)
                note.AppendLine($"CreatedAt: {payment.CreatedAt:yyyy-MM-dd HH:mm:ss 'UTC'}");

            if (payment.PaidAt.HasValue)
                note.AppendLine($"PaidAt: {payment.PaidAt:yyyy-MM-dd HH:mm:ss 'UTC'}");

            if (payment.AuthorizedAt.HasValue)
                note.AppendLine($"AuthorizedAt: {payment.AuthorizedAt:yyyy-MM-dd HH:mm:ss 'UTC'}");

            if (payment.Details != null)
            {
                // Only this fixed set of detail keys is looked up, in this order; each prints as
                // "key: value" and blank values are dropped, so a payment without card data adds
                // no card lines.
                foreach (var key in new[]
                {
                    MollieOrderDetailKeys.QrCodeImage,
                    MollieOrderDetailKeys.QrCodeSource,
                    MollieOrderDetailKeys.CardNumber,
                    MollieOrderDetailKeys.CardHolder,
                    MollieOrderDetailKeys.CardBrand,
                    MollieOrderDetailKeys.CardLabel,
                    MollieOrderDetailKeys.ConsumerName,
                    MollieOrderDetailKeys.ConsumerIban,
                    MollieOrderDetailKeys.ConsumerBic,
                    MollieOrderDetailKeys.CardSecurity,
                    MollieOrderDetailKeys.FailureReason
                })
                {
                    var value = payment.GetDetail(key);
                    if (!string.IsNullOrWhiteSpace(value))
                        note.AppendLine($"{key}: {value}");
                }
            }

            // The null-conditional chain skips this line, instead of throwing, when the payment
            // has no links or no dashboard link.
            if (!string.IsNullOrWhiteSpace(payment.Links?.Dashboard?.Href))
                note.AppendLine($"Dashboard: {payment.Links.Dashboard.Href}");

            // With error false nothing goes to the error log, and with displayToCustomer false the
            // note is not shown to the customer.
            await SaveOrderNoteAsync(order, note.ToString(), false, false);
        }

        #endregion
    }
}
