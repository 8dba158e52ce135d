/*
 * Renders the Mollie payment panel shown during nopCommerce checkout. InvokeAsync loads the
 * store's plugin settings and builds a PaymentInfoModel with a redirection tip. It then runs a
 * chain of checks: license, API key, flow and mode, cart, order total, minimum amounts and billing
 * address. Whenever a check stops rendering, it returns the view early with the warnings gathered
 * so far. Once every check passes and the flow is direct checkout, PopulateDirectCheckoutAsync
 * fills the model with the available Mollie methods and their issuers, and InvokeAsync then adds
 * route URLs for starting payment and client logging. Debug messages pass through a private helper
 * that is gated by the debug setting.
 */
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Helpers;
using MelveVo.Plugin.Payments.MolliePayment.Models;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Microsoft.AspNetCore.Routing;
using System.Net;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Web.Framework.Components;
using Microsoft.Extensions.Primitives;

namespace MelveVo.Plugin.Payments.MolliePayment.Components;

/// <summary>
/// The Name given here is the name the checkout views use to invoke this component, independent of
/// the class name.
/// </summary>
[ViewComponent(Name = "MolliePayment")]
public class MolliePaymentViewComponent : NopViewComponent
{
    #region ZENDATRALogger
    /// <summary>
    /// Returns without logging when debug info is off or no logger was injected, so callers can
    /// call it without checking either condition.
    /// </summary>
    private async Task ZENDATRALoggerAsync(string message)
    {
        if (!_showDebugInfo || (_zendatraLogger == null))
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }
    #endregion

    #region Fields

    private readonly IMolliePaymentManager _molliePaymentManager;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ICurrencyService _currencyService;
    private readonly ICountryService _countryService;
    private readonly ICustomerService _customerService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ILocalizationService _localizationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly OrderSettings _orderSettings;
    private readonly MolliePaymentSettings _settings;
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Read once in the constructor from the injected settings instance, not from the
    /// store-specific settings that InvokeAsync loads; it gates the debug logs and the client log
    /// URL.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly FNSLogger _zendatraLogger;

    #endregion

    #region Ctor

    public MolliePaymentViewComponent(
        IMolliePaymentManager molliePaymentManager,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ICurrencyService currencyService,
        ICountryService countryService,
        ICustomerService customerService,
        IOrderProcessingService orderProcessingService,
        ILocalizationService localizationService,
        IPriceFormatter priceFormatter,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        OrderSettings orderSettings,
        MolliePaymentSettings molliePaymentSettings,
        TestDataPlugin vsn,
        FNSLogger zendatraLogger)
    {
        _molliePaymentManager = molliePaymentManager;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _currencyService = currencyService;
        _countryService = countryService;
        _customerService = customerService;
        _orderProcessingService = orderProcessingService;
        _localizationService = localizationService;
        _priceFormatter = priceFormatter;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _orderSettings = orderSettings;
        _settings = molliePaymentSettings;
        _testDataPlugin = vsn;
        _showDebugInfo = molliePaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Renders the info displayed to the customer during checkout.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        // Settings are loaded for the current store, so each store in a multi-store install uses
        // its own flow, order mode and keys.
        var settings = await _molliePaymentManager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            PaymentFlow = settings.PaymentFlow
        };

        // The tip is computed before any check, so every early-return view below still carries it.
        model.RedirectionTip = await GetRedirectionTipHtmlAsync(settings, store.Id);

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Payments", "MolliePayment", "PaymentInfo");

        LicenseStatus licenseStatus;
        // If the license lookup throws, the error is logged and the status is treated as
        // Registered, so checkout rendering continues; a failure inside the logging itself is
        // swallowed.
        try
        {
            licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception exLicence)
        {
            try { await _logger.ErrorAsync(exLicence.Message, exLicence); } catch { }
            licenseStatus = LicenseStatus.Registered;
        }
        // Only these two statuses block the panel; the view then shows just the license message
        // and no payment methods.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return View(viewPath, model);
        }

        // Without an API key no Mollie call can succeed, so the panel stops here with a
        // configuration warning.
        if (string.IsNullOrWhiteSpace(_molliePaymentManager.GetApiKey(settings)))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.MolliePayment.Fields.ApiKey.Required"));
            return View(viewPath, model);
        }

        // Direct checkout means the methods are listed and selected on the store page rather than
        // on the Mollie page.
        var directCheckout = settings.PaymentFlow == PaymentFlow.DirectCheckout;

        // Outside direct checkout in this mode only the redirection tip is rendered.
        if (!directCheckout && settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            return View(viewPath, model);

        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        // An empty cart has nothing to pay for, so the remaining checks are skipped.
        if (!cart.Any())
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Checkout.Cart.Empty"));
            return View(viewPath, model);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        // Only the total is used from the tuple; a null total stops rendering because no payment
        // amount can be derived.
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (!orderTotal.HasValue)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.MolliePayment.PaymentInfo.MissingOrderTotal"));
            return View(viewPath, model);
        }

        // Both minimum checks always run, so a cart can collect two warnings here. Each threshold
        // is stored in the primary store currency and is converted to the working currency before
        // it is formatted into the message.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.MolliePayment.PaymentInfo.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }
        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.MolliePayment.PaymentInfo.MinOrderTotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        // A missing billing address is only collected as a warning here; with the other warnings
        // it stops rendering before PopulateDirectCheckoutAsync runs.
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress == null)
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.MolliePayment.PaymentInfo.MissingBillingAddress"));

        // Exit antes de la llamada a Mollie
        if (model.Warnings.Any())
            return View(viewPath, model);

        // This is the only path that queries Mollie for methods, so redirect flows render with an
        // empty method list.
        if (directCheckout)
        {
            await PopulateDirectCheckoutAsync(model, settings, cart, billingAddress);
        }
        // In after-payment mode the view needs a route to start payment before any order exists.
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            model.StartPaymentUrl = Url.RouteUrl(MollieDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
        }
        // The client log route is exposed only when debug is on and the model still uses Mollie
        // Components; PopulateDirectCheckoutAsync turns that flag off when no profile id is
        // available.
        if (_showDebugInfo && model.UseMollieComponents)
        {
            model.ClientLogUrl = Url.RouteUrl(MollieDefaults.ClientLogRoute, null, _webHelper.GetCurrentRequestProtocol());
        }

        string controllerName;
        try
        {
            // A missing controller value becomes an empty string, and a non-string value makes the
            // cast throw and lands in the catch, so both count as not checkout.
            controllerName = (string?)RouteData.Values["controller"] ?? "";
        }
        catch
        {
            controllerName = "";
        }
        // The comparison ignores case, so "Checkout" also matches; any other controller sets
        // ExternalCheckoutPlugin, which tells the view it is rendered outside the standard
        // checkout controller.
        if (!controllerName.Equals("checkout", StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }

        if (_showDebugInfo)
            await ZENDATRALoggerAsync($"InvokeAsync: controller={controllerName}, PaymentFlow={settings.PaymentFlow}, CreateOrderMode={settings.CreateOrderMode} CreateOrderMode.AfterPayment={model.StartPaymentUrl}, orderTotal={orderTotal}, methods={model.Methods.Count}");

        return View(viewPath, model);
    }

    /// <summary>
    /// Resolves the localized redirection tip shown on the checkout page, already HTML-encoded.
    /// Falls back to the resource string for the active payment flow when the tip is not configured.
    /// </summary>
    private async Task<string> GetRedirectionTipHtmlAsync(MolliePaymentSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        // The store-localized setting takes priority; the resource fallback is chosen by payment
        // flow, so direct and redirect checkouts get different default texts.
        var tip = await _localizationService.GetLocalizedSettingAsync(settings, s => s.RedirectionTip, language.Id, storeId);
        if (string.IsNullOrWhiteSpace(tip))
        {
            var tipKey = settings.PaymentFlow == PaymentFlow.DirectCheckout
                ? "Plugins.Payments.MolliePayment.PaymentInfo.RedirectionTip"
                : "Plugins.Payments.MolliePayment.PaymentInfo.RedirectionTipRedirection";
            tip = await _localizationService.GetResourceAsync(tipKey);
        }

        // The tip is HTML-encoded before it is wrapped in a paragraph, so markup typed into the
        // setting is displayed as text; an empty result returns an empty string.
        return string.IsNullOrWhiteSpace(tip) ? "" : $"<p>{WebUtility.HtmlEncode(tip)}</p>";
    }

    /// <summary>
    /// Loads the payment methods available for the current cart and fills the display model.
    /// Methods that use Mollie Components get their card components instantiated on the checkout page.
    /// </summary>
    private async Task PopulateDirectCheckoutAsync(
        PaymentInfoModel model,
        MolliePaymentSettings settings,
        IList<ShoppingCartItem> cart,
        Address? billingAddress)
    {
        // Set up front and cleared further down only when card components cannot be instantiated.
        model.UseMollieComponents = true;
        model.TestMode = _molliePaymentManager.IsTestMode(settings);

        // Display the checkout in the customer's working language.
        var language = await _workContext.GetWorkingLanguageAsync();
        // The null-conditional passes a null culture to the mapper when no working language is
        // resolved.
        model.Locale = MollieLocaleHelper.Map(language?.LanguageCulture);

        // The total is recomputed here; a null total returns with an empty method list and adds no
        // warning.
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (!orderTotal.HasValue)
            return;
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // The manager decides the charged amount and currency from the order total, the working
        // currency code and SupportMultiCurrency, so the returned currency can differ from the
        // working one.
        var (amount, currency) = await _molliePaymentManager.GetCurrencyAmountAsync(orderTotal.Value, workingCurrency.CurrencyCode, settings.SupportMultiCurrency);

        // The country is looked up only when the billing address has a country id; its two-letter
        // code is upper-cased before it is passed as a filter.
        var country = billingAddress?.CountryId != null
            ? await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value)
            : null;
        var isRecurring = await _molliePaymentManager.IsRecurringCartAsync(cart);

        IList<MollieMethod> methods;
        try
        {
            // Amount, currency, locale, country and the recurring flag are all handed to the
            // manager, which returns only the methods that fit this cart.
            methods = await _molliePaymentManager.GetAvailableMethodsAsync(
                settings,
                amount,
                currency.CurrencyCode,
                model.Locale,
                country?.TwoLetterIsoCode?.ToUpperInvariant(),
                isRecurring);
        }
        catch (Exception ex)
        {
            // A failed method lookup is logged and the method returns, leaving Methods empty while
            // UseMollieComponents stays true.
            await _logger.ErrorAsync($"{MollieDefaults.SystemName} checkout: {ex.Message}", ex);
            return;
        }

        foreach (var method in methods)
        {
            // Methods the helper identifies as wallets are left out of the selection list.
            if (MollieMethodId.IsWallet(method.Id)) continue;
            // Description falls back to the method id, and the image prefers SVG, then the 2x
            // size, then the 1x size. Card components are shown only for the credit card method.
            var methodModel = new MollieMethodModel
            {
                Id = method.Id,
                Description = string.IsNullOrWhiteSpace(method.Description) ? method.Id : method.Description,
                ImageUrl = method.Image?.Svg ?? method.Image?.Size2x ?? method.Image?.Size1x,
                ShowCardComponents = MolliePaymentStatus.Is(method.Id, MollieMethodId.CreditCard)
            };

            // A null issuer list counts as empty; issuers without an id are skipped, and a blank
            // issuer name falls back to the id.
            foreach (var issuer in method.Issuers ?? new List<MollieIssuer>())
            {
                if (string.IsNullOrWhiteSpace(issuer?.Id)) continue;
                methodModel.Issuers.Add(new MollieIssuerModel
                {
                    Id = issuer.Id,
                    Name = string.IsNullOrWhiteSpace(issuer.Name) ? issuer.Id : issuer.Name,
                    ImageUrl = issuer.Image?.Svg ?? issuer.Image?.Size2x ?? issuer.Image?.Size1x
                });
            }

            model.Methods.Add(methodModel);
        }

        // A profile id is fetched only when at least one method shows card components.
        if (model.Methods.Any(m => m.ShowCardComponents))
        {
            model.ProfileId = await _molliePaymentManager.GetProfileIdAsync(settings);

            // Without a profile id the Mollie SDK cannot instantiate the card components,
            // so the checkout falls back to the selection list (details entered on the Mollie page).
            if (string.IsNullOrWhiteSpace(model.ProfileId))
            {
                // Card components are turned off on every method and on the model together, so the
                // view consistently falls back to the plain selection list.
                foreach (var method in model.Methods.Where(m => m.ShowCardComponents))
                    method.ShowCardComponents = false;
                model.UseMollieComponents = false;
            }
        }
        // The first listed method is preselected; with no methods the selection stays null.
        model.SelectedMethod = model.Methods.FirstOrDefault()?.Id;

        if (_showDebugInfo)
            await ZENDATRALoggerAsync($"PopulateDirectCheckout: amount={amount}, currency={currency.CurrencyCode}, locale={model.Locale}, country={country?.TwoLetterIsoCode}, recurring={isRecurring}, profileId={model.ProfileId}, methods={string.Join(",", model.Methods.Select(m => m.Id))}");
    }

    #endregion
}
