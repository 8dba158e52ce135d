/*
 * Works out which currency and amount a payment is charged in, and supplies the locale lookup and
 * debug logging used alongside it. Both CalcAsync overloads start from the primary store currency.
 * They switch to the requested currency only when multi-currency support is on and the currency
 * service finds that code, then round in the chosen currency when the cart setting asks for it.
 * Each step adds to a StringBuilder trail that is written only in debug mode.
 */
using System.Text;
using MelveVo.Plugin.Payments.MolliePayment.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.MolliePayment.Services;

public partial class MolliePaymentManager : IMolliePaymentManager
{
    /// <summary>
    /// Takes an amount in the primary store currency. The primary currency must resolve, since its
    /// code is read at once; when multi-currency is off or the customer's code is unknown, the
    /// amount is returned unscaled in that currency.
    /// </summary>
    private async Task<(decimal adjustedAmount, Currency payCurrency)> CalcAsync(decimal amount, Order order, bool supportMultiCurrency)
    {
        var currencyLog = new StringBuilder();
        currencyLog.AppendLine($"Order amount: {amount}, customer currency: {order.CustomerCurrencyCode}, currency rate: {order.CurrencyRate}, support multi-currency: {supportMultiCurrency}");
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        currencyLog.AppendLine($"Primary currency: {currency.CurrencyCode}");
        if (supportMultiCurrency)
        {
            var payCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            if (payCurrency != null)
            {
                currency = payCurrency;
                currencyLog.AppendLine($"Payment currency: {currency.CurrencyCode}");
                // Uses the rate stored on the order, so 100.00 with CurrencyRate 0.85 becomes
                // 85.00.
                amount = amount * order.CurrencyRate;
                currencyLog.AppendLine($"Order currency total (2): {amount}");
            }
        }
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            // Rounding runs after any scaling and uses whichever currency was chosen.
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
            currencyLog.AppendLine($"Order currency total (3): {amount}");
        }

        if (_showDebugInfo)
            await LogMessageAsync(currencyLog.ToString());

        return (amount, currency);
    }

    /// <summary>
    /// Same selection as the order overload; a null, empty or whitespace code keeps the primary
    /// currency without a lookup.
    /// </summary>
    private async Task<(decimal adjustedPrice, Currency payCurrency)> CalcAsync(decimal amount, string currencyCode, bool supportMultiCurrency)
    {
        var currencyLog = new StringBuilder();
        currencyLog.AppendLine($"Amount -> {amount}, currency code -> {currencyCode}, support multi-currency -> {supportMultiCurrency}");
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        currencyLog.AppendLine($"Primary store currency -> {currency.CurrencyCode}");
        if (supportMultiCurrency && !string.IsNullOrWhiteSpace(currencyCode))
        {
            var payCurrency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
            if (payCurrency != null)
            {
                currency = payCurrency;
                currencyLog.AppendLine($"Payment currency -> {currency.CurrencyCode}");
            }
        }

        // Runs even when no switch happened, with the primary currency as target; the rate comes
        // from the currency service, not from an order.
        amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
        currencyLog.AppendLine($"Order currency total (1) -> {amount}");
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
            currencyLog.AppendLine($"Order currency total (2) -> {amount}");
        }

        if (_showDebugInfo)
            await LogMessageAsync(currencyLog.ToString());

        return (amount, currency);
    }

    private async Task<string> GetLanguageAsync(int languageId)
    {
        // Ids of zero or below skip the lookup, and a null result falls back to the working
        // language; that language's culture, or null, goes to MollieLocaleHelper.Map.
        var workingLanguage = languageId <= 0 ? null : await _languageService.GetLanguageByIdAsync(languageId);
        workingLanguage ??= await _workContext.GetWorkingLanguageAsync();
        return MollieLocaleHelper.Map(workingLanguage?.LanguageCulture);
    }

    private async Task LogMessageAsync(string message)
    {
        if(_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }
}
