/*
 * Prepares what a Mollie payment for a nopCommerce order needs: it resolves the API key, test
 * mode, webhook URL and profile id from plugin settings, fetches the methods Mollie offers and
 * filters them by the plugin's enabled list, reads the shopper's method choice from the order's
 * custom values, and turns order items, shipping, fees and discounts into Mollie lines. Most
 * public methods accept null settings and then fall back to the injected store settings. Profile
 * and method lookups share the static cache through PrepareCacheKey, and line building rounds each
 * line and then appends a balance line so the lines add up to the amount that is charged. Payment
 * creation retries once without lines when Mollie rejects them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Helpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    /// <summary>
    /// Mollie payment manager
    /// </summary>
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        #region Fields

        private readonly IMollieApiClient _apiClient;
        private readonly IAddressService _addressService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ICurrencyService _currencyService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ITaxService _taxService;
        private readonly IPaymentService _paymentService;
        private readonly IGiftCardService _giftCardService;
        private readonly IRewardPointService _rewardPointService;
        private readonly ISettingService _settingService;
        private readonly ILocalizationService _localizationService;
        private readonly ILanguageService _languageService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CurrencySettings _currencySettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly MolliePaymentSettings _molliePaymentSettings;
        /// <summary>
        /// Read once from the settings in the constructor; GetAvailableMethodsAsync checks it to
        /// decide whether to log the filtered method list.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// May be null; when it is present, LogDebugAsync writes to it instead of the standard
        /// logger.
        /// </summary>
        private readonly FNSLogger _zendatraLogger;

        #endregion

        #region Ctor

        public MolliePaymentManager(IMollieApiClient apiClient,
            IAddressService addressService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            IProductService productService,
            IOrderService orderService,
            ICurrencyService currencyService,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ITaxService taxService,
            IPaymentService paymentService,
            IGiftCardService giftCardService,
            IRewardPointService rewardPointService,
            ISettingService settingService,
            ILocalizationService localizationService,
            ILanguageService languageService,
            IOrderProcessingService orderProcessingService,
            IPriceCalculationService priceCalculationService,
            IStaticCacheManager staticCacheManager,
            IWorkContext workContext,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper,
            ILogger logger,
            CurrencySettings currencySettings,
            ShoppingCartSettings shoppingCartSettings,
            MolliePaymentSettings molliePaymentSettings,
            FNSLogger zendatraLogger)
        {
            _apiClient = apiClient;
            _addressService = addressService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _productService = productService;
            _orderService = orderService;
            _currencyService = currencyService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _taxService = taxService;
            _paymentService = paymentService;
            _giftCardService = giftCardService;
            _rewardPointService = rewardPointService;
            _settingService = settingService;
            _localizationService = localizationService;
            _languageService = languageService;
            _orderProcessingService = orderProcessingService;
            _priceCalculationService = priceCalculationService;
            _staticCacheManager = staticCacheManager;
            _workContext = workContext;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            _shoppingCartSettings = shoppingCartSettings;
            _molliePaymentSettings = molliePaymentSettings;
            _showDebugInfo = molliePaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Sends debug text to _zendatraLogger when one was injected and otherwise to the nop
        /// logger as information, never to both.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
                return;
            }

            await _logger.InformationAsync(message);
        }

        /// <summary>
        /// Case-insensitive prefix check where null or whitespace keys give false, so "LIVE_x"
        /// counts as live but an empty key does not.
        /// </summary>
        private static bool IsLiveKey(string apiKey)
        {
            return !string.IsNullOrWhiteSpace(apiKey) && apiKey.StartsWith("live_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule as IsLiveKey, applied to the "test_" prefix.
        /// </summary>
        private static bool IsTestKey(string apiKey)
        {
            return !string.IsNullOrWhiteSpace(apiKey) && apiKey.StartsWith("test_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for non-blank ids that start with MollieDefaults.PaymentIdPrefix, compared
        /// case-insensitively.
        /// </summary>
        private static bool IsPaymentId(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && id.StartsWith(MollieDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Mandate ids are recognised by the "mdt_" prefix under the same rule as payment ids.
        /// </summary>
        private static bool IsMandateId(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && id.StartsWith("mdt_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plain multiplication without rounding, e.g. 10.00 at rate 1.1 gives 11.000; rounding is
        /// left to the caller.
        /// </summary>
        private static decimal ConvertPrice(decimal price, decimal rate)
        {
            return price * rate;
        }

        /// <summary>
        /// Creates the payment; when Mollie rejects the order lines, once more without them.
        /// </summary>
        private async Task<Domain.Api.MolliePayment> CreatePaymentWithRequestAsync(MollieCreatePaymentRequest request, string apiKey)
        {
            // Any failure other than a lines error, or a lines error on a request that carried no
            // lines, propagates unchanged.
            try
            {
                return await _apiClient.CreatePaymentAsync(request, apiKey);
            }
            catch (MollieException exception) when (exception.IsLinesError && request.Lines != null)
            {
                await _logger.WarningAsync("Mollie: order lines rejected, payment created without them: " + exception.Message, exception);
                // The second attempt sends the same request with Lines cleared; if it fails as
                // well, that exception reaches the caller.
                request.Lines = null;
                return await _apiClient.CreatePaymentAsync(request, apiKey);
            }
        }

        /// <summary>
        /// Null or empty input is returned as is; otherwise surrounding whitespace is removed
        /// before cutting, so "  abc  " with maxLength 2 becomes "ab".
        /// </summary>
        private static string TrimTo(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            value = value.Trim();

            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>
        /// Invariant culture keeps a dot separator and two decimals whatever the server culture,
        /// e.g. 1234.5 becomes "1234.50".
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every key built here, profile keys included, gets MollieDefaults.MethodsCacheMinutes as
        /// its lifetime, while keyObjects fill the placeholders of the key template.
        /// </summary>
        private CacheKey PrepareCacheKey(string key, params object[] keyObjects)
        {
            CacheKey cacheKey = _staticCacheManager.PrepareKey(new CacheKey(key), keyObjects);
            cacheKey.CacheTime = MollieDefaults.MethodsCacheMinutes;

            return cacheKey;
        }

        /// <summary>
        /// A blank configured description falls back to "Order {reference}"; with reference "1001"
        /// that yields "Order 1001", while a template without the placeholder such as "Webshop"
        /// yields "Webshop 1001". The result is cut to MollieDefaults.DescriptionMaxLength.
        /// </summary>
        private string BuildDescription(MolliePaymentSettings settings, string orderReference)
        {
            string description = string.IsNullOrWhiteSpace(settings.Description) ? "Order {reference}" : settings.Description;

            if (description.Contains("{reference}"))
                description = description.Replace("{reference}", orderReference ?? string.Empty);
            else
                description = (description + " " + orderReference).Trim();

            return TrimTo(description, MollieDefaults.DescriptionMaxLength);
        }

        /// <summary>
        /// A null customer stores a null customer guid and a null store stores id 0, so metadata is
        /// still built without those entities.
        /// </summary>
        private JObject CreateMetadata(Guid orderGuid, Customer customer, Store store, string mode)
        {
            JObject metadata = new()
            {
                [MollieDefaults.MetadataOrderGuid] = orderGuid.ToString(),
                [MollieDefaults.MetadataCustomerGuid] = customer?.CustomerGuid.ToString(),
                [MollieDefaults.MetadataStoreId] = store?.Id ?? 0,
                [MollieDefaults.MetadataMode] = mode,
            };

            return metadata;
        }

        /// <summary>
        /// Tries the language with the given id, then the current customer's language, then the
        /// working language; the mapped culture is returned only if Mollie's supported locale list
        /// contains it, otherwise null.
        /// </summary>
        private async Task<string> GetDefaultRedirectLocaleAsync(int languageId)
        {
            Language workingLanguage = await _languageService.GetLanguageByIdAsync(languageId);
            if (workingLanguage == null)
                workingLanguage = await _languageService.GetLanguageByIdAsync((await _workContext.GetCurrentCustomerAsync()).LanguageId ?? 0);

            if (workingLanguage == null)
                workingLanguage = await _workContext.GetWorkingLanguageAsync();

            string locale = workingLanguage == null ? null : MollieLocaleHelper.Map(workingLanguage.LanguageCulture);

            return MollieLocaleHelper.SupportedLocales.Contains(locale) ? locale : null;
        }

        /// <summary>
        /// Gets the value for the configured transaction mode, or null for any other mode.
        /// </summary>
        private string GetTransactModeValue(MolliePaymentSettings settings)
        {
            // Only Authorize mode asks for manual capture; every other mode returns null.
            if (settings.TransactMode != TransactMode.Authorize)
                return null;

            return MollieCaptureMode.Manual;
        }

        /// <summary>
        /// Strips spaces and dashes, turns a leading "00" into "+", and keeps the result only in
        /// international form: "0031 6-1234 5678" becomes "+31612345678", while "06 12345678" has
        /// no plus and gives null.
        /// </summary>
        private static string NormalizePhone(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string code = Regex.Replace(value, "[\\s\\-]", string.Empty);
            if (code.StartsWith("00"))
                code = "+" + code.Substring(2);

            return Regex.IsMatch(code, @"^\+[1-9]\d{6,14}$") ? code : null;
        }

        /// <summary>
        /// Country and state are looked up only when their ids are set; the address e-mail wins
        /// over fallbackEmail unless it is blank, and an invalid phone becomes null through
        /// NormalizePhone.
        /// </summary>
        private async Task<MollieAddress> SerializeAddressAsync(Address address, string fallbackEmail)
        {
            if (address == null)
                return null;

            Country country = address.CountryId.HasValue ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
            StateProvince state = address.StateProvinceId.HasValue ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value) : null;

            return new MollieAddress
            {
                GivenName = address.FirstName,
                FamilyName = address.LastName,
                Email = string.IsNullOrWhiteSpace(address.Email) ? fallbackEmail : address.Email,
                Phone = NormalizePhone(address.PhoneNumber),
                OrganizationName = address.Company,
                StreetAndNumber = address.Address1,
                StreetAdditional = address.Address2,
                City = address.City,
                Region = state?.Name,
                PostalCode = address.ZipPostalCode,
                Country = country?.TwoLetterIsoCode,
            };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Loads the Mollie settings for a store
        /// </summary>
        public virtual async Task<MolliePaymentSettings> LoadSettingsAsync(int storeId)
        {
            return await _settingService.LoadSettingAsync<MolliePaymentSettings>(storeId);
        }

        /// <summary>
        /// Gets the configured API key
        /// </summary>
        public virtual string GetApiKey(MolliePaymentSettings settings)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            // A null key becomes an empty string, so callers can test the result with
            // IsNullOrWhiteSpace without a null check.
            return settings.ApiKey?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns true when the settings point to the Mollie test environment
        /// </summary>
        public virtual bool IsTestMode(MolliePaymentSettings settings)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            // The key prefix decides before the UseSandbox flag: a "live_" key is live even when
            // UseSandbox is on, and only a key with neither prefix falls back to the flag.
            string apiKey = GetApiKey(settings);
            if (apiKey.StartsWith("test_", StringComparison.OrdinalIgnoreCase))
                return true;
            if (apiKey.StartsWith("live_", StringComparison.OrdinalIgnoreCase))
                return false;

            return settings.UseSandbox;
        }

        /// <summary>
        /// Gets the webhook URL that Mollie will notify on payment status changes
        /// </summary>
        public virtual string GetWebhookUrl(MolliePaymentSettings settings)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            // Appending a slash when it is missing keeps the store location and
            // MollieDefaults.WebhookUrl from running together.
            string storeLocation = _webHelper.GetStoreLocation(null);
            if (!storeLocation.EndsWith("/"))
                storeLocation += "/";

            return storeLocation + MollieDefaults.WebhookUrl;
        }

        /// <summary>
        /// Gets the profile id to use when creating payments
        /// </summary>
        public virtual async Task<string> GetProfileIdAsync(MolliePaymentSettings settings)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            // A configured profile id wins and is returned trimmed, without any API call or cache
            // lookup.
            if (!string.IsNullOrWhiteSpace(settings.ProfileId))
                return settings.ProfileId.Trim();

            string apiKey = GetApiKey(settings);
            if (string.IsNullOrWhiteSpace(apiKey))
                return null;

            // The key's hash code separates cache entries per API key; a blank key has already
            // returned null above without touching the cache.
            CacheKey cacheKey = PrepareCacheKey(MollieDefaults.ProfileCacheKey, apiKey.GetHashCode());
            return await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                try
                {
                    MollieProfile profile = await _apiClient.GetCurrentProfileAsync(apiKey);
                    // A null profile or a failed call yields null, which callers receive as no
                    // profile; lookup errors are logged as warnings and not rethrown.
                    return profile?.Id;
                }
                catch (Exception exception)
                {
                    await _logger.WarningAsync("Mollie: Could not resolve the current profile: " + exception.Message, exception);
                    return null;
                }
            });
        }

        /// <summary>
        /// Checks whether a method is enabled in the plugin configuration
        /// </summary>
        public virtual bool IsMethodEnabled(MolliePaymentSettings settings, string methodId)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            if (string.IsNullOrWhiteSpace(methodId))
                return false;

            // An empty enabled list means no restriction, so every non-blank method id counts as
            // enabled.
            if (string.IsNullOrWhiteSpace(settings.EnabledMethods))
                return true;

            // Entries may be separated by commas or semicolons with spaces around them, e.g.
            // "ideal; creditcard" enables "iDEAL" and "creditcard" because the match ignores case.
            return settings.EnabledMethods
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(id => id.Trim().Equals(methodId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the methods available for the current order (cached per amount/currency/country)
        /// </summary>
        public virtual async Task<IList<MollieMethod>> GetAvailableMethodsAsync(MolliePaymentSettings settings,
            decimal amount, string currencyCode, string locale, string billingCountry, bool recurring)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            string apiKey = GetApiKey(settings);
            if (string.IsNullOrWhiteSpace(apiKey))
                return new List<MollieMethod>();

            MollieAmount mollieAmount = MollieAmount.Create(amount, currencyCode);
            // Recurring checkouts send MollieSequenceType.First to ask for methods that can start
            // a sequence; other checkouts send no sequence type.
            string sequenceType = recurring ? MollieSequenceType.First : null;

            // Every parameter that changes Mollie's answer is part of the key, with null locale,
            // country and sequence type turned into empty strings, so different amounts,
            // currencies or countries do not share a cached list.
            CacheKey cacheKey = PrepareCacheKey(MollieDefaults.MethodsCacheKey,
                apiKey.GetHashCode(),
                mollieAmount.Value,
                mollieAmount.Currency,
                locale ?? string.Empty,
                billingCountry ?? string.Empty,
                sequenceType ?? string.Empty);

            IList<MollieMethod> allMethods = await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                try
                {
                    return await _apiClient.GetMethodsAsync(mollieAmount, locale, billingCountry, sequenceType, apiKey, true);
                }
                catch (Exception exception)
                {
                    await _logger.ErrorAsync("Mollie: Could not retrieve payment methods: " + exception.Message, exception);
                    //not cached, so the next checkout asks Mollie again
                    return null;
                }
            });

            // The filter runs on each call rather than inside the cached value, so a change to the
            // enabled list takes effect without clearing cached Mollie answers; null entries and
            // methods without an id are dropped.
            List<MollieMethod> result = (allMethods ?? new List<MollieMethod>())
                .Where(method => method != null && !string.IsNullOrWhiteSpace(method.Id) && IsMethodEnabled(settings, method.Id))
                .ToList();

            if (_showDebugInfo)
                await LogDebugAsync($"Mollie: Available methods for {mollieAmount}, locale {locale}, country {billingCountry}, recurring {sequenceType}: {string.Join(", ", result.Select(m => m.Id))}");

            return result;
        }

        /// <summary>
        /// Gets all methods for the admin method configuration screen
        /// </summary>
        public virtual async Task<IList<MollieMethod>> GetAllMethodsAsync(MolliePaymentSettings settings)
        {
            if (settings == null)
                settings = _molliePaymentSettings;

            string apiKey = GetApiKey(settings);
            if (string.IsNullOrWhiteSpace(apiKey))
                return new List<MollieMethod>();

            // Language id 0 is passed, so unless a language has that id the customer's or the
            // working language decides the locale.
            string locale = await GetDefaultRedirectLocaleAsync(0);
            IList<MollieMethod> methods = await _apiClient.GetAllMethodsAsync(locale, apiKey);

            // This lookup does not use the cache, and a null answer becomes an empty list.
            return methods ?? new List<MollieMethod>();
        }

        /// <summary>
        /// Reads the selected method and issuer from the order's custom values
        /// </summary>
        public virtual MollieMethodSelection GetSelectionFromOrder(Order order)
        {
            MollieMethodSelection selection = new();

            // No order or no custom values gives an empty selection rather than null.
            if (order == null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
                return selection;

            try
            {
                CustomValues customValues = new();
                customValues.FillByXml(order.CustomValuesXml);
                // Names are matched case-insensitively, and a missing entry leaves Method or
                // Issuer null.
                selection.Method = customValues.FirstOrDefault(value => string.Equals(value.Name, MollieDefaults.MethodCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;
                selection.Issuer = customValues.FirstOrDefault(value => string.Equals(value.Name, MollieDefaults.IssuerCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;
            }
            catch
            {
                // Any parse failure yields a fresh empty selection, discarding values read before
                // the failure.
                return new MollieMethodSelection();
            }

            return selection;
        }

        /// <summary>
        /// Applies a method selection to a payment request (method, issuer and card token)
        /// </summary>
        private void ApplySelection(MollieCreatePaymentRequest request, MollieMethodSelection selection, MolliePaymentSettings settings)
        {
            // Nothing is applied without a chosen method; when settings are given, only the
            // DirectCheckout flow applies the selection, while null settings do not block it.
            if (request == null || selection == null || !selection.HasMethod)
                return;

            if (settings != null && settings.PaymentFlow != PaymentFlow.DirectCheckout)
                return;

            // Method ids are sent trimmed and in lower case, so "CreditCard" is compared and sent
            // as "creditcard".
            request.Method = selection.Method.Trim().ToLowerInvariant();

            if (!string.IsNullOrWhiteSpace(selection.Issuer))
                request.Issuer = selection.Issuer.Trim();

            // A card token is passed only for the credit card method; for any other method a token
            // in the selection is ignored.
            if (request.Method == MollieMethodId.CreditCard && !string.IsNullOrWhiteSpace(selection.CardToken))
                request.CardToken = selection.CardToken.Trim();
        }

        /// <summary>
        /// Gets the amount that is charged: a primary-currency amount converted into the given currency
        /// when multi-currency checkout is used, otherwise in the primary store currency.
        /// </summary>
        public virtual async Task<(decimal amount, Currency currency)> GetCurrencyAmountAsync(decimal amount, string currencyCode, bool supportMultiCurrency)
        {
            // Delegates to the CalcAsync overload that takes a currency code.
            return await CalcAsync(amount, currencyCode, supportMultiCurrency);
        }

        /// <summary>
        /// Gets the amount and the Mollie currency to charge an order in. When the shop supports multiple
        /// currencies, the order's (primary-currency) amount is converted with the order's currency rate.
        /// </summary>
        public virtual async Task<(decimal amount, Currency currency)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency)
        {
            // Delegates to the CalcAsync overload that takes the order itself.
            return await CalcAsync(amount, order, supportMultiCurrency);
        }

        /// <summary>
        /// Gets the rate to convert a store amount (1 store currency = rate x order currency) while
        /// building order lines.
        /// </summary>
        private static decimal GetCurrencyRate(Order order, Currency currency, bool supportMultiCurrency)
        {
            // Without multi-currency, or with a non-positive order rate, amounts stay unconverted
            // at rate 1.
            if (!supportMultiCurrency || order.CurrencyRate <= 0)
                return 1;

            // The rate is used only when the order was placed in the charged currency: an order
            // with CustomerCurrencyCode "USD" and CurrencyRate 1.1 gives 1.1 when charging USD and
            // 1 when charging EUR.
            if (!string.Equals(order.CustomerCurrencyCode, currency.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                return 1;

            return order.CurrencyRate;
        }

        /// <summary>
        /// Builds a single order line with rounded unit price, discount, total, VAT and VAT rate.
        /// </summary>
        private MollieLine CreateLine(string type, string description, int quantity, decimal totalAmount, decimal totalAmountExclTax, string currencyCode, string sku = null)
        {
            // A quantity below 1 is treated as 1, which also keeps the unit price division from
            // dividing by zero.
            if (quantity < 1)
                quantity = 1;

            // Totals are rounded to the currency's decimals first, so the unit price and VAT are
            // derived from the amounts Mollie will see.
            int decimals = MollieAmount.GetDecimals(currencyCode);
            totalAmount = Math.Round(totalAmount, decimals, MidpointRounding.AwayFromZero);
            totalAmountExclTax = Math.Round(totalAmountExclTax, decimals, MidpointRounding.AwayFromZero);

            // For example 10.01 over 3 units rounds to 3.34, summing to 10.02, more than 10.01, so
            // a discount of 0.01 is recorded and the total stays 10.01; 10.00 over 3 gives 3.33
            // and 9.99, so the total is lowered to 9.99.
            decimal roundedUnitPrice = Math.Round(totalAmount / quantity, decimals, MidpointRounding.AwayFromZero);
            decimal roundedSum = roundedUnitPrice * quantity;

            // A surplus of the rounded unit prices over the total becomes a discount.
            decimal? discountAmount = null;
            // The discount branch needs a non-negative total; for negative totals, such as
            // discount lines, any mismatch moves the total to the rounded sum instead.
            if (roundedSum > totalAmount && totalAmount >= decimal.Zero)
            {
                discountAmount = roundedSum - totalAmount;
            }
            else if (roundedSum != totalAmount)
            {
                totalAmount = roundedSum;
            }

            decimal vatRate = 0;
            // The VAT rate comes from the incl/excl ratio: 12.10 against 10.00 gives 21.00; zero
            // amounts, or an excl-tax value larger in size than the incl-tax value, leave the rate
            // at 0.
            if (totalAmountExclTax != decimal.Zero && totalAmount != decimal.Zero && Math.Abs(totalAmount) >= Math.Abs(totalAmountExclTax))
                vatRate = Math.Round(((totalAmount / totalAmountExclTax) - 1) * 100, 2, MidpointRounding.AwayFromZero);

            // A negative ratio, possible when the two totals have opposite signs, is clamped to 0.
            if (vatRate < 0)
                vatRate = 0;

            // VAT is taken out of the gross total: 12.10 at 21% gives 12.10 × 21 / 121 = 2.10.
            decimal vatAmount = Math.Round(totalAmount * vatRate / (100 + vatRate), decimals, MidpointRounding.AwayFromZero);

            return new MollieLine
            {
                Type = type,
                Description = TrimTo(string.IsNullOrWhiteSpace(description) ? type : description, 255),
                Quantity = quantity,
                UnitPrice = MollieAmount.Create(roundedUnitPrice, currencyCode),
                DiscountAmount = discountAmount.HasValue ? MollieAmount.Create(discountAmount.Value, currencyCode) : null,
                TotalAmount = MollieAmount.Create(totalAmount, currencyCode),
                VatRate = vatRate.ToString("0.00", CultureInfo.InvariantCulture),
                VatAmount = MollieAmount.Create(vatAmount, currencyCode),
                Sku = string.IsNullOrWhiteSpace(sku) ? null : TrimTo(sku, 64),
            };
        }

        /// <summary>
        /// Adds an order line so the order lines add up to the target amount (rounding compensation).
        /// </summary>
        private void AppendBalanceLine(List<MollieLine> lines, decimal targetAmount, string currencyCode)
        {
            // Nothing is added when there are no lines to balance.
            if (lines == null || !lines.Any())
                return;

            // Only TotalAmount is summed, so discounts recorded in DiscountAmount by CreateLine
            // are not subtracted here.
            decimal currentTotal = lines.Sum(l => l.TotalAmount.ToDecimal());
            // For example a target of 50.00 with lines summing to 49.99 gives 0.01, appended as a
            // surcharge line; a difference of -0.01 becomes a discount line instead.
            decimal difference = MollieAmount.RoundAmount(targetAmount - currentTotal, currencyCode);

            // Differences below half a cent count as rounded away and add no line.
            if (Math.Abs(difference) < 0.005m)
                return;

            lines.Add(new MollieLine
            {
                Type = difference > decimal.Zero ? MollieLineType.Surcharge : MollieLineType.Discount,
                Description = "Rounding difference",
                Quantity = 1,
                UnitPrice = MollieAmount.Create(difference, currencyCode),
                TotalAmount = MollieAmount.Create(difference, currencyCode),
                VatRate = "0.00",
                VatAmount = MollieAmount.Create(decimal.Zero, currencyCode),
            });
        }

        /// <summary>
        /// Builds the itemized order lines (products, shipping, payment fees and discounts)
        /// so Mollie's checkout shows and charges the cart contents.
        /// All amounts are converted with the order exchange rate and rounded, so the lines add up
        /// exactly to the converted order total.
        /// </summary>
        private async Task<List<MollieLine>> BuildOrderLinesAsync(Order order, Currency currency, decimal amount, bool supportMultiCurrency)
        {
            string isoCode = currency.CurrencyCode;

            List<OrderItem> productRows = (await _orderService.GetOrderItemsAsync(order.Id))
                .ToList();

            // An order without items yields null instead of an empty list.
            if (!productRows.Any())
                return null;

            // One rate is used for every line, so all lines are converted the same way.
            decimal rate = GetCurrencyRate(order, currency, supportMultiCurrency);
            List<MollieLine> lines = new();

            foreach (OrderItem orderItem in productRows)
            {
                Product product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                // A product that can't be loaded still yields a line named by its id, and its SKU
                // is then null.
                string name = product?.Name ?? "Product #" + orderItem.ProductId;

                // The order item's PriceInclTax and PriceExclTax are passed as line totals;
                // CreateLine divides them by quantity to get the unit price.
                lines.Add(CreateLine(MollieLineType.PhysicalProduct, name, orderItem.Quantity,
                    orderItem.PriceInclTax * rate,
                    orderItem.PriceExclTax * rate,
                    isoCode,
                    product?.Sku));
            }

            // Shipping and, below, the payment fee become lines only when their incl-tax amount is
            // positive.
            if (order.OrderShippingInclTax > decimal.Zero)
                lines.Add(CreateLine(MollieLineType.Shipping, "Shipping", 1, order.OrderShippingInclTax * rate, order.OrderShippingExclTax * rate, isoCode));

            if (order.PaymentMethodAdditionalFeeInclTax > decimal.Zero)
                lines.Add(CreateLine(MollieLineType.Surcharge, "Payment method fee", 1, order.PaymentMethodAdditionalFeeInclTax * rate, order.PaymentMethodAdditionalFeeExclTax * rate, isoCode));

            // The order discount is negated for both totals, so its line is negative and
            // CreateLine gives it a 0 VAT rate.
            if (order.OrderDiscount > decimal.Zero)
                lines.Add(CreateLine(MollieLineType.Discount, "Discount", 1, -order.OrderDiscount * rate, -order.OrderDiscount * rate, isoCode));

            // Compensates for per-line rounding and any other gap between the itemized lines and
            // the charged amount, so the lines add up to that amount.
            AppendBalanceLine(lines, amount, isoCode);

            return lines;
        }

        #endregion
    }
}
