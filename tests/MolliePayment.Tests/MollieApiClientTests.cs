/*
 * Exercises IMollieApiClient against the MollieApiServer that Shop starts, resolving the client
 * from a store host started without installing the plug-in. Every call passes the API key
 * explicitly. The first test walks one scenario from start to end. It creates and reads a
 * customer, then makes a first-sequence card payment for that customer and pays it in the browser
 * on the hosted checkout. It then checks the mandate this produces, lists methods with and without
 * issuers, and reads the profile. The second test checks that rejected calls surface as
 * MollieException, carrying status flags, the offending field and a message.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

/// <summary>
/// Tests in this collection run one at a time because they share process-wide environment variables
/// and one Mollie server.
/// </summary>
[Collection("shop")]
public class MollieApiClientTests
{
    private const string Key = Shop.ApiKey;

    /// <summary>
    /// Builds a new 10.00 EUR request on each call, so a test can set sequence type, lines or
    /// description on its own copy.
    /// </summary>
    private static MollieCreatePaymentRequest Payment(string redirectUrl) => new()
    {
        Amount = MollieAmount.Create(10m, "EUR"), Description = "Order 1", RedirectUrl = redirectUrl, Metadata = new JObject { ["order"] = "1" }
    };

    [Fact]
    public async Task Calls_return_Mollie_resources()
    {
        await using var shop = await Shop.StartAsync(install: false);
        var api = shop.Get<IMollieApiClient>();

        var customer = await api.CreateCustomerAsync("J. Doe", "j.doe@example.com", "nl_NL", null, Key);
        Assert.StartsWith("cst_", customer.Id);
        Assert.Equal(customer.Id, (await api.GetCustomerAsync(customer.Id, Key)).Id);

        var request = Payment(shop.Url + "/");
        (request.SequenceType, request.CustomerId, request.Method) = ("first", customer.Id, "creditcard");
        var created = await api.CreatePaymentAsync(request, Key);
        // The checkout URL points at the Mollie server's /checkout/{id} page, which the browser
        // then opens and pays.
        Assert.Equal(("open", $"{Shop.Mollie}/checkout/{created.Id}"), (created.Status, created.CheckoutUrl));
        await shop.Browser.GetAsync(created.CheckoutUrl);
        await shop.Browser.PayAsync();
        var paid = await api.GetPaymentAsync(created.Id, Key);
        // The amount comes back as the string "10.00", and the order metadata set in Payment
        // round-trips.
        Assert.Equal(("paid", "10.00", "EUR", "1"), (paid.Status, paid.Amount.Value, paid.Amount.Currency, paid.GetMetadata("order")));
        Assert.True(Assert.Single(await api.GetMandatesAsync(customer.Id, Key)).IsValid);

        // With includeIssuers the ideal method lists its issuers; without it Issuers stays null.
        var ideal = (await api.GetMethodsAsync(MollieAmount.Create(10m, "EUR"), "nl_NL", "NL", null, Key, includeIssuers: true)).Single(m => m.Id == "ideal");
        Assert.Equal(["ideal_ABNANL2A", "ideal_INGBNL2A", "ideal_RABONL2U"], ideal.Issuers.Select(i => i.Id));
        Assert.Null((await api.GetMethodsAsync(null, null, null, null, Key)).Single(m => m.Id == "ideal").Issuers);
        var all = await api.GetAllMethodsAsync(null, Key);
        // The full method list carries an activation flag, so methods that are not activated still
        // appear.
        Assert.Contains(all, m => m.Id == "klarna" && !m.IsActivated);
        Assert.Contains(all, m => m.Id == "applepay" && m.IsActivated);
        Assert.StartsWith("pfl_", (await api.GetCurrentProfileAsync(Key)).Id);
    }

    [Fact]
    public async Task Rejected_requests_become_MollieExceptions()
    {
        await using var shop = await Shop.StartAsync(install: false);
        var api = shop.Get<IMollieApiClient>();
        var request = Payment(shop.Url + "/");

        // A bad key is reported as unauthorized. A valid key with an unknown id is reported as not
        // found, with Mollie's detail text as the message.
        var e = await Assert.ThrowsAsync<MollieException>(() => api.GetPaymentAsync("tr_unknown", "not-a-key"));
        Assert.True(e.IsUnauthorized);
        e = await Assert.ThrowsAsync<MollieException>(() => api.GetPaymentAsync("tr_unknown", Key));
        Assert.True(e.IsNotFound);
        Assert.Equal("No payment exists with token tr_unknown.", e.Message);

        // Order lines on a payment request are refused as a lines validation error. After clearing
        // lines and the description, the error moves to the description field.
        request.Lines = [new() { Type = "digital", Description = "E-book", Quantity = 1, UnitPrice = MollieAmount.Create(5m, "EUR"), TotalAmount = MollieAmount.Create(5m, "EUR") }];
        e = await Assert.ThrowsAsync<MollieException>(() => api.CreatePaymentAsync(request, Key));
        Assert.True(e.IsValidation && e.IsLinesError);
        Assert.Equal("lines", e.Field);
        (request.Lines, request.Description) = (null, null);
        e = await Assert.ThrowsAsync<MollieException>(() => api.CreatePaymentAsync(request, Key));
        Assert.True(e.IsValidation && !e.IsLinesError);
        Assert.Equal("description", e.Field);

        // A blank key fails with status 401 and the client's own message. A blank payment id fails
        // with 400.
        e = await Assert.ThrowsAsync<MollieException>(() => api.GetPaymentAsync("tr_unknown", " "));
        Assert.Equal((401, "Mollie API key is not configured."), (e.Status, e.Message));
        e = await Assert.ThrowsAsync<MollieException>(() => api.GetPaymentAsync(" ", Key));
        Assert.Equal(400, e.Status);
    }
}
