/*
 * Drives the Mollie payment plugin's admin side and its checkout display through a running shop.
 * Each test starts its own Shop and acts through its browser or through raw HTTP requests. It then
 * checks the returned HTML, the stored MolliePaymentSettings, the plugin log or the created
 * orders. Settings are read back directly from ISettingService, so a test can compare what a page
 * posted with what was saved. The Collection attribute puts these tests in the shop collection
 * with CheckoutTests, so xUnit runs them one after another rather than in parallel.
 */
using System.Net;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.MolliePayment.Components;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Infrastructure;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

[Collection("shop")]
public class AdminTests
{
    /// <summary>
    /// Path of the settings page; ClearLogFile and an empty GetLogFile redirect here, as the log
    /// test checks.
    /// </summary>
    private const string Configure = "/Admin/MolliePaymentSettings/Configure";
    /// <summary>
    /// The exact tip text that a plugin update replaces with an empty string; another tip, such as
    /// "My tip", survives an update.
    /// </summary>
    private const string OldTip = "<p>You will be redirected to the Mollie payment page to choose your payment method and complete the payment.</p>";
    /// <summary>
    /// Resource key of the API key label; after uninstall, looking it up returns this key itself.
    /// </summary>
    private const string Res = "Admin.MelveVo.Plugin.Payments.MolliePayment.ApiKey";
    /// <summary>
    /// Pairs the arguments in order into a form: F("a", "1", "b", "2") gives a=1 and b=2. Values
    /// may be null, as the save test passes for SelectedMethodIds. An odd count leaves a last chunk
    /// of one item, so p[1] throws, and a repeated key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> F(params string[] kv) => kv.Chunk(2).ToDictionary(p => p[0], p => p[1]);

    // a request without the browser's cookies and redirects, to see the raw answer
    private static Task<HttpResponseMessage> RawAsync(Shop shop, string path, Dictionary<string, string> form = null) =>
        Steps.Http.SendAsync(new(form == null ? HttpMethod.Get : HttpMethod.Post, shop.Url + path)
            { Content = form == null ? null : new FormUrlEncodedContent(form) });

    /// <summary>
    /// Any answer other than 200 gives an empty string, including the redirect GetLogFile sends
    /// once the log is cleared.
    /// </summary>
    private static async Task<string> LogAsync(Shop shop) =>
        await RawAsync(shop, "/Admin/MolliePaymentSettings/GetLogFile") is { StatusCode: HttpStatusCode.OK } r ? await r.Content.ReadAsStringAsync() : "";

    /// <summary>
    /// Store 0 is the scope shared by all stores; the store-scope test passes 1 and 2 to read
    /// per-store values.
    /// </summary>
    private static Task<MolliePaymentSettings> SettingsAsync(Shop shop, int store = 0) => shop.Get<ISettingService>().LoadSettingAsync<MolliePaymentSettings>(store);

    [Fact]
    public async Task Install_update_and_uninstall_from_the_plugin_list()
    {
        // install: false starts the shop without the plugin, so the plugin list has to install it.
        await using var shop = await Shop.StartAsync(install: false);
        // Posts an install, update or uninstall for the MolliePayments system name, as the
        // signed-in admin browser.
        Task Op(string op) => shop.Browser.PostAsync("/admin/plugin", F("systemName", "MolliePayments", "op", op));
        var settings = shop.Get<ISettingService>();
        async Task<string> Resource() => await shop.Get<ILocalizationService>().GetResourceAsync(Res);
        // Active and Widget report whether MolliePayments is in the active payment method list and
        // the active widget list; the uninstall step expects both false.
        async Task<bool> Active() => (await settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames.Contains("MolliePayments");
        async Task<bool> Widget() => (await settings.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains("MolliePayments");

        // A fresh install must add the resource, turn on the method and the widget, and store the
        // defaults checked below.
        await Op("install");
        Assert.Equal("API key", await Resource());
        Assert.True(await Active() && await Widget());
        var s = await SettingsAsync(shop);
        Assert.True(s.UseSandbox && s.SendOrderLines && s.SkipPaymentInfo);
        Assert.Equal((TransactMode.AuthorizeAndCapture, PaymentFlow.DirectCheckout, CreateOrderMode.BeforePayment), (s.TransactMode, s.PaymentFlow, s.CreateOrderMode));

        // Removes the resource and empties the widget list, then stores a key and a tip. The
        // update must restore the first two and keep the last two.
        await shop.Get<ILocalizationService>().DeleteLocaleResourcesAsync(Res);
        await settings.SaveSettingAsync(new WidgetSettings());
        (s.ApiKey, s.RedirectionTip) = (Shop.ApiKey, "My tip");
        await settings.SaveSettingAsync(s);
        await Op("update");
        Assert.Equal("API key", await Resource());
        Assert.True(await Widget());
        var kept = await SettingsAsync(shop);
        Assert.Equal((Shop.ApiKey, "My tip"), (kept.ApiKey, kept.RedirectionTip));
        // With the resource set to custom text and the tip set to the old default, the next update
        // keeps the custom text but empties the tip.
        await shop.Get<ILocalizationService>().AddOrUpdateLocaleResourceAsync(F(Res, "Key"));
        s.RedirectionTip = OldTip;
        // The selector saves only RedirectionTip, leaving the other stored values as they are.
        await settings.SaveSettingAsync(s, x => x.RedirectionTip);
        await Op("update");
        Assert.Equal("", (await SettingsAsync(shop)).RedirectionTip);
        Assert.Equal("Key", await Resource());

        // Uninstall removes the resource, the ApiKey setting and both list entries.
        await Op("uninstall");
        Assert.Equal(Res, await Resource());
        Assert.False(await settings.SettingExistsAsync(s, x => x.ApiKey));
        Assert.False(await Active() || await Widget());
    }

    [Fact]
    public async Task Configuration_page_shows_methods_mode_licence_and_webhook_warning()
    {
        // Starts with the default settings, in which ideal is enabled and the licence check is
        // refused.
        await using var shop = await Shop.StartAsync();

        // The page checks and activates ideal and lists a method that isn't activated. It also
        // shows test mode, the unregistered licence with its error, and the webhook warning, with
        // a webhook URL built from shop.Url.
        var page = await shop.Browser.GetAsync(Configure);
        Assert.Contains("value=\"ideal\" checked=\"checked\" />", page);
        Assert.Contains("iDEAL (activated)", page);
        Assert.Contains("Pay with Klarna () - not activated", page);
        Assert.Contains("API mode: Test", page);
        Assert.Contains("Licence: Unregistered", page);
        Assert.Contains("Error: The plug-in is not registered: the licence server refused the request.", page);
        Assert.Contains("Warning: The webhook URL points at this machine", page);
        Assert.Contains($"value=\"{shop.Url}/Plugins/MolliePayment/Webhook\"", page);

        // Emptying the API key removes the method checkboxes and the API mode line and asks for a
        // key instead.
        await shop.ConfigureAsync(F("ApiKey", ""));
        page = await shop.Browser.GetAsync(Configure);
        Assert.Contains("Enter an API key to load the payment methods.", page);
        Assert.DoesNotContain("name=\"SelectedMethodIds\"", page);
        Assert.DoesNotContain("API mode:", page);
    }

    [Fact]
    public async Task Saving_the_configuration_stores_methods_cleaned_description_and_forced_mode()
    {
        await using var shop = await Shop.StartAsync();

        // The description loses its angle brackets, and the cleaned text, 11 characters plus 300
        // x's, is cut to its first 255 characters. With flow id 0, the requested order mode id 0
        // is stored as AfterPayment.
        var page = await shop.ConfigureAsync(F("SelectedMethodIds", "ideal", "Description", "<b>Shop</b> " + new string('x', 300),
            "PaymentFlowId", "0", "CreateOrderModeId", "0"));
        Assert.Contains("Success: The plugin has been saved.", page);
        Assert.DoesNotContain("Warning: The API key", page);
        var s = await SettingsAsync(shop);
        Assert.Equal("ideal", s.EnabledMethods);
        Assert.Equal(("b Shop /b  " + new string('x', 300))[..255], s.Description);
        Assert.Equal(CreateOrderMode.AfterPayment, s.CreateOrderMode);
        // The checkout then offers only the saved method: ideal appears and creditcard does not.
        var checkout = await shop.Browser.GetAsync("/checkout");
        Assert.Contains("value=\"ideal\"", checkout);
        Assert.DoesNotContain("value=\"creditcard\"", checkout);

        // Posting no method and a blank description shows a warning, stores an empty method list
        // and falls back to the description Payment.
        page = await shop.ConfigureAsync(F("SelectedMethodIds", null, "Description", " "));
        Assert.Contains("Warning: No payment method is selected", page);
        s = await SettingsAsync(shop);
        Assert.Equal(("", "Payment"), (s.EnabledMethods, s.Description));
    }

    [Fact]
    public async Task A_second_save_from_the_page_a_save_returned_keeps_its_method_choice_and_shows_an_invalid_value()
    {
        // An empty API key means the first page has no method checkboxes.
        await using var shop = await Shop.StartAsync(settings: F("ApiKey", ""));

        // The page each save returns is handed to the next save as its second argument.
        var page = await shop.ConfigureAsync();
        page = await shop.ConfigureAsync(F("SelectedMethodIds", "ideal"), page);
        Assert.Equal("ideal", (await SettingsAsync(shop)).EnabledMethods);

        // A mistyped key keeps the methods from loading. Even so, a later bare save from the
        // returned page must leave ideal as the enabled method.
        page = await shop.ConfigureAsync(F("ApiKey", "mistyped", "SelectedMethodIds", "ideal"), page);
        await shop.ConfigureAsync(page: page);
        Assert.Equal("ideal", (await SettingsAsync(shop)).EnabledMethods);

        // A non-numeric fee comes back as a validation message, with its apostrophes HTML-encoded.
        page = await shop.ConfigureAsync(F("AdditionalFee", "abc"));
        Assert.Contains("The value &#x27;abc&#x27; is not valid", page);
    }

    [Fact]
    public async Task Store_scope_saves_an_overridden_setting_for_that_store_only()
    {
        await using var shop = await Shop.StartAsync();
        var before = (await SettingsAsync(shop)).Description;

        // Switches the admin's store scope to store 2 before saving.
        await shop.Browser.PostAsync("/admin/scope", F("storeId", "2"));
        // Only Description is marked as overridden for this store.
        var page = await shop.ConfigureAsync(F("Description", "Second store", "Description_OverrideForStore", "true"));

        // The override checkbox stays checked and store 2 gets the new text. Store 1 keeps the
        // text read before, and no ApiKey is written for store 2, because it wasn't overridden.
        Assert.Matches("checked=\"checked\"[^>]*name=\"Description_OverrideForStore\"", page);
        Assert.Equal("Second store", (await SettingsAsync(shop, 2)).Description);
        Assert.Equal(before, (await SettingsAsync(shop, 1)).Description);
        Assert.False(await shop.Get<ISettingService>().SettingExistsAsync(new MolliePaymentSettings(), x => x.ApiKey, 2));
    }

    [Fact]
    public async Task Saving_warns_about_a_wrong_key_prefix_and_a_sandbox_mismatch()
    {
        await using var shop = await Shop.StartAsync();

        // A key with neither prefix gives the prefix warning, and the methods can't be loaded.
        var page = await shop.ConfigureAsync(F("ApiKey", "abc_1234567890"));
        Assert.Contains("Warning: The API key must start with test_ or live_.", page);
        Assert.Contains("The payment methods could not be loaded from Mollie", page);

        // Turning the sandbox off gives the mode mismatch warning, and the prefix warning no
        // longer shows.
        page = await shop.ConfigureAsync(F("UseSandbox", "false"));
        Assert.Contains("Warning: The API key&#x27;s mode does not match the sandbox setting.", page);
        Assert.DoesNotContain("must start with", page);
    }

    [Fact]
    public async Task Debug_log_is_downloaded_and_cleared()
    {
        // showDebugInfo turns logging on; clearing the log first leaves only what this test
        // writes.
        await using var shop = await Shop.StartAsync(settings: F("showDebugInfo", "true"));
        await RawAsync(shop, "/Admin/MolliePaymentSettings/ClearLogFile");

        // Saving with TransactModeId 0 writes a line with the store, the sandbox flag, the key
        // mode and transactMode=Authorize.
        await shop.ConfigureAsync(F("TransactModeId", "0"));
        var download = await RawAsync(shop, "/Admin/MolliePaymentSettings/GetLogFile");
        Assert.Equal("text/plain", download.Content.Headers.ContentType?.MediaType);
        Assert.Equal(("attachment", "MolliePayments.log"), (download.Content.Headers.ContentDisposition?.DispositionType, download.Content.Headers.ContentDisposition?.FileName));
        Assert.Contains("Mollie saved | store=0 | sandbox=True | apiMode=test_ | transactMode=Authorize |", await download.Content.ReadAsStringAsync());

        // Clearing answers with a redirect to the settings page. Once the log is cleared,
        // GetLogFile redirects there too rather than sending a file.
        var clear = await RawAsync(shop, "/Admin/MolliePaymentSettings/ClearLogFile");
        Assert.Equal(Configure, clear.Headers.Location?.ToString());
        var again = await RawAsync(shop, "/Admin/MolliePaymentSettings/GetLogFile");
        Assert.Equal((HttpStatusCode.Redirect, Configure), (again.StatusCode, again.Headers.Location?.ToString()));
    }

    [Fact]
    public async Task Trial_extension_is_refused_and_the_licence_warning_is_listed()
    {
        await using var shop = await Shop.StartAsync(settings: F("showDebugInfo", "true"));
        await RawAsync(shop, "/Admin/MolliePaymentSettings/ClearLogFile");

        // The browser follows the redirect, so it ends on the settings page showing the refusal
        // and no success text.
        var page = await shop.Browser.GetAsync("/Admin/MolliePaymentSettings/ExtendTrial");
        Assert.EndsWith(Configure, shop.Browser.Current.ToString());
        Assert.Contains("Error: The licence server refused the request (trial extension).", page);
        Assert.DoesNotContain("Trial extended", page);
        // The refusal is also written to the log, which is readable because debug info is on.
        Assert.Contains("trial extension: refused", await LogAsync(shop));

        // The same licence error appears on the admin warnings page, prefixed with the system
        // name.
        var warnings = await shop.Browser.GetAsync("/admin/warnings");
        Assert.Contains("MolliePayments: The plug-in is not registered: the licence server refused the request.", warnings);
    }

    [Fact]
    public async Task Checkout_payment_info_shows_tip_methods_issuers_and_card_fields()
    {
        await using var shop = await Shop.StartAsync();

        // The default checkout shows the default tip and preselects ideal. It lists an issuer
        // option, has an empty card container and embeds a pfl_ value under the key p.
        var page = await shop.Browser.GetAsync("/checkout");
        Assert.Contains("<p>Choose a payment method; you may be redirected to Mollie to complete the payment.</p>", page);
        Assert.Contains("name=\"MolliePayment_Method\" value=\"ideal\" checked=\"checked\"", page);
        Assert.Contains("<option value=\"ideal_INGBNL2A\">ING</option>", page);
        Assert.Contains("<div id=\"mollie-card\"></div>", page);
        Assert.Matches("\"p\":\"pfl_\\w+\"", page);

        // A tip containing markup is shown HTML-encoded inside the paragraph, not rendered as
        // markup.
        await shop.ConfigureAsync(F("RedirectionTip", "<b>Pay</b> now"));
        Assert.Contains("<p>&lt;b&gt;Pay&lt;/b&gt; now</p>", await shop.Browser.GetAsync("/checkout"));
    }

    // Mollie's API client with a first method lookup that fails, as on a dropped connection
    private class FailingOnceApiClient(IHttpClientFactory factory, Nop.Services.Logging.ILogger logger, MolliePaymentSettings settings, FNSLogger log)
        : MollieApiClient(factory, logger, settings, log)
    {
        /// <summary>
        /// Counts calls so that only the first one fails.
        /// </summary>
        private int _calls;
        /// <summary>
        /// The first call throws HttpRequestException; every later call passes its arguments on to
        /// the base client.
        /// </summary>
        public override Task<IList<MollieMethod>> GetMethodsAsync(MollieAmount amount, string locale, string billingCountry, string sequenceType, string apiKey, bool includeIssuers = false) =>
            _calls++ == 0 ? throw new HttpRequestException("Connection refused") : base.GetMethodsAsync(amount, locale, billingCountry, sequenceType, apiKey, includeIssuers);
    }

    [Fact]
    public async Task A_failed_method_lookup_is_asked_again_at_the_next_checkout()
    {
        await using var shop = await Shop.StartAsync();
        var services = shop.Services.CreateScope().ServiceProvider;
        // Builds the manager in a fresh scope around a single failing client, so both lookups
        // below share that client and its count.
        var manager = ActivatorUtilities.CreateInstance<MolliePaymentManager>(services, ActivatorUtilities.CreateInstance<FailingOnceApiClient>(services));

        // The failed first lookup yields an empty list. The second lookup must call Mollie again
        // and find ideal, so a failure's empty result isn't kept.
        Assert.Empty(await manager.GetAvailableMethodsAsync(null, 10m, "EUR", "en_US", "NL", false));
        Assert.Contains(await manager.GetAvailableMethodsAsync(null, 10m, "EUR", "en_US", "NL", false), m => m.Id == "ideal");
    }

    [Fact]
    public async Task Checkout_payment_info_warns_about_a_missing_key_and_billing_address()
    {
        await using var shop = await Shop.StartAsync(settings: F("ApiKey", ""));

        var page = await shop.Browser.GetAsync("/checkout");
        // Without a key, the checkout shows a not-configured message and no method field.
        Assert.Contains("<li>The Mollie payment method is not configured yet.</li>", page);
        Assert.DoesNotContain("MolliePayment_Method", page);

        await shop.ConfigureAsync();
        // As a guest with a product in the cart, the checkout reports the missing billing address
        // and again shows no method field.
        await shop.Browser.PostAsync("/switchcustomer", F("guest", "true"));
        await shop.Browser.PostAsync("/addtocart", F("productId", "2"));
        page = await shop.Browser.GetAsync("/checkout");
        Assert.Contains("<li>Please enter a billing address.</li>", page);
        Assert.DoesNotContain("MolliePayment_Method", page);
    }

    [Fact]
    public async Task Checkout_form_needs_a_method_and_keeps_method_and_issuer_on_the_order()
    {
        await using var shop = await Shop.StartAsync();
        var settings = shop.Get<ISettingService>();
        var s = await SettingsAsync(shop);
        // Orders must now be created before payment; only that property is saved.
        s.CreateOrderMode = CreateOrderMode.BeforePayment;
        await settings.SaveSettingAsync(s, x => x.CreateOrderMode);
        await shop.Browser.GetAsync("/checkout");

        // A blank method is refused with a message and creates no order.
        var page = await shop.Browser.PostAsync("/checkout", F("nextstep", "nextstep", "MolliePayment_Method", " "));
        Assert.Contains("<strong>Please choose a payment method.</strong>", page);
        Assert.Empty(await shop.Get<IOrderService>().SearchOrdersAsync());

        // A method and an issuer lead to the Mollie page. Both are kept on the single order, under
        // MolliePayment and MolliePaymentIssuer.
        page = await shop.Browser.PostAsync("/checkout", F("nextstep", "nextstep", "MolliePayment_Method", "ideal", "MolliePayment_Issuer", "ideal_INGBNL2A"));
        Assert.StartsWith(Shop.Mollie, shop.Browser.Current.ToString());
        Assert.Contains("Bank: ideal_INGBNL2A", page);
        var values = HostController.Values((await shop.Get<IOrderService>().SearchOrdersAsync()).Single()).ToDictionary(v => v.Name, v => v.Value);
        Assert.Equal(("ideal", "ideal_INGBNL2A"), (values["MolliePayment"], values["MolliePaymentIssuer"]));
    }

    [Fact]
    public async Task Components_script_is_loaded_on_the_checkout_page_in_direct_checkout_only()
    {
        var script = $"<script src=\"{MollieDefaults.ComponentsScriptUrl}\"></script>";
        await using var shop = await Shop.StartAsync();

        Assert.Contains(script, await shop.Browser.GetAsync("/checkout"));
        // The home page isn't part of the checkout, so the script is absent there.
        Assert.DoesNotContain(script, await shop.Browser.GetAsync("/"));

        // a step of a multi-step checkout (Checkout/PaymentInfo) loads it too
        var component = ActivatorUtilities.CreateInstance<MollieLibraryViewComponent>(shop.Services.CreateScope().ServiceProvider);
        // A context carrying only route values is enough for InvokeAsync to return a view for the
        // body-end zone.
        component.ViewComponentContext = new() { ViewContext = new() { RouteData = new() { Values = { ["controller"] = "Checkout", ["action"] = "PaymentInfo" } } } };
        Assert.IsType<ViewViewComponentResult>(await component.InvokeAsync(PublicWidgetZones.BodyEndHtmlTagBefore, null));

        // With flow id 10, the checkout page no longer loads the script.
        await shop.ConfigureAsync(F("PaymentFlowId", "10"));
        Assert.DoesNotContain(script, await shop.Browser.GetAsync("/checkout"));
    }

    [Fact]
    public async Task Additional_fee_is_in_the_checkout_total_and_the_Mollie_amount()
    {
        // Flow 10, order mode 0 and a fixed fee of 2.50.
        await using var shop = await Shop.StartAsync(settings: F("PaymentFlowId", "10", "CreateOrderModeId", "0", "AdditionalFee", "2.50"));

        var page = await shop.Browser.GetAsync("/checkout");
        // The checkout total and the amount sent to Mollie agree: both are EUR 51.36.
        Assert.Contains("<td>Payment fee</td><td>EUR 3.03</td>", page);
        Assert.Contains("<td>Total</td><td>EUR 51.36</td>", page);
        page = await shop.Browser.PostAsync("/checkout", F("nextstep", "confirm"));
        Assert.Contains("Amount: EUR 51.36", page);

        // After a second product is added, a 10 percent fee replaces the fixed one.
        await shop.Browser.PostAsync(shop.Url + "/addtocart", F("productId", "2"));
        await shop.ConfigureAsync(F("AdditionalFee", "10", "AdditionalFeePercentage", "true"));
        Assert.Contains("<td>Payment fee</td><td>EUR 1.46</td>", await shop.Browser.GetAsync("/checkout"));
    }

    [Theory]
    [InlineData("true", "Amount: USD 53.16", "13.30")]
    [InlineData("false", "Amount: EUR 48.33", "12.09")]
    public async Task Payment_is_in_the_customer_currency_only_with_multi_currency_on(string multiCurrency, string amount, string ebookLine)
    {
        // The customer switches to USD. With multi-currency on, the payment is in USD; with it
        // off, the payment stays in EUR.
        await using var shop = await Shop.StartAsync(settings: F("PaymentFlowId", "10", "CreateOrderModeId", "0", "SupportMultiCurrency", multiCurrency));
        await shop.Browser.PostAsync("/switchcurrency", F("code", "USD"));

        await shop.Browser.GetAsync("/checkout");
        Assert.Contains(amount, await shop.Browser.PostAsync("/checkout", F("nextstep", "confirm")));
        // The dashboard JSON is HTML-decoded before the e-book line's value is matched. The
        // currency not in the expected amount must not appear anywhere.
        var dashboard = WebUtility.HtmlDecode(await shop.Browser.GetAsync($"{Shop.Mollie}/dashboard/{shop.Browser.PaymentId}"));
        Assert.Matches($"\"Barista e-book\"[^}}]*\"value\": \"{ebookLine}\"", dashboard);
        Assert.DoesNotContain(amount.Contains("USD") ? "EUR" : "USD", dashboard);
    }

    [Fact]
    public async Task Lines_of_a_payment_started_from_the_cart_are_converted_into_the_customer_currency()
    {
        await using var shop = await Shop.StartAsync(settings: F("PaymentFlowId", "0", "SupportMultiCurrency", "true"));
        await shop.Browser.PostAsync("/switchcurrency", F("code", "USD"));

        // Starts a credit card payment directly from the Start link.
        await shop.Browser.GetAsync("/Plugins/MolliePayment/Start?method=creditcard");
        var payment = await Steps.PaymentAsync(shop.Browser.PaymentId);

        string Text(JsonNode amount) => $"{amount["value"]} {amount["currency"]}";
        Assert.Equal("53.16 USD", Text(payment["amount"]));
        // The lines add up to the amount: 33.28 + 13.30 + 6.59 - 0.01 = 53.16. The last line makes
        // up the rounding difference.
        Assert.Equal(["Coffee mug 33.28 USD", "Barista e-book 13.30 USD", "Shipping cost 6.59 USD", "Rounding difference -0.01 USD"],
            payment["lines"].AsArray().Select(l => $"{l["description"]} {Text(l["totalAmount"])}"));
    }

    [Fact]
    public async Task Browser_log_is_written_only_with_debug_info_on()
    {
        await using var shop = await Shop.StartAsync(settings: F("showDebugInfo", "true"));
        await RawAsync(shop, "/Admin/MolliePaymentSettings/ClearLogFile");
        async Task<string> Post(string message) => await (await RawAsync(shop, "/Plugins/MolliePayment/ClientLog", F("message", message))).Content.ReadAsStringAsync();

        // An 806-character message with a line break is logged; a blank message is not.
        Assert.Equal("{\"logged\":true}", await Post("mount:\r\n" + new string('x', 800)));
        Assert.Equal("{\"logged\":false}", await Post(" "));
        // The CR LF becomes two spaces and the text is cut to 700 characters: "mount:" plus two
        // spaces is 8, plus 692 x's.
        Assert.Contains("ClientLog [customer 1]: mount:  " + new string('x', 692) + Environment.NewLine, await LogAsync(shop));

        // With debug info off, the endpoint reports false and writes nothing.
        await shop.ConfigureAsync(F("showDebugInfo", "false"));
        Assert.Equal("{\"logged\":false}", await Post("second message"));
        Assert.DoesNotContain("second message", await LogAsync(shop));
    }
}
