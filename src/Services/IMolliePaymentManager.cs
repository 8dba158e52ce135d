/*
 * Links nopCommerce orders, carts, customers and stores to the payment service. Settings are
 * loaded per store, then passed to helpers that give the API key, test mode, webhook URL, profile
 * and enabled methods. A payment can be created for an existing order, for a cart identified by an
 * order Guid, or as a recurring charge against an initial order. Fetched payments are checked
 * against the order. Capture, refund, void and recurring cancellation take nopCommerce's payment
 * request types and return its result types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public interface IMolliePaymentManager
    {
        /// <summary>
        /// Loads one store's settings; most of the methods below take that object rather than a
        /// store id.
        /// </summary>
        Task<MolliePaymentSettings> LoadSettingsAsync(int storeId);
        string GetApiKey(MolliePaymentSettings settings);
        bool IsTestMode(MolliePaymentSettings settings);
        string GetWebhookUrl(MolliePaymentSettings settings);
        Task<string> GetProfileIdAsync(MolliePaymentSettings settings);
        /// <summary>
        /// recurring is a bool here, in place of the sequence type string that
        /// IMollieApiClient.GetMethodsAsync takes.
        /// </summary>
        Task<IList<MollieMethod>> GetAvailableMethodsAsync(MolliePaymentSettings settings, decimal amount, string currencyCode, string locale, string billingCountry, bool recurring);
        Task<IList<MollieMethod>> GetAllMethodsAsync(MolliePaymentSettings settings);
        bool IsMethodEnabled(MolliePaymentSettings settings, string methodId);
        MollieMethodSelection GetSelectionFromOrder(Order order);

        /// <summary>
        /// Returns a converted amount and the target currency.
        /// </summary>
        Task<(decimal amount, Currency currency)> GetCurrencyAmountAsync(decimal amount, string currencyCode, bool supportMultiCurrency);

        /// <summary>
        /// Returns amount converted into an order's currency and the target currency.
        /// </summary>
        Task<(decimal amount, Currency currency)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency);

        Task<Domain.Api.MolliePayment> CreatePaymentForOrderAsync(Order order, Customer customer, Store store, string redirectUrl, string cancelUrl, MollieMethodSelection selection = null);
        /// <summary>
        /// Used when no Order object exists yet. The cart items and a caller-supplied orderGuid
        /// stand in for it.
        /// </summary>
        Task<Domain.Api.MolliePayment> CreatePaymentForCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, Guid orderGuid, string redirectUrl, string cancelUrl, MollieMethodSelection selection = null);
        /// <summary>
        /// Needs the initial Order as well as nopCommerce's ProcessPaymentRequest to build a repeat
        /// charge.
        /// </summary>
        Task<Domain.Api.MolliePayment> CreateRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest, Order initialOrder, MolliePaymentSettings settings);

        /// <summary>
        /// Takes a store id instead of an API key, unlike the client call of the same name.
        /// </summary>
        Task<Domain.Api.MolliePayment> GetPaymentAsync(string paymentId, int storeId);
        Task CheckPaymentAsync(Domain.Api.MolliePayment payment, Order order);
        /// <summary>
        /// Takes the order Guid as a string.
        /// </summary>
        Task<Order> GetNopCommerceOrderAsync(string orderGuidStr);
        /// <summary>
        /// Returns a nullable Guid, so callers must handle a payment that yields none.
        /// </summary>
        Guid? GetOrderGuid(Domain.Api.MolliePayment payment);

        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        Task<string> GetOrCreateMollieCustomerIdAsync(Customer customer, Store store, MolliePaymentSettings settings);
        Task<bool> IsRecurringOrderAsync(Order order);
        Task<bool> IsRecurringCartAsync(IList<ShoppingCartItem> cart);
        /// <summary>
        /// error and displayToCustomer both default to false when omitted.
        /// </summary>
        Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
    }
}
