/*
 * Creates Mollie payments for placed orders, for carts before an order exists and for recurring
 * charges, and maps payments back to orders. The order and cart paths share steps. They load store
 * settings and API key, compute and round the amount, and build a request with addresses, optional
 * lines and a method selection. Recurring purchases are marked as the first payment of a sequence
 * tied to a Mollie customer, and the request goes through CreatePaymentWithRequestAsync. The
 * recurring path resolves a customer and mandate with fallbacks and calls the API client directly.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    /// <summary>
    /// Implements high-level Mollie payment operations.
    /// </summary>
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        /// <summary>
        /// Creates a payment for an existing nopCommerce order.
        /// </summary>
        public virtual async Task<MolliePayment.Domain.Api.MolliePayment> CreatePaymentForOrderAsync(
            Order order,
            Customer customer,
            Store store,
            string redirectUrl,
            string cancelUrl,
            MollieMethodSelection selection = null)
        {
            // Only the order is checked; customer may be null for the address emails, but a
            // recurring order passes it to GetOrCreateMollieCustomerIdAsync, which throws on null.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Settings and API key come from the order's store; the store argument is only used
            // for metadata and the Mollie customer.
            var settings = await LoadSettingsAsync(order.StoreId);
            var apiKey = GetApiKey(settings);
            // Starts from the order total; the rounded result is also what GetLinesAsync receives
            // as its target amount.
            var (amount, currency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);

            // Apply rounding
            amount = MollieAmount.RoundAmount(amount, currency.CurrencyCode);

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            // Orders without a shipping address pass null to BuildAddressAsync for the shipping
            // side.
            var shippingAddress = order.ShippingAddressId == null ? null : await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);

            // Metadata is built from the order GUID, customer, store and the BeforePayment mode
            // name; the locale follows the order's customer language.
            var request = new MollieCreatePaymentRequest
            {
                Amount = MollieAmount.Create(amount, currency.CurrencyCode),
                Description = BuildDescription(settings, order.CustomOrderNumber),
                RedirectUrl = redirectUrl,
                CancelUrl = cancelUrl,
                WebhookUrl = GetWebhookUrl(settings),
                Locale = await GetDefaultRedirectLocaleAsync(order.CustomerLanguageId),
                Metadata = CreateMetadata(order.OrderGuid, customer, store, CreateOrderMode.BeforePayment.ToString()),
                CaptureMode = GetTransactModeValue(settings),
                BillingAddress = await BuildAddressAsync(billingAddress, customer?.Email),
                ShippingAddress = await BuildAddressAsync(shippingAddress, customer?.Email)
            };

            if (settings.SendOrderLines)
                request.Lines = await GetLinesAsync(order, currency, amount, settings.SupportMultiCurrency);

            // An explicit selection wins; otherwise GetSelectionFromOrder derives one from the
            // order.
            ApplySelection(request, selection ?? GetSelectionFromOrder(order), settings);

            // Recurring order? Its first payment creates the mandate (sequenceType=first).
            if (await IsRecurringOrderAsync(order))
            {
                request.SequenceType = MollieSequenceType.First;
                request.CustomerId = await GetOrCreateMollieCustomerIdAsync(customer, store, settings);
                // Cleared after GetTransactModeValue filled it, so a first payment of a sequence
                // goes out without a capture mode whatever the settings say.
                request.CaptureMode = null;
            }

            if (_showDebugInfo)
                await LogDebugAsync($"CreatePaymentForOrder: orderId={order.Id}, amount={request.Amount}, flow={settings.PaymentFlow}, method={request.Method ?? "<none>"}, issuer={request.Issuer}, cardToken={(string.IsNullOrEmpty(request.CardToken) ? "<none>" : "<set>")}, lines={request.Lines?.Count ?? 0}");

            return await CreatePaymentWithRequestAsync(request, apiKey);
        }

        /// <summary>
        /// Creates a payment for a shopping cart before the order is placed.
        /// </summary>
        public virtual async Task<MolliePayment.Domain.Api.MolliePayment> CreatePaymentForCartAsync(
            IList<ShoppingCartItem> cart,
            Customer customer,
            Store store,
            Guid orderGuid,
            string redirectUrl,
            string cancelUrl,
            MollieMethodSelection selection = null)
        {
            // A null or empty cart stops here with a localized NopException before any settings or
            // API work.
            if (cart == null || !cart.Any())
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Errors.EmptyCart"));

            // Unlike the order path, settings come from the store argument, so store must not be
            // null.
            var settings = await LoadSettingsAsync(store.Id);
            var apiKey = GetApiKey(settings);

            // Only the cart total from the tuple is used; a null total raises a localized
            // NopException.
            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (!orderTotal.HasValue)
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Errors.TotalNotCalculated"));

            var currency = await _workContext.GetWorkingCurrencyAsync();
            // Rounding and the request use the returned mollieCurrency, not the working currency
            // passed in.
            var (amount, mollieCurrency) = await GetCurrencyAmountAsync(orderTotal.Value, currency.CurrencyCode, settings.SupportMultiCurrency);
            amount = MollieAmount.RoundAmount(amount, mollieCurrency.CurrencyCode);

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            var shippingAddress = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) ? await _customerService.GetCustomerShippingAddressAsync(customer) : null;

            // No order number exists yet, so the description uses the first eight characters of
            // the GUID, uppercased: 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives 3F2504E0.
            var orderNumber = orderGuid.ToString().Substring(0, 8).ToUpperInvariant();

            // Metadata uses the AfterPayment mode name and the passed order GUID.
            var request = new MollieCreatePaymentRequest
            {
                Amount = MollieAmount.Create(amount, mollieCurrency.CurrencyCode),
                Description = BuildDescription(settings, orderNumber),
                RedirectUrl = redirectUrl,
                CancelUrl = cancelUrl,
                WebhookUrl = GetWebhookUrl(settings),
                Locale = await GetDefaultRedirectLocaleAsync(0), // Default for cart
                Metadata = CreateMetadata(orderGuid, customer, store, CreateOrderMode.AfterPayment.ToString()),
                CaptureMode = GetTransactModeValue(settings),
                BillingAddress = await BuildAddressAsync(billingAddress, customer?.Email),
                ShippingAddress = await BuildAddressAsync(shippingAddress, customer?.Email)
            };

            // Cart lines come from GetMolliePaymentLinesAsync, with the customer and the rounded
            // amount.
            if (settings.SendOrderLines)
                request.Lines = await GetMolliePaymentLinesAsync(mollieCurrency, cart, customer, amount);

            // Applied as passed, with no fallback, since there is no order to derive a selection
            // from.
            ApplySelection(request, selection, settings);

            // Recurring cart? Its first payment creates the mandate (sequenceType=first).
            if (await IsRecurringCartAsync(cart))
            {
                request.SequenceType = MollieSequenceType.First;
                request.CustomerId = await GetOrCreateMollieCustomerIdAsync(customer, store, settings);
                request.CaptureMode = null;
            }

            if (_showDebugInfo)
                await LogDebugAsync($"CreatePaymentForCart: guid={orderGuid}, amount={request.Amount}, flow={settings.PaymentFlow}, method={request.Method ?? "<none>"}, issuer={request.Issuer}, cardToken={(string.IsNullOrEmpty(request.CardToken) ? "<none>" : "<set>")}, lines={request.Lines?.Count ?? 0}");

            return await CreatePaymentWithRequestAsync(request, apiKey);
        }

        /// <summary>
        /// Creates a recurring payment (subscription charge) via Mollie recurring sequence.
        /// </summary>
        public virtual async Task<MolliePayment.Domain.Api.MolliePayment> CreateRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest, Order initialOrder, MolliePaymentSettings settings)
        {
            // Both the request and the initial order are required; missing settings are loaded
            // from the initial order's store.
            if (processPaymentRequest == null)
                throw new ArgumentNullException(nameof(processPaymentRequest));

            if (initialOrder == null)
                throw new ArgumentNullException(nameof(initialOrder));

            if (settings == null)
                settings = await LoadSettingsAsync(initialOrder.StoreId);

            var apiKey = GetApiKey(settings);

            var customer = await _customerService.GetCustomerByIdAsync(initialOrder.CustomerId);
            // Metadata uses the store of the current request context, while the Mollie customer on
            // the next line is resolved against the initial order's store.
            var store = await _storeContext.GetCurrentStoreAsync();

            // May create a new Mollie customer; a null customer from the lookup above makes it
            // throw.
            var mollieCustomerId = await GetOrCreateMollieCustomerIdAsync(customer, await _storeService.GetStoreByIdAsync(initialOrder.StoreId), settings);

            // Resolve the Mollie mandate to charge against.
            var mandateId = IsMandateId(initialOrder.SubscriptionTransactionId) ? initialOrder.SubscriptionTransactionId : null;
            // The mandate comes from SubscriptionTransactionId only when IsMandateId accepts it;
            // the first payment is fetched only when the customer or mandate is still missing and
            // the authorization id passes IsPaymentId.
            if (string.IsNullOrWhiteSpace(mollieCustomerId) || mandateId == null)
            {
                // Fallback: ask Mollie for the customer attached to the first payment.
                if (IsPaymentId(initialOrder.AuthorizationTransactionId))
                {
                    var firstPayment = await _apiClient.GetPaymentAsync(initialOrder.AuthorizationTransactionId, apiKey);
                    // Values already found are kept; the first payment only fills the gaps.
                    if (string.IsNullOrWhiteSpace(mollieCustomerId))
                        mollieCustomerId = firstPayment?.CustomerId;

                    if (mandateId == null && IsMandateId(firstPayment?.MandateId))
                        mandateId = firstPayment.MandateId;
                }
            }

            if (string.IsNullOrWhiteSpace(mollieCustomerId))
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Errors.RecurringMissingCustomer"));

            if (mandateId == null)
            {
                // Last resort: the first mandate whose IsValid is true; if none is valid,
                // mandateId stays null.
                var mandates = await _apiClient.GetMandatesAsync(mollieCustomerId, apiKey);
                mandateId = mandates.FirstOrDefault(m => m.IsValid)?.Id;
            }

            if (mandateId == null)
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Errors.RecurringMissingCustomer"));

            // A positive total on the request wins; zero or less falls back to the initial order,
            // e.g. 0 with an initial total of 49.95 charges 49.95 before conversion.
            var chargeTotal = processPaymentRequest.OrderTotal > decimal.Zero
                ? processPaymentRequest.OrderTotal
                : initialOrder.OrderTotal;
            var (amount, currency) = await GetCurrencyAmountFromOrderAsync(chargeTotal, initialOrder, settings.SupportMultiCurrency);
            amount = MollieAmount.RoundAmount(amount, currency.CurrencyCode);

            // No redirect URL, cancel URL or capture mode is set; metadata uses the literal mode
            // name recurring and the GUID from the request.
            var request = new MollieCreatePaymentRequest
            {
                Amount = MollieAmount.Create(amount, currency.CurrencyCode),
                Description = BuildDescription(settings, initialOrder.CustomOrderNumber + " (recurring)"),
                WebhookUrl = GetWebhookUrl(settings),
                Locale = await GetDefaultRedirectLocaleAsync(initialOrder.CustomerLanguageId),
                Metadata = CreateMetadata(processPaymentRequest.OrderGuid, customer, store, "recurring"),
                SequenceType = MollieSequenceType.Recurring,
                CustomerId = mollieCustomerId,
                MandateId = mandateId
            };

            // Recurring charges are immediate — never pass a capture mode with sequenceType=recurring.
            if (_showDebugInfo)
                await LogDebugAsync($"CreateRecurringPayment: orderId={initialOrder.Id}, guid={processPaymentRequest.OrderGuid}, amount={request.Amount}, customerId={mollieCustomerId}, mandateId={mandateId}");

            // Sent straight through the API client rather than CreatePaymentWithRequestAsync, with
            // null as the third argument.
            return await _apiClient.CreatePaymentAsync(request, apiKey, null);
        }

        /// <summary>
        /// Gets payment details.
        /// </summary>
        public virtual async Task<MolliePayment.Domain.Api.MolliePayment> GetPaymentAsync(string paymentId, int storeId)
        {
            // The payment is fetched with the API key from the given store's settings.
            var settings = await LoadSettingsAsync(storeId);
            var apiKey = GetApiKey(settings);
            return await _apiClient.GetPaymentAsync(paymentId, apiKey);
        }

        /// <summary>
        /// Gets the nopCommerce order GUID from Mollie metadata.
        /// </summary>
        public virtual Guid? GetOrderGuid(MolliePayment.Domain.Api.MolliePayment payment)
        {
            var orderGuidStr = payment?.GetMetadata(MollieDefaults.MetadataOrderGuid);
            // A null payment, a missing metadata value or text that isn't a GUID all yield null
            // rather than throwing.
            return string.IsNullOrWhiteSpace(orderGuidStr) || !Guid.TryParse(orderGuidStr, out var orderGuid) ? null : orderGuid;
        }

        /// <summary>
        /// Get Nop order from order GUID in string format.
        /// </summary>
        public virtual async Task<Order> GetNopCommerceOrderAsync(string orderGuidStr)
        {
            // Blank or unparseable input returns null without touching the database.
            if (string.IsNullOrWhiteSpace(orderGuidStr))
                return null;

            if (!Guid.TryParse(orderGuidStr, out var orderGuid))
                return null;

            // Lookup the order via the OrderService using order guid.
            var nopOrder = await _orderService.GetOrderByGuidAsync(orderGuid);
            // Retry briefly while the order is not found.
            for (var attempt = 0; nopOrder == null && attempt < MollieDefaults.OrderLookupRetries; attempt++)
            {
                // Each retry waits OrderLookupDelayMs first, at most OrderLookupRetries times; if
                // those were 3 and 500, an order that never appears costs up to 1.5 s of delay
                // before null is returned.
                await Task.Delay(MollieDefaults.OrderLookupDelayMs);
                nopOrder = await _orderService.GetOrderByGuidAsync(orderGuid);
            }

            if (nopOrder != null)
            {
                // Re-fetch by ID.
                nopOrder = await _orderService.GetOrderByIdAsync(nopOrder.Id);
            }

            return nopOrder;
        }
    }
}
