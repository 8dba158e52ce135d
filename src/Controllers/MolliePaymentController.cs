/*
 * Drives Mollie payments in nopCommerce checkout in two ways. In the first, an order already
 * exists and RedirectHandler attaches a payment to it, reusing an open or started one. In the
 * second, after-payment mode, StartPayment creates a payment for the cart under a freshly
 * generated order GUID, and the order is placed only once the payment has started, by
 * ReturnHandler when the shopper comes back or by Webhook when Mollie reports the status. Until
 * the order exists, a customer generic attribute holding "orderGuid|paymentId" links the GUID to
 * its payment; once an order holds a Mollie id, that id is read from its
 * AuthorizationTransactionId. Wherever both a payment and an order are known, they go to
 * CheckPaymentAsync to bring the order in line with the payment. Order placement is wrapped in a
 * lock keyed on the order GUID.
 */
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Helpers;
using MelveVo.Plugin.Payments.MolliePayment.Models;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Controllers;
using System.Text;

namespace MelveVo.Plugin.Payments.MolliePayment.Controllers
{
    /// <summary>
    /// Mollie Payment controller.
    /// Handles the checkout flow (redirect, start payment), the storefront return/cancel handlers
    /// and the server-to-server webhook.
    /// </summary>
    public class MolliePaymentController : BasePaymentController
    {
        #region Dependencies

        /// <summary>
        /// Creates, reads and checks payments against the Mollie API and maps them to nopCommerce
        /// orders; every handler below relies on it for anything Mollie-specific.
        /// </summary>
        private readonly IMolliePaymentManager _molliePaymentManager;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly MolliePaymentSettings _settings;
        /// <summary>
        /// Read once from the injected settings when the controller is built. It gates all plugin
        /// debug logging, both at call sites and inside LogPluginMessageAsync.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// Plugin-specific log writer. It may be null, which LogPluginMessageAsync checks before
        /// use.
        /// </summary>
        private readonly FNSLogger _fnsLogger;

        #endregion

        #region Ctor

        public MolliePaymentController(IMolliePaymentManager molliePaymentManager,
            IPaymentPluginManager paymentPluginManager,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IGenericAttributeService genericAttributeService,
            IShoppingCartService shoppingCartService,
            IOrderService orderService,
            ICustomerService customerService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            MolliePaymentSettings molliePaymentSettings,
            FNSLogger fnsLogger)
        {
            _molliePaymentManager = molliePaymentManager;
            _paymentPluginManager = paymentPluginManager;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _orderService = orderService;
            _customerService = customerService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _settings = molliePaymentSettings;
            // Only the debug flag is copied out here. StartPayment and CreateOrderFromCartAsync
            // reload per-store settings through the manager instead.
            _showDebugInfo = molliePaymentSettings.showDebugInfo;
            _fnsLogger = fnsLogger;
            
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes only when debug info is enabled and a plugin logger exists, otherwise it does
        /// nothing. Call sites that also check _showDebugInfo only avoid building the interpolated
        /// message.
        /// </summary>
        private async Task LogPluginMessageAsync(string message)
        {
            if (_showDebugInfo && _fnsLogger != null)
                await _fnsLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Loads the plugin by its system name and requires both that it is a
        /// MolliePaymentProcessor and that it is active. A plugin of another type under that name
        /// counts as inactive. Public handlers throw when this fails; Webhook answers 200 instead.
        /// </summary>
        private async Task<bool> IsPaymentMethodActiveAsync()
        {
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as MolliePaymentProcessor;
            return processor != null && _paymentPluginManager.IsPluginActive(processor);
        }

        /// <summary>
        /// Renders the single-warning error view. When returnUrl and returnText are null the model
        /// carries no back link, which cross-browser and homepage cases use deliberately.
        /// </summary>
        private async Task<IActionResult> DisplayErrorPageAsync(string warning, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };
            model.Warnings.Add(warning);

            return View(await ResolveViewPathHelper.GetViewPathAsync(MollieDefaults.ErrorPagePath), model);
        }

        /// <summary>
        /// Multi-warning variant using the ErrorMultyPagePath view. CreateOrderFromCartAsync can
        /// return several messages at once (a header plus each order-placement error), and they end
        /// up here.
        /// </summary>
        private async Task<IActionResult> DisplayErrorPageAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };
            foreach (var warning in warnings)
            {
                model.Warnings.Add(warning);
            }

            return View(await ResolveViewPathHelper.GetViewPathAsync(MollieDefaults.ErrorMultyPagePath), model);
        }

        /// <summary>
        /// AJAX callers receive the target as JSON { redirectUrl } rather than an HTTP redirect, so
        /// the checkout script decides how to navigate.
        /// </summary>
        private IActionResult AjaxRedirect(string url)
        {
            return Json(new { redirectUrl = url });
        }

        private string GetRequestProtocol()
        {
            return _webHelper.GetCurrentRequestProtocol();
        }

        /// <summary>
        /// Built as an absolute URL by passing the protocol, because it goes to the payment manager
        /// for Mollie's hosted page. Both GUIDs travel in the route, so the return can be matched
        /// without relying on the session.
        /// </summary>
        private string GetReturnUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(MollieDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid }, GetRequestProtocol());
        }

        /// <summary>
        /// Same shape as the return URL, but targets the cancel route. CancelHandler resolves
        /// customer, order and payment from these GUIDs the same way ReturnHandler does.
        /// </summary>
        private string GetCancelUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(MollieDefaults.CancelHandlerRoute, new { customerGuid, orderGuid }, GetRequestProtocol());
        }

        /// <summary>
        /// Relative order details URL, used only as a back link on error pages.
        /// </summary>
        private string GetOrderDetailsUrl(int orderId)
        {
            return Url.RouteUrl("OrderDetails", new { orderId });
        }

        /// <summary>
        /// Reads the card token from the session and removes it, so a token is applied to at most
        /// one payment creation. A missing session, a read or remove exception, and a blank value
        /// all yield null.
        /// </summary>
        private async Task<string> GetPopCardTokenAsync()
        {
            var session = HttpContext?.Session;
            if (session == null)
                return null;

            string value = null;
            try
            {
                value = await session.GetAsync<string>(MollieDefaults.CardTokenSessionKey);
                // Removed right after reading, so a failed or repeated attempt never sends the
                // same token again.
                await session.RemoveAsync(MollieDefaults.CardTokenSessionKey);
            }
            catch
            {
                value = null;
            }

            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Returns the current customer with false when its GUID matches the link. Otherwise it
        /// looks up the link's customer and returns it with true. If the link GUID matches nobody,
        /// it falls back to the current customer with false, and the later order ownership check
        /// decides. The result is null only when there is no current customer and the lookup fails.
        /// </summary>
        private async Task<(Customer customer, bool differentCustomer)> ResolveReturnCustomerAsync(Guid customerGuid)
        {
            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            if (currentCustomer != null && currentCustomer.CustomerGuid == customerGuid)
                return (currentCustomer, false);

            var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
            if (customer == null)
                return (currentCustomer, false);

            if (_showDebugInfo)
                await LogPluginMessageAsync($"PopReturn: the customer from the link differs from the current one ({currentCustomer?.Id}); using the customer from the link: {customer.Id}");

            return (customer, true);
        }

        /// <summary>
        /// Parses the attribute StartPayment writes in the form "&lt;order guid&gt;|&lt;payment
        /// id&gt;". The payment id is returned only when the value splits into exactly two parts
        /// and the first part parses to this very order GUID. A leftover value from an earlier
        /// checkout with a different GUID therefore yields null rather than the wrong payment.
        /// </summary>
        private async Task<string> ResolveReturnPaymentIdAsync(Customer customer, Store store, Guid orderGuid)
        {
            var value = await _genericAttributeService.GetAttributeAsync<string>(customer, MollieDefaults.PaymentIdAttribute, store.Id);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // A value with no separator, or with more than one '|', gives a part count other than
            // two and is rejected.
            var parts = value.Split('|');
            if (parts.Length != 2)
                return null;

            if (!Guid.TryParse(parts[0], out var savedOrderGuid) || savedOrderGuid != orderGuid)
                return null;

            return parts[1];
        }

        #endregion

        #region Checkout

        /// <summary>
        /// Starts or resumes the Mollie payment of a pending order of the current customer:
        /// redirects to the open hosted page, syncs an already started payment,
        /// or creates a new payment for the order.
        /// </summary>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            // Throws rather than rendering a page, so an inactive plugin surfaces through the
            // normal exception handling.
            if (!await IsPaymentMethodActiveAsync())
                throw new NopException("Mollie module cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var order = await _orderService.GetOrderByIdAsync(orderId);

            // Only the owning customer may pay for the order; missing, deleted or foreign orders
            // all produce the same Challenge result, revealing nothing about which case applied.
            if (order == null || order.Deleted || order.CustomerId != customer.Id)
                return Challenge();

            if (_showDebugInfo)
                await LogPluginMessageAsync($"RedirectHandler: order {order.Id}, status {order.PaymentStatus}, payment {order.AuthorizationTransactionId}");

            // Only pending orders can be paid again. For any other status the localized text
            // receives the custom order number and the status as format arguments, with a link
            // back to the order.
            if (order.PaymentStatus != PaymentStatus.Pending)
            {
                var warning = await _localizationService.GetResourceAsync(MollieDefaults.OrderPaymentStatusLocaleKey);
                var backUrl = GetOrderDetailsUrl(order.Id);
                var okText = await _localizationService.GetResourceAsync(MollieDefaults.OkLocaleKey);

                return await DisplayErrorPageAsync(string.Format(warning, order.CustomOrderNumber, order.PaymentStatus), backUrl, okText);
            }

            try
            {
                // Reuse path: taken only when the stored transaction id carries the Mollie payment
                // id prefix, meaning an earlier Mollie payment was recorded for this order.
                if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId) &&
                    order.AuthorizationTransactionId.StartsWith(MollieDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    Domain.Api.MolliePayment existing = null;
                    // A payment Mollie reports as not found is treated as absent, so a new one is
                    // created. Any other MollieException goes to the outer catch and shows the
                    // creation-failed page.
                    try { existing = await _molliePaymentManager.GetPaymentAsync(order.AuthorizationTransactionId, order.StoreId); } catch (MollieException ex) when (ex.IsNotFound) { existing = null; }

                    if (existing != null)
                    {
                        // Lowercased, with null mapped to an empty string, so comparisons against
                        // the MolliePaymentStatus constants are case-insensitive and null-safe.
                        var status = (existing.Status ?? "").ToLowerInvariant();
                        // An open payment that still has a hosted page is resumed instead of
                        // creating a duplicate payment for the same order.
                        if (status == MolliePaymentStatus.Open && !string.IsNullOrWhiteSpace(existing.CheckoutUrl))
                            return Redirect(existing.CheckoutUrl);
                        if (MolliePaymentStatus.IsStarted(status))
                        {
                            // Sync the local order to the live payment state, then show the thank-you page.
                            await _molliePaymentManager.CheckPaymentAsync(existing, order);
                            return RedirectToRoute(MollieDefaults.PostProcessPaymentRouteName, new { orderId = order.Id });
                        }
                    }
                }

                // Start a new payment for the order.
                var selection = _molliePaymentManager.GetSelectionFromOrder(order);
                // The session card token is consumed here; the rest of the selection comes from
                // what the order recorded.
                selection.CardToken = await GetPopCardTokenAsync();

                // The return and cancel URLs carry the customer's and the order's GUIDs, which
                // ReturnHandler and CancelHandler use to find this order again.
                var payment = await _molliePaymentManager.CreatePaymentForOrderAsync(order, customer, store, GetReturnUrl(customer.CustomerGuid, order.OrderGuid), GetCancelUrl(customer.CustomerGuid, order.OrderGuid), selection);

                // Re-read before writing, so the id and status are applied to the current stored
                // order rather than to the instance loaded before the payment was created.
                order = await _orderService.GetOrderByIdAsync(order.Id);
                // Storing the new payment id is what lets a later RedirectHandler, ReturnHandler
                // or CancelHandler call find this payment through the prefix check.
                order.AuthorizationTransactionId = payment.Id;
                order.AuthorizationTransactionResult = payment.Status;
                await _orderService.UpdateOrderAsync(order);

                await _molliePaymentManager.SaveOrderNoteAsync(order,
                    $"Mollie: second attempt for an existing order. Payment {payment.Id}, amount {payment.Amount}, status {payment.Status}, expires {payment.ExpiresAt:yyyy-MM-dd HH:mm}", false, false);

                // No checkout URL means there is no hosted page to visit. The order is synced with
                // the payment right away and the shopper goes straight to the post-process page.
                if (string.IsNullOrWhiteSpace(payment.CheckoutUrl))
                {
                    await _molliePaymentManager.CheckPaymentAsync(payment, order);
                    return RedirectToRoute(MollieDefaults.PostProcessPaymentRouteName, new { orderId = order.Id });
                }

                if (_showDebugInfo)
                    await LogPluginMessageAsync($"RedirectHandler: order {order.Id}, payment {payment.Id}, redirect to {payment.CheckoutUrl}");

                return Redirect(payment.CheckoutUrl);
            }
            catch (MollieException error)
            {
                // Mollie API errors are logged and also written as a non-customer order note.
                // Other exceptions below are only logged. Both show the error page with a link
                // back to the order details.
                await _logger.ErrorAsync($"Mollie: the automatic second attempt for order {order.Id} failed: {error.Message}", error);
                await _molliePaymentManager.SaveOrderNoteAsync(order, "Mollie: automatic second attempt failed: " + error.Message, false, false);

                var warning = string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentCreationFailedLocaleKey), error.Message);
                var backUrl = GetOrderDetailsUrl(order.Id);
                var okText = await _localizationService.GetResourceAsync(MollieDefaults.OkLocaleKey);
                return await DisplayErrorPageAsync(warning, backUrl, okText);
            }
            catch (Exception error)
            {
                await _logger.ErrorAsync($"Mollie: the automatic second attempt for order {order.Id} failed: {error.Message}", error);

                var warning = string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentPreparationExceptionLocaleKey), error.Message);
                var backUrl = GetOrderDetailsUrl(order.Id);
                var okText = await _localizationService.GetResourceAsync(MollieDefaults.OkLocaleKey);
                return await DisplayErrorPageAsync(warning, backUrl, okText);
            }
        }

        /// <summary>
        /// Called non-AJAX (full-page navigation) or AJAX (from the checkout page).
        /// In after-payment mode creates the Mollie payment for the current cart and either redirects to the
        /// hosted page or, if no redirect is needed, to the return handler.
        /// </summary>
        public async Task<IActionResult> StartPayment(string method, string issuer, string cardToken)
        {
            if (!await IsPaymentMethodActiveAsync())
                throw new NopException("Mollie module cannot be loaded");

            // A POST counts as an AJAX call from the checkout page and is answered with JSON; a
            // GET is a full-page navigation and is answered with redirects or views. Every return
            // below branches on this.
            var isAjax = HttpMethods.IsPost(Request.Method);
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // Settings are loaded for the current store through the manager, so per-store values
            // such as the order mode and payment flow apply.
            var settings = await _molliePaymentManager.LoadSettingsAsync(store.Id);

            var backToCheckout = Url.RouteUrl("CheckoutPaymentInfo");
            var backToCheckoutText = await _localizationService.GetResourceAsync(MollieDefaults.OkCheckoutLocaleKey);

            // Only after-payment mode creates a payment here; any other mode is sent to the
            // completed checkout page, in whichever response form the caller expects.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
                return !isAjax ? RedirectToRoute(CheckoutRouteNames.Completed) : AjaxRedirect(Url.RouteUrl(CheckoutRouteNames.Completed));

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            // With an empty cart there is nothing to pay, and the caller is sent to the completed
            // page the same way.
            if (!cart.Any())
                return !isAjax ? RedirectToRoute(CheckoutRouteNames.Completed) : AjaxRedirect(Url.RouteUrl(CheckoutRouteNames.Completed));

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            if (billingAddress == null)
            {
                var warning = await _localizationService.GetResourceAsync(MollieDefaults.AddBillingAddressLocaleKey);
                // AJAX callers get ErrorJson from the base controller; page navigations get the
                // error view with a link back to the payment info step.
                return isAjax ? ErrorJson(warning) : await DisplayErrorPageAsync(warning, backToCheckout, backToCheckoutText);
            }

            var selection = new MollieMethodSelection { Method = method, Issuer = issuer, CardToken = cardToken };

            // In direct checkout, an AJAX request must carry a payment method. Non-AJAX requests
            // and other flows continue without a method.
            if (settings.PaymentFlow == PaymentFlow.DirectCheckout && !selection.HasMethod && isAjax)
            {
                var noMethodMessage = await _localizationService.GetResourceAsync(MollieDefaults.AddSelectPaymentMethodLocaleKey);
                return ErrorJson(noMethodMessage);
            }

            try
            {
                // No order exists yet. This fresh GUID ties together the payment metadata, the
                // return and cancel URLs, the customer attribute and the order placed later.
                var orderGuid = Guid.NewGuid();
                var payment = await _molliePaymentManager.CreatePaymentForCartAsync(cart, customer, store, orderGuid, GetReturnUrl(customer.CustomerGuid, orderGuid), GetCancelUrl(customer.CustomerGuid, orderGuid), selection);

                // Saves "orderGuid|paymentId" for ResolveReturnPaymentIdAsync. It overwrites any
                // earlier pending value for this customer and store, so only the latest started
                // payment can be matched on return.
                await _genericAttributeService.SaveAttributeAsync(customer, MollieDefaults.PaymentIdAttribute, $"{orderGuid}|{payment.Id}", store.Id);
                // Marks Mollie as the selected payment method for this store before the order is
                // placed from the cart.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                if (_showDebugInfo)
                    await LogPluginMessageAsync($"StartPayment: customer {customer.Id}, order guid {orderGuid}, method {method}, issuer {issuer}, token {(string.IsNullOrWhiteSpace(cardToken) ? "no" : "yes")}, payment {payment.Id}, status {payment.Status}, checkout {payment.CheckoutUrl}");

                // No hosted page to visit. Either the payment already closed or it started without
                // needing a redirect.
                if (string.IsNullOrWhiteSpace(payment.CheckoutUrl))
                {
                    if (!MolliePaymentStatus.IsStarted(payment.Status))
                    {
                        // The payment closed without a redirect (cancel or failure): do not create an order.
                        var message = await GetStatusMessageAsync(payment);
                        return isAjax ? ErrorJson(message) : await DisplayErrorPageAsync(message, backToCheckout, backToCheckoutText);
                    }

                    // Started without a redirect: the shopper continues directly at the return
                    // handler, which places the order.
                    var returnUrl = GetReturnUrl(customer.CustomerGuid, orderGuid);
                    return !isAjax ? Redirect(returnUrl) : AjaxRedirect(returnUrl);
                }

                return !isAjax ? Redirect(payment.CheckoutUrl) : AjaxRedirect(payment.CheckoutUrl);
            }
            catch (MollieException error)
            {
                await _logger.ErrorAsync($"Mollie: StartPayment for customer {customer.Id} failed: {error.Message}", error);
                var message = string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentCreationFailedLocaleKey), error.Message);
                return isAjax ? ErrorJson(message) : await DisplayErrorPageAsync(message, backToCheckout, backToCheckoutText);
            }
            catch (Exception error)
            {
                await _logger.ErrorAsync($"Mollie: StartPayment for customer {customer.Id} failed: {error.Message}", error);
                var message = string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentPreparationExceptionLocaleKey), error.Message);
                return isAjax ? ErrorJson(message) : await DisplayErrorPageAsync(message, backToCheckout, backToCheckoutText);
            }
        }


        /// <summary>
        /// Text of the message shown when the payment closed without a redirect (cancel, failure, status issue).
        /// </summary>
        private async Task<string> GetStatusMessageAsync(Domain.Api.MolliePayment payment)
        {
            // Maps canceled, expired and failed to their own texts. Failed formats Mollie's status
            // reason in, or an empty string when there is none. Every other status, and a null
            // payment, gets the generic closed message.
            var status = (payment?.Status ?? "").ToLowerInvariant();

            if (status == MolliePaymentStatus.Canceled)
                return await _localizationService.GetResourceAsync(MollieDefaults.PaymentCanceledLocaleKey);

            if (status == MolliePaymentStatus.Expired)
                return await _localizationService.GetResourceAsync(MollieDefaults.PaymentExpiredLocaleKey);

            if (status == MolliePaymentStatus.Failed)
                return string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentFailedLocaleKey), payment?.StatusReason?.Message ?? "");

            return await _localizationService.GetResourceAsync(MollieDefaults.PaymentClosedExceptionLocaleKey);
        }

        /// <summary>
        /// Storefront return handler: redirected here by the Mollie hosted page.
        /// Checks the payment of the order; in after-payment mode the order is created now when the payment has started.
        /// </summary>
        public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
        {
            if (!await IsPaymentMethodActiveAsync())
                throw new NopException("Mollie module cannot be loaded");

            var store = await _storeContext.GetCurrentStoreAsync();

            // The return link may be opened in another browser, so the customer is resolved by the GUID from the link.
            var (customer, differentCustomer) = await ResolveReturnCustomerAsync(customerGuid);

            // Reached only when there is no current customer and the link GUID matched no
            // customer. The error text includes the GUID.
            if (customer == null)
                return await DisplayErrorPageAsync(string.Format(await _localizationService.GetResourceAsync(MollieDefaults.CustomerNotFoundLocaleKey), customerGuid), null, null);

            if (_showDebugInfo)
                await LogPluginMessageAsync($"ReturnHandler: PopReturn for customer {customerGuid}, order guid {orderGuid}, cross-browser return: {differentCustomer}");

            // Null is expected in after-payment mode, where the order is created further down in
            // this method.
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            // An existing order must belong to the resolved customer, whether that is the current
            // one or the one from the link.
            if (order != null && order.CustomerId != customer.Id)
                return Challenge();

            string paymentId = null;
            // The order's own stored Mollie id wins; the customer attribute is consulted only when
            // the order has none.
            if (order != null && !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId) &&
                order.AuthorizationTransactionId.StartsWith(MollieDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase))
                paymentId = order.AuthorizationTransactionId;

            // No payment yet: read the pending payment id from the customer attribute (after-payment flow).
            paymentId ??= await ResolveReturnPaymentIdAsync(customer, store, orderGuid);

            // No payment to check. With an order the shopper sees its details; without one, an
            // error page with a link to the homepage.
            if (paymentId == null)
                return order != null
                    ? RedirectToRoute("OrderDetails", new { orderId = order.Id })
                    : await DisplayErrorPageAsync(await _localizationService.GetResourceAsync(MollieDefaults.PaymentLinkNotFoundLocaleKey),
                        Url.RouteUrl(RouteNames.Homepage), await _localizationService.GetResourceAsync(MollieDefaults.ContinueShoppingLocaleKey));

            Domain.Api.MolliePayment payment;
            try
            {
                // Uses the order's store when the order exists, otherwise the current store.
                payment = await _molliePaymentManager.GetPaymentAsync(paymentId, order?.StoreId ?? store.Id);
            }
            catch (MollieException error)
            {
                await _logger.ErrorAsync($"Mollie: could not get payment for the successful return {paymentId}: {error.Message}", error);
                var message = string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentDataLoadErrorLocaleKey), error.Message);
                var nextUrl = order != null
                    ? GetOrderDetailsUrl(order.Id)
                    : Url.RouteUrl(RouteNames.Homepage);
                return await DisplayErrorPageAsync(message, nextUrl,
                        await _localizationService.GetResourceAsync(order != null ? MollieDefaults.OkLocaleKey : MollieDefaults.ContinueShoppingLocaleKey));
            }

            // The order guid in the link must match the order guid of the payment.
            var paymentOrderGuid = _molliePaymentManager.GetOrderGuid(payment);
            // GetOrderGuid returns a nullable GUID, so a payment without one also fails this check
            // (null never equals the link GUID), just like a payment created for another order.
            if (paymentOrderGuid != orderGuid)
            {
                await _logger.ErrorAsync($"Mollie: successful return: the order guid stored in the payment {paymentId} is {paymentOrderGuid}, not {orderGuid}");
                return await DisplayErrorPageAsync(await _localizationService.GetResourceAsync(MollieDefaults.PaymentLinkNotFoundLocaleKey));
            }

            var status = (payment.Status ?? "").ToLowerInvariant();

            if (_showDebugInfo)
                await LogPluginMessageAsync($"ReturnHandler: payment {payment.Id}, status {status}, order {order?.Id}");

            if (order != null)
            {
                try
                {
                    // The order is synced first; the redirect is then chosen from the status read
                    // before the sync.
                    await _molliePaymentManager.CheckPaymentAsync(payment, order);
                }
                catch (Exception error)
                {
                    await _logger.ErrorAsync($"Mollie: CheckPayment for payment {payment.Id}, order {order.Id} failed: {error.Message}", error);
                    var message = string.Format(await _localizationService.GetResourceAsync(MollieDefaults.PaymentUpdateErrorLocaleKey), error.Message);
                    return await DisplayErrorPageAsync(message, GetOrderDetailsUrl(order.Id), await _localizationService.GetResourceAsync(MollieDefaults.OkLocaleKey));
                }

                if (MolliePaymentStatus.IsStarted(status))
                {
                    // Cross-browser returns see a page with the order number instead of being
                    // redirected to the post-process page.
                    if (differentCustomer)
                        return await DisplayErrorPageAsync(string.Format(
                            await _localizationService.GetResourceAsync(MollieDefaults.OrderCreatedLocaleKey), order.CustomOrderNumber), null, null);

                    return RedirectToRoute(MollieDefaults.PostProcessPaymentRouteName, new { orderId = order.Id });
                }

                // Re-read after the sync so the check sees the payment status it stored. A link to
                // the order details is offered only while the order is still pending and the
                // shopper is in the same browser.
                order = await _orderService.GetOrderByIdAsync(order.Id);
                var canRetry = order.PaymentStatus == PaymentStatus.Pending;

                var retryMessage = await GetStatusMessageAsync(payment);
                var nextUrlAfter = canRetry && !differentCustomer ? GetOrderDetailsUrl(order.Id) : null;

                return await DisplayErrorPageAsync(retryMessage, nextUrlAfter, await _localizationService.GetResourceAsync(MollieDefaults.OkLocaleKey));
            }

            // The order was not created before the payment (after-payment flow): create it now.
            var backToCheckout = Url.RouteUrl(CheckoutRouteNames.Default);
            var backToCheckoutText = await _localizationService.GetResourceAsync(MollieDefaults.OkCheckoutLocaleKey);

            // The payment did not start, so no order is placed. The shopper is sent back to
            // checkout, or gets no link when the return came from another browser.
            if (!MolliePaymentStatus.IsStarted(status))
            {
                var message = await GetStatusMessageAsync(payment);
                return await DisplayErrorPageAsync(message, differentCustomer ? null : backToCheckout, backToCheckoutText);
            }

            // Returns the existing order if the webhook already placed one for this GUID, so the
            // same path serves both cases.
            var (createdOrder, creationErrors) = await CreateOrderFromCartAsync(customer, store, orderGuid, payment);

            if (createdOrder == null)
            {
                return await DisplayErrorPageAsync(creationErrors, differentCustomer ? null : backToCheckout, backToCheckoutText);
            }

            try
            {
                // A sync failure here is only logged. The order already exists and the shopper
                // still proceeds.
                await _molliePaymentManager.CheckPaymentAsync(payment, createdOrder);
            }
            catch (Exception error)
            {
                await _logger.ErrorAsync($"Mollie: CheckPayment for payment {payment.Id}, created order {createdOrder.Id} failed: {error.Message}", error);
            }

            if (differentCustomer)
                return await DisplayErrorPageAsync(string.Format(
                    await _localizationService.GetResourceAsync(MollieDefaults.OrderCreatedLocaleKey), createdOrder.CustomOrderNumber), null, null);

            return RedirectToRoute(MollieDefaults.PostProcessPaymentRouteName, new { orderId = createdOrder.Id });
        }

        /// <summary>
        /// Places the order for the cart of a started payment.
        /// Returns the existing order when it was already created for this order guid.
        /// </summary>
        private async Task<(Order order, IList<string> errors)> CreateOrderFromCartAsync(Customer customer, Store store, Guid orderGuid, Domain.Api.MolliePayment payment)
        {
            var errors = new List<string>();
            // The existence check and order placement both run while a lock keyed on the order
            // GUID is held, with a timeout argument of 30000. A caller that enters after another
            // has placed the order gets that order back instead of placing a second one.
            using (var orderLock = await MollieOrderLock.LockAsync(orderGuid, 30000))
            {
                var existing = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (existing != null)
                    return (existing, errors);

                // This is the cart of the resolved customer. For cross-browser returns and
                // webhooks that is the link's or metadata's customer, not the browser's.
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
                if (!cart.Any())
                {
                    errors.Add(await _localizationService.GetResourceAsync(MollieDefaults.NoCartItemsLocaleKey));
                    return (null, errors);
                }

                // Only the total is used; a null total means nopCommerce could not calculate it.
                var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
                if (orderTotal == null)
                {
                    errors.Add(await _localizationService.GetResourceAsync(MollieDefaults.CartTotalCalculationFailedLocaleKey));
                    return (null, errors);
                }

                try
                {
                    // The cart may have changed since the payment started: no order for another amount than the one paid.
                    var (cartAmount, cartCurrency) = await _molliePaymentManager.GetCurrencyAmountAsync(orderTotal.Value, payment.Amount?.Currency, (await _molliePaymentManager.LoadSettingsAsync(store.Id)).SupportMultiCurrency);
                    // Compares the cart total, converted into the payment's currency, with the
                    // paid amount as formatted strings. For example, a payment of 50.00 EUR
                    // followed by adding an item worth 12.50 gives 62.50 EUR, the strings differ,
                    // and CartChanged is thrown and turned into an order creation error by the
                    // catch below. A payment with a null amount never matches.
                    if (MollieAmount.Create(cartAmount, cartCurrency.CurrencyCode).ToString() != payment.Amount?.ToString())
                        throw new NopException(await _localizationService.GetResourceAsync(MollieDefaults.CartChangedLocaleKey));

                    await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                    var processPaymentRequest = new ProcessPaymentRequest
                    {
                        StoreId = store.Id,
                        CustomerId = customer.Id,
                        PaymentMethodSystemName = PluginLog.SystemName,
                        OrderGuid = orderGuid
                    };

                    // Writes the order GUID into the session under SessionToken before placing the
                    // order. This is skipped when the request has no session.
                    if (HttpContext?.Session != null)
                        await HttpContext.Session.SetAsync(MollieDefaults.SessionToken, orderGuid);

                    // The request carries the payment's order GUID, so the placed order gets the
                    // same GUID stored in the payment metadata and the return URLs.
                    var result = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
                    if (result.Success)
                    {
                        // On success, clears the stored process payment request and the pending
                        // payment attribute. Later returns then find the payment through the
                        // order's transaction id instead.
                        await _orderProcessingService.SetProcessPaymentRequestAsync(null, false);
                        await _genericAttributeService.SaveAttributeAsync(customer, MollieDefaults.PaymentIdAttribute, (string)null, store.Id);

                        if (_showDebugInfo)
                            await LogPluginMessageAsync($"Order {result.PlacedOrder.Id} ({result.PlacedOrder.CustomOrderNumber}) created from the Mollie return, guid {orderGuid}, amount {result.PlacedOrder.OrderTotal}");

                        return (result.PlacedOrder, errors);
                    }

                    // A failed placement reports a merchant-rejection header followed by each
                    // error nopCommerce returned.
                    errors.Add(await _localizationService.GetResourceAsync(MollieDefaults.PaymentRejectedByMerchantLocaleKey));
                    foreach (var error in result.Errors)
                    {
                        errors.Add(error);
                    }
                }
                catch (Exception error)
                {
                    // The inner exception's message is preferred when there is one, since it is
                    // usually the underlying cause.
                    errors.Add(string.Format(await _localizationService.GetResourceAsync(MollieDefaults.OrderCreationErrorLocaleKey), error.InnerException != null ? error.InnerException.Message : error.Message));
                }
            }

            // Reached only on failure, because success returns inside the lock. Builds one
            // multi-line entry with the payment id, amount and status, the customer id, the order
            // GUID and each error. It always goes to the system log, and also to the plugin log
            // when debug info is on.
            var orderFailureMessage = new StringBuilder();
            orderFailureMessage.AppendLine($"Mollie: Для успешной оплаты — paymentidl:{payment?.Id}, amount:{payment?.Amount}, status:{payment?.Status}, customerid:{customer.Id}, orderguid:{orderGuid}, неудалось создать заявку по причине: ");
            foreach (var error in errors)
                orderFailureMessage.AppendLine($"  {error}");

            await _logger.ErrorAsync(orderFailureMessage.ToString());
            await LogPluginMessageAsync(orderFailureMessage.ToString());

            return (null, errors);
        }

        #endregion

        #region Client debug log

        /// <summary>
        /// Receives diagnostic messages from the storefront scripts and writes them to the plugin log
        /// when debug info is enabled.
        /// </summary>
        public async Task<IActionResult> ClientLog(string message)
        {
            // With debug info off, or a blank message, nothing is logged and the script receives {
            // logged = false }.
            if (!_showDebugInfo || string.IsNullOrWhiteSpace(message))
                return Json(new { logged = false });

            // Line breaks are replaced by spaces so one client message stays on one log line, then
            // it is cut to ClientLogMaxLength characters.
            message = message.Trim().Replace('\r', ' ').Replace('\n', ' ');

            if (message.Length > MollieDefaults.ClientLogMaxLength)
                message = message.Substring(0, MollieDefaults.ClientLogMaxLength);

            // The customer id is included only as context; a null customer logs an empty id.
            var customer = await _workContext.GetCurrentCustomerAsync();

            await LogPluginMessageAsync($"ClientLog [customer {customer?.Id}]: {message}");

            return Json(new { logged = true });
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Called by Mollie for asynchronous payment status updates (server-to-server).
        /// Always answers 200 OK to acknowledge delivery, even when handling fails.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Webhook()
        {
            // The payment id is read from the form body first and falls back to the query string.
            // Any exception while reading leaves it null, which is then ignored with 200.
            string paymentId = null;

            try
            {
                if (Request.HasFormContentType)
                    paymentId = Request.Form["id"].ToString();
                if (string.IsNullOrWhiteSpace(paymentId))
                    paymentId = Request.Query["id"].ToString();
            }
            catch
            {
                paymentId = null;
            }

            if (_showDebugInfo)
                await LogPluginMessageAsync($"Webhook: id {paymentId}, ip {_webHelper.GetCurrentIpAddress()}");

            // Only Mollie payment ids are handled; anything else is ignored.
            if (string.IsNullOrWhiteSpace(paymentId) || !paymentId.StartsWith(MollieDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase))
                return Ok();

            // With the plugin inactive the webhook is acknowledged without doing anything, unlike
            // the storefront handlers, which throw.
            if (!await IsPaymentMethodActiveAsync())
                return Ok();

            try
            {
                // The first fetch uses the store of the incoming request.
                var store = await _storeContext.GetCurrentStoreAsync();

                // Reload the payment with the store that created it when that is another store.
                var payment = await _molliePaymentManager.GetPaymentAsync(paymentId, store.Id);

                // Fetched again only when the store id in the metadata parses to a positive number
                // different from the current store. For example, current store 1 and metadata "2"
                // reloads the payment through store 2; metadata "0" or text that does not parse
                // keeps the first result.
                if (int.TryParse(payment.GetMetadata(MollieDefaults.MetadataStoreId), out var paymentStoreId) &&
                    paymentStoreId > 0 && paymentStoreId != store.Id)
                    payment = await _molliePaymentManager.GetPaymentAsync(paymentId, paymentStoreId);

                var orderGuid = _molliePaymentManager.GetOrderGuid(payment);
                // A payment without an order GUID in its metadata cannot be mapped to an order and
                // is acknowledged as is.
                if (orderGuid == null)
                {
                    if (_showDebugInfo)
                        await LogPluginMessageAsync($"Webhook: ignored payment {paymentId}: missing order guid");

                    return Ok();
                }

                var status = (payment.Status ?? "").ToLowerInvariant();
                // Missing mode metadata becomes an empty string, so such payments never take the
                // create-order branch.
                var mode = payment.GetMetadata(MollieDefaults.MetadataMode) ?? "";

                var order = await _orderService.GetOrderByGuidAsync(orderGuid.Value);

                // Only after-payment payments with no order yet create one here, and only once the
                // payment has started. The customer comes from the metadata GUID, and an
                // unparsable GUID or unknown customer is acknowledged without action.
                if (order == null && mode.Equals(CreateOrderMode.AfterPayment.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!MolliePaymentStatus.IsStarted(status))
                        return Ok();

                    var customerGuid = Guid.Empty;
                    if (!Guid.TryParse(payment.GetMetadata(MollieDefaults.MetadataCustomerGuid), out customerGuid))
                        return Ok();

                    var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
                    if (customer == null)
                        return Ok();

                    // Sets the payment's customer as the current customer before placement, so
                    // code that reads the work context during order placement sees the paying
                    // customer rather than the webhook caller.
                    await _workContext.SetCurrentCustomerAsync(customer);

                    (order, _) = await CreateOrderFromCartAsync(customer, store, orderGuid.Value, payment);
                }
                else
                    order ??= await _molliePaymentManager.GetNopCommerceOrderAsync(orderGuid.Value.ToString());

                if (order == null)
                {
                    if (_showDebugInfo)
                        await LogPluginMessageAsync($"Webhook: payment {paymentId}, order guid {orderGuid} not found, status {status}");

                    return Ok();
                }

                // Every order found or created is synced with the payment's current status.
                await _molliePaymentManager.CheckPaymentAsync(payment, order);
            }
            catch (NoFoundOrderException error)
            {
                // A missing order reported by the manager is only written to the plugin log, not
                // the system log.
                await LogPluginMessageAsync($"Webhook: {error.Message}");
            }
            catch (Exception error)
            {
                await _logger.ErrorAsync($"Mollie: Webhook for {paymentId} failed: {error.Message}", error);
                await LogPluginMessageAsync($"Webhook: error: {error.Message}");
            }

            // Every path answers 200, including failures, so delivery is acknowledged whatever the
            // outcome of the handling.
            return Ok();
        }

        /// <summary>
        /// Storefront cancel handler: the customer cancelled or closed the Mollie hosted page.
        /// Sends the customer back to the order or to checkout with a message so they can choose another method.
        /// </summary>
        public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
        {
            if (!await IsPaymentMethodActiveAsync())
                throw new NopException("Mollie module cannot be loaded");

            var store = await _storeContext.GetCurrentStoreAsync();

            var (customer, differentCustomer) = await ResolveReturnCustomerAsync(customerGuid);

            // Without any customer there is nothing to resolve, and the shopper goes back to
            // checkout.
            if (customer == null)
                return RedirectToRoute(CheckoutRouteNames.Default);

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            // As in ReturnHandler, an existing order must belong to the resolved customer.
            if (order != null && order.CustomerId != customer.Id)
                return Challenge();

            if (_showDebugInfo)
                await LogPluginMessageAsync($"CancelHandler: customerGuid {customerGuid}, orderGuid {orderGuid}, order {order?.Id}");

            string paymentId = null;
            if (order != null && !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId) &&
                order.AuthorizationTransactionId.StartsWith(MollieDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase))
                paymentId = order.AuthorizationTransactionId;

            // The payment id is resolved exactly as in ReturnHandler: the order's transaction id
            // first, then the customer attribute matched to this order GUID.
            paymentId ??= await ResolveReturnPaymentIdAsync(customer, store, orderGuid);

            Domain.Api.MolliePayment payment = null;
            if (paymentId != null)
            {
                try
                {
                    // Fetching the payment and syncing an existing order both happen inside the
                    // try. Any failure is logged as a warning and the cancel continues, treating
                    // the payment as not started.
                    payment = await _molliePaymentManager.GetPaymentAsync(paymentId, order?.StoreId ?? store.Id);

                    if (order != null)
                        await _molliePaymentManager.CheckPaymentAsync(payment, order);
                }
                catch (Exception error)
                {
                    await _logger.WarningAsync($"Mollie: CancelHandler: could not get payment for the cancelled return {paymentId}: {error.Message}", error);
                }
            }

            // The payment has started after all: continue with the return handler.
            if (payment != null && MolliePaymentStatus.IsStarted(payment.Status))
                return RedirectToRoute(MollieDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

            // The existing order is kept. A non-customer note records the payment id and status,
            // and the back link to the order is hidden for cross-browser returns.
            if (order != null)
            {
                await _molliePaymentManager.SaveOrderNoteAsync(order, $"Мэйл: В ЗАПРОСЕ ОТКАЗАНО — payment {paymentId}, status {payment?.Status}", false, false);

                var warning = await _localizationService.GetResourceAsync(MollieDefaults.PaymentCanceledKeepOrderLocaleKey);
                var backUrl = differentCustomer ? null : GetOrderDetailsUrl(order.Id);
                var okText = await _localizationService.GetResourceAsync(MollieDefaults.OkLocaleKey);
                return await DisplayErrorPageAsync(warning, backUrl, okText);
            }

            // The order was not created before the payment (after-payment flow): forget the payment and go back to checkout.
            await _genericAttributeService.SaveAttributeAsync(customer, MollieDefaults.PaymentIdAttribute, (string)null, store.Id);

            // The warning is shown as a notification on the checkout page that the redirect below
            // opens.
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync(MollieDefaults.PaymentCanceledLocaleKey));

            return RedirectToRoute(CheckoutRouteNames.Default);
        }

        #endregion
    }
}
