/*
 * Unit tests that need no store host. They cover amount rounding, status groups, the formatting of
 * payment details and the per-order lock.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Helpers;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

public class RulesTests
{
    /// <summary>
    /// Each currency is rounded to its own number of decimals. For example, 10.005 EUR gives
    /// "10.01", 1234.5 JPY gives "1235", and -0.125 usd gives "-0.13" with the currency upper-cased
    /// to USD. ToDecimal parses the text back to the same number.
    /// </summary>
    [Theory]
    [InlineData(10.005, "EUR", "10.01")]
    [InlineData(1234.5, "JPY", "1235")]
    [InlineData(-0.125, "usd", "-0.13")]
    public void Amounts_are_rounded_to_the_currency_decimals(decimal amount, string currency, string expected)
    {
        var value = MollieAmount.Create(amount, currency);

        Assert.Equal(expected, value.Value);
        Assert.Equal(currency.ToUpperInvariant(), value.Currency);
        Assert.Equal(decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), value.ToDecimal());
    }

    [Fact]
    public void Payment_statuses_fall_into_their_groups()
    {
        // The upper-case "AUTHORIZED" still counts as success. An authorized payment is a success
        // but not final. Pending counts as started but open does not, and expired is a failure
        // while null is not.
        Assert.True(MolliePaymentStatus.IsSuccess("AUTHORIZED"));
        Assert.False(MolliePaymentStatus.IsFinal(MolliePaymentStatus.Authorized));
        Assert.True(MolliePaymentStatus.IsStarted(MolliePaymentStatus.Pending));
        Assert.False(MolliePaymentStatus.IsStarted(MolliePaymentStatus.Open));
        Assert.True(MolliePaymentStatus.IsFailure(MolliePaymentStatus.Expired));
        Assert.False(MolliePaymentStatus.IsFailure(null));
    }

    /// <summary>
    /// A minimal paid payment whose Details JSON is serialized from an anonymous object, so
    /// property names match Mollie's detail keys.
    /// </summary>
    private static Domain.Api.MolliePayment Payment(string method, object details) => new()
    {
        Id = "tr_test",
        Status = "paid",
        Method = method,
        Details = JObject.FromObject(details)
    };

    [Fact]
    public void Card_payment_details_name_the_card_and_its_holder()
    {
        // The label and last four digits are joined with a dotted mask. Funding "credit" with
        // security "normal" reads "credit card unsecured", and the holder name is trimmed and
        // tagged. Without a label, "3dsecure" renders as "(secured)".
        var data = PaymentDetailsHelper.GetData(Payment("creditcard", new
        {
            cardLabel = "Visa", cardNumber = "4242", cardHolder = " Jan Jansen ", cardFunding = "credit", cardSecurity = "normal"
        }));

        var values = PaymentDetailsHelper.GetValues(data).ToDictionary(v => v.Key, v => v.Value);

        Assert.Equal("Card Visa ···· 4242 (credit card unsecured)", values[PaymentDetailsHelper.PaidWithName]);
        Assert.Equal("Jan Jansen (cardholder)", values[PaymentDetailsHelper.PayerAccountName]);
        Assert.Equal("Card ···· 4242 (secured)", PaymentDetailsHelper.FormatPaidWith(PaymentDetailsHelper.GetData(Payment("creditcard", new { cardNumber = "4242", cardSecurity = "3dsecure" }))));
    }

    [Fact]
    public void Voucher_and_gift_card_details_name_their_issuer()
    {
        // The lowercase issuer ids are shown capitalized. For gift cards, the issuer is taken from
        // the giftCards entry.
        Assert.Equal("Voucher Edenred", PaymentDetailsHelper.FormatPaidWith(PaymentDetailsHelper.GetData(Payment("voucher", new { issuer = "edenred" }))));
        Assert.Equal("Gift card Fashioncheque", PaymentDetailsHelper.FormatPaidWith(PaymentDetailsHelper.GetData(Payment("giftcard", new { giftCards = new[] { new { issuer = "fashioncheque" } } }))));
    }

    [Fact]
    public async Task An_order_lock_held_by_another_request_times_out_with_an_error()
    {
        // While the first lock is held, a second LockAsync on the same order guid with a wait of
        // 10 throws TimeoutException; the held lock is released when the test ends.
        var orderGuid = Guid.NewGuid();
        using var held = await MollieOrderLock.LockAsync(orderGuid);

        await Assert.ThrowsAsync<TimeoutException>(() => MollieOrderLock.LockAsync(orderGuid, 10));
    }

    [Fact]
    public void Bank_payment_details_mask_the_account()
    {
        // The account is masked to "**" plus its last four digits, spaces included in the count,
        // and then joined with name and BIC on separate lines. The method "ideal" displays as
        // "iDEAL". A null method with empty details yields no values.
        var data = PaymentDetailsHelper.GetData(Payment("ideal", new
        {
            consumerName = "J. Jansen", consumerAccount = "NL91 ABNA 0417 1643 00", consumerBic = "ABNANL2A"
        }));

        var values = PaymentDetailsHelper.GetValues(data).ToDictionary(v => v.Key, v => v.Value);

        Assert.Equal("iDEAL", values[PaymentDetailsHelper.PaidWithName]);
        Assert.Equal("J. Jansen\n**4300\nBIC: ABNANL2A", values[PaymentDetailsHelper.PayerAccountName]);
        Assert.Empty(PaymentDetailsHelper.GetValues(PaymentDetailsHelper.GetData(Payment(null, new { }))));
    }
}
