/*
 * Builds Mollie addresses from nop addresses, and finishes orders once Mollie reports them as
 * authorized or paid. Both completion methods first save a mandate from a first payment and reload
 * the order. They then verify the amount with CheckAmountAsync, which throws on a mismatch and so
 * stops the order from being marked, and finally let nop's order processing mark the order. The
 * helpers reload the order before each write, so a caller that keeps using its own instance has to
 * reload it afterwards.
 */
using System.Text;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.MolliePayment.Services;

public partial class MolliePaymentManager : IMolliePaymentManager
{
    #region Methods

    /// <summary>
    /// Returns null unless the address has a country with a two-letter ISO code, a street line and
    /// a city. Optional text fields become null when they are blank.
    /// </summary>
    public virtual async Task<MollieAddress?> BuildAddressAsync(Address? address, string? fallbackEmail)
    {
        if (address is null)
            return null;

        var country = address.CountryId is int countryId
            ? await _countryService.GetCountryByIdAsync(countryId)
            : null;

        if (country is null
            || string.IsNullOrWhiteSpace(country.TwoLetterIsoCode)
            || string.IsNullOrWhiteSpace(address.Address1)
            || string.IsNullOrWhiteSpace(address.City))
        {
            return null;
        }

        var stateProvince = address.StateProvinceId is int stateProvinceId
            ? await _stateProvinceService.GetStateProvinceByIdAsync(stateProvinceId)
            : null;

        // Example: an invalid address email with a valid fallbackEmail sends the fallback; when
        // both are invalid, Email is null.
        var email = CommonHelper.IsValidEmail(address.Email)
            ? address.Email
            : CommonHelper.IsValidEmail(fallbackEmail)
                ? fallbackEmail
                : null;

        // Region prefers the state's abbreviation over its name, and the country code is
        // upper-cased.
        return new MollieAddress
        {
            GivenName = TrimTo(address.FirstName, 255),
            FamilyName = TrimTo(address.LastName, 255),
            OrganizationName = string.IsNullOrWhiteSpace(address.Company) ? null : TrimTo(address.Company, 255),
            StreetAndNumber = TrimTo(address.Address1, 255),
            StreetAdditional = string.IsNullOrWhiteSpace(address.Address2) ? null : TrimTo(address.Address2, 255),
            PostalCode = string.IsNullOrWhiteSpace(address.ZipPostalCode) ? null : address.ZipPostalCode.Trim(),
            City = TrimTo(address.City, 255),
            Region = stateProvince is null
                ? null
                : string.IsNullOrWhiteSpace(stateProvince.Abbreviation)
                    ? stateProvince.Name
                    : stateProvince.Abbreviation,
            Country = country.TwoLetterIsoCode.ToUpperInvariant(),
            Email = email,
            Phone = NormalizePhone(address.PhoneNumber)
        };
    }

    /// <summary>
    /// Completes an order as authorized from the payment resource.
    /// </summary>
    public virtual async Task CompleteAuthorizedOrderAsync(
        Domain.Api.MolliePayment payment,
        Order order,
        MolliePaymentSettings settings)
    {
        // EnsureSubscriptionMandateAsync updates its own reloaded copy of the order, so the order
        // is fetched again to see that change.
        await EnsureSubscriptionMandateAsync(payment, order);
        order = await _orderService.GetOrderByIdAsync(order.Id);

        if (_orderProcessingService.CanMarkOrderAsAuthorized(order))
        {
            // A mismatch throws here, before MarkAsAuthorizedAsync, which leaves the order
            // unmarked.
            await CheckAmountAsync(payment, order, settings);
            await _orderProcessingService.MarkAsAuthorizedAsync(order);

            var note = new StringBuilder();
            note.AppendLine($"Mollie payment {payment.Id} authorized.");

            if (payment.CaptureBefore.HasValue)
                note.AppendLine($"Capture before {payment.CaptureBefore.Value:yyyy\\/MM\\/dd HH:mm:ss}.");

            await SaveOrderNoteAsync(order, note.ToString(), false, false);
        }
    }

    /// <summary>
    /// Completes an order as paid from the payment resource.
    /// </summary>
    public virtual async Task CompletePaidOrderAsync(
        Domain.Api.MolliePayment payment,
        Order order,
        MolliePaymentSettings settings)
    {
        await EnsureSubscriptionMandateAsync(payment, order);
        order = await _orderService.GetOrderByIdAsync(order.Id);

        if (_orderProcessingService.CanMarkOrderAsPaid(order))
        {
            await CheckAmountAsync(payment, order, settings);

            // An existing capture id is kept only when it starts with
            // MollieDefaults.PaymentIdPrefix. Otherwise it is replaced by the payment id and
            // status before the order is marked paid.
            if (!(!string.IsNullOrWhiteSpace(order.CaptureTransactionId)
                && order.CaptureTransactionId.StartsWith(MollieDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                order.CaptureTransactionId = payment.Id;
                order.CaptureTransactionResult = payment.Status;

                await _orderService.UpdateOrderAsync(order);
            }

            await _orderProcessingService.MarkOrderAsPaidAsync(order);
        }

        // This runs even when the order can no longer be marked paid, so refunds on an order that
        // is already paid are still synced.
        await RefundAsync(payment, order, settings);
    }

    /// <summary>
    /// Ensures the Mollie mandate of a first payment is saved on the order.
    /// </summary>
    private async Task EnsureSubscriptionMandateAsync(
        Domain.Api.MolliePayment payment,
        Order order)
    {
        // Only a first-sequence payment with a valid mandate id that differs from the stored one
        // causes a write, so repeat calls do nothing.
        if (string.Equals(payment.SequenceType, MollieSequenceType.First, StringComparison.OrdinalIgnoreCase)
            && IsMandateId(payment.MandateId)
            && !string.Equals(order.SubscriptionTransactionId, payment.MandateId,
                StringComparison.OrdinalIgnoreCase))
        {
            // The order is reloaded before the write, so the update starts from the current
            // database row and not from the caller's copy.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            order.SubscriptionTransactionId = payment.MandateId;
            await _orderService.UpdateOrderAsync(order);

            await SaveOrderNoteAsync(order, $"Mollie subscription mandate created. " +
                $"Mandate: {payment.MandateId}, Customer: {payment.CustomerId}", false, false);
        }
    }

    /// <summary>
    /// Saves the payment method as a custom value of the order.
    /// </summary>
    private async Task SaveOrderPaymentMethodAsync(
        Order order,
        string method)
    {
        if (!string.IsNullOrWhiteSpace(method))
        {
            var props = new CustomValues();
            props.FillByXml(order.CustomValuesXml, false);

            var customname = await _localizationService.GetResourceAsync("MolliePayment.Common.Payment");

            // An empty resource falls back to the resource key as the name of the custom value.
            customname = string.IsNullOrWhiteSpace(customname) ? "MolliePayment.Common.Payment" : customname;

            // The first saved method is kept, and later calls never overwrite it.
            if (!props.Any(x => x.Name.Equals(customname)))
            {
                props[customname] = method;

                order = await _orderService.GetOrderByIdAsync(order.Id);
                order.CustomValuesXml = props.SerializeToXml();
                await _orderService.UpdateOrderAsync(order);
            }
        }
    }

    #endregion
}
