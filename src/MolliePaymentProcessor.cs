using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Cms;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// Mollie payment processor.
    /// </summary>
    public class MolliePaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {

        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly IUrlHelperFactory _urlHelperFactory;
        private readonly IMolliePaymentManager _molliePaymentManager;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly MolliePaymentSettings _molliePaymentSettings;
        private readonly bool _showDebugInfo;
        private readonly FNSLogger _fnsLogger;
        private const string ORDER_SUMMARY_MESSAGE = "You will be redirected to the Mollie payment page to choose your payment method and complete the payment.";

        #endregion

        #region Ctor
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="httpContextAccessor">HTTP context accessor for accessing current request context.</param>
        /// <param name="actionContextAccessor">Action context accessor for URL helper functionality.</param>
        /// <param name="urlHelperFactory">URL helper factory for generating URLs.</param>
        /// <param name="molliePaymentManager">Service for managing Mollie payment operations.</param>
        /// <param name="localizationService">Service for localization of messages.</param>
        /// <param name="orderTotalCalculationService">Service for calculating order totals.</param>
        /// <param name="settingService">Service for managing plugin settings.</param>
        /// <param name="webHelper">Helper for web-related operations.</param>
        /// <param name="logger">Logging service for recording events and errors.</param>
        /// <param name="molliePaymentSettings">Settings specific for Mollie payment method.</param>
        /// <param name="fnsLogger">Plugin debug logger.</param>
        public MolliePaymentProcessor(
            IHttpContextAccessor httpContextAccessor,
            IActionContextAccessor actionContextAccessor,
            IUrlHelperFactory urlHelperFactory,
            IMolliePaymentManager molliePaymentManager,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ISettingService settingService,
            IWebHelper webHelper,
            ILogger logger,
            MolliePaymentSettings molliePaymentSettings,
            FNSLogger fnsLogger)
        {
            _httpContextAccessor = httpContextAccessor;
            _actionContextAccessor = actionContextAccessor;
            _urlHelperFactory = urlHelperFactory;
            _molliePaymentManager = molliePaymentManager;
            _localizationService = localizationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _settingService = settingService;
            _webHelper = webHelper;
            _logger = logger;
            _molliePaymentSettings = molliePaymentSettings;
            _showDebugInfo = molliePaymentSettings.showDebugInfo;
            _fnsLogger = fnsLogger;
        }

        #endregion

        #region Methods

        private async Task LogInfoAsync(string message)
        {
            if (_showDebugInfo && _fnsLogger != null)
                await _fnsLogger.LogMessageAsync(message);
        }

        private async Task<ProcessPaymentResult> CreatePaymentAfterPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            try
            {
                var session = _httpContextAccessor.HttpContext?.Session;
                var sessionToken = session != null
                    ? await session.GetAsync<Guid>(MollieDefaults.SessionToken)
                    : Guid.Empty;
                if (session != null)
                    await session.RemoveAsync(MollieDefaults.SessionToken);

                if (sessionToken != Guid.Empty && processPaymentRequest.OrderGuid == sessionToken)
                    return result;

                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.Mollie.Errors.PaymentNotCompleted"));
                var message = $"MolliePaymentProcessor.ProcessPayment() - order guid {processPaymentRequest.OrderGuid} does not match session token {sessionToken}. Order total - {processPaymentRequest.OrderTotal}, customerId - {processPaymentRequest.CustomerId}";
                await _logger.ErrorAsync(message);
                await LogInfoAsync(message);
            }
            catch (Exception exc)
            {
                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.Mollie.Errors.PaymentNotCompleted"));
                await _logger.ErrorAsync($"MolliePaymentProcessor.ProcessPayment() - error while checking payment for order guid {processPaymentRequest.OrderGuid}", exc);
            }

            return result;
        }

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var settings = await _molliePaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return await CreatePaymentAfterPaymentAsync(processPaymentRequest);

            var result = new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            return result;
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            var order = postProcessPaymentRequest?.Order;
            if (order == null)
                return;

            var settings = await _molliePaymentManager.LoadSettingsAsync(order.StoreId);
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return;

            var urlHelper = _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
            var redirectUrl = urlHelper.RouteUrl(MollieDefaults.RedirectHandlerRoute, new { orderId = order.Id }, _webHelper.GetCurrentRequestProtocol());
            if (_showDebugInfo)
                await LogInfoAsync($"MolliePaymentProcessor.PostProcessPaymentAsync() - orderId - {order.Id}, invokeUrl - {redirectUrl}");

            _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                   _molliePaymentSettings.AdditionalFee, _molliePaymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            return await _molliePaymentManager.CaptureAsync(capturePaymentRequest);
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            return await _molliePaymentManager.RefundAsync(refundPaymentRequest);
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            return await _molliePaymentManager.VoidAsync(voidPaymentRequest);
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            if (processPaymentRequest.InitialOrder == null)
                return await ProcessPaymentAsync(processPaymentRequest);

            var result = new ProcessPaymentResult();
            var initialOrder = processPaymentRequest.InitialOrder;

            try
            {
                var settings = await _molliePaymentManager.LoadSettingsAsync(initialOrder.StoreId);
                var payment = await _molliePaymentManager.CreateRecurringPaymentAsync(processPaymentRequest, initialOrder, settings);

                var status = (payment?.Status ?? string.Empty).ToLowerInvariant();
                if (_showDebugInfo)
                    await LogInfoAsync($"MolliePaymentProcessor.ProcessRecurringPayment() - orderId - {initialOrder.Id}, transactionId - {processPaymentRequest.OrderGuid}, paymentId - {payment?.Id}, status - {status}");

                result.AuthorizationTransactionId = payment?.Id;
                result.AuthorizationTransactionResult = status;
                result.AuthorizationTransactionCode = payment?.Method;
                result.SubscriptionTransactionId = payment?.MandateId ?? initialOrder.SubscriptionTransactionId;

                if (status == MolliePaymentStatus.Paid)
                {
                    result.CaptureTransactionId = payment.Id;
                    result.CaptureTransactionResult = status;
                    result.NewPaymentStatus = PaymentStatus.Paid;
                }
                else if (status == MolliePaymentStatus.Authorized)
                {
                    result.NewPaymentStatus = PaymentStatus.Authorized;
                }
                else if (MolliePaymentStatus.IsFailure(status))
                {
                    result.RecurringPaymentFailed = true;
                    result.AddError($"Mollie payment {payment?.Id} is {status}: {payment?.StatusReason?.Message}");
                }
                else
                {
                    result.NewPaymentStatus = PaymentStatus.Pending;
                }

                await _molliePaymentManager.SaveOrderNoteAsync(initialOrder, $"Recurring Mollie payment {payment?.Id} for transaction {processPaymentRequest.OrderGuid} created. Amount: {payment?.Amount}. Status: {status}.");
            }
            catch (Exception exc)
            {
                result.RecurringPaymentFailed = true;
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
                await _logger.ErrorAsync($"MollieMethod.ProcessRecurringPayment() for orderId - {initialOrder.Id}. {exc.Message}", exc);
                await _molliePaymentManager.SaveOrderNoteAsync(initialOrder, $"Recurring Mollie payment could not be processed. {exc.Message}");
            }

            return result;
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            return await _molliePaymentManager.CancelRecurringPaymentAsync(cancelPaymentRequest);
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var settings = await _molliePaymentManager.LoadSettingsAsync(order.StoreId);
            return settings.CreateOrderMode == CreateOrderMode.BeforePayment;
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            var warnings = new List<string>();
            if (form == null || _molliePaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
                return warnings;

            //validate
            if (!form.ContainsKey(MollieDefaults.MethodFieldName))
                return warnings;

            var method = form[MollieDefaults.MethodFieldName].ToString();
            if (string.IsNullOrWhiteSpace(method))
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Mollie.Fields.SelectPaymentMethod"));

            return warnings;
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            var request = new ProcessPaymentRequest();
            if (form == null || _molliePaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
                return request;

            var method = form[MollieDefaults.MethodFieldName].ToString();
            if (string.IsNullOrWhiteSpace(method))
                return request;

            request.CustomValues.Add(new CustomValue(
                MollieDefaults.MethodCustomValue,
                method.Trim(),
                CustomValueDisplayLocation.PublicAndAdmin,
                false));

            var issuer = form[MollieDefaults.IssuerFieldName].ToString();
            if (!string.IsNullOrWhiteSpace(issuer))
                request.CustomValues.Add(new CustomValue(
                    MollieDefaults.IssuerCustomValue,
                    issuer.Trim(),
                    CustomValueDisplayLocation.PublicAndAdmin,
                    false));

            var cardToken = form[MollieDefaults.CardTokenFieldName].ToString();
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session != null)
            {
                if (string.IsNullOrWhiteSpace(cardToken))
                    await session.SetAsync(MollieDefaults.CardTokenSessionKey, string.Empty);
                else
                    await session.SetAsync(MollieDefaults.CardTokenSessionKey, cardToken.Trim());
            }

            if (_showDebugInfo)
                await LogInfoAsync($"MolliePaymentProcessor.GetPaymentInfo() - method={method}, issuer={issuer}, cardToken={(string.IsNullOrWhiteSpace(cardToken) ? "(none)" : "(received)")}");

            return request;
        }

        /// <summary>
        /// Get URL for payment settings page
        /// </summary>
        /// <returns>URL</returns>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/MolliePaymentSettings/Configure";
        }

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store
        /// </summary>
        /// <returns>View component type</returns>
        public Type GetPublicViewComponent()
        {
            return typeof(Components.MolliePaymentViewComponent);
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            //settings
            var settings = new MolliePaymentSettings
            {
                UseSandbox = true,
                ApiKey = "",
                ProfileId = "",
                TransactMode = TransactMode.AuthorizeAndCapture,
                CreateOrderMode = CreateOrderMode.BeforePayment,
                PaymentFlow = PaymentFlow.DirectCheckout,
                EnabledMethods = "",
                SkipPaymentInfo = true,
                SupportMultiCurrency = false,
                SendOrderLines = true,
                Description = "Order {reference}",
                RedirectionTip = "",
                AdditionalFee = decimal.Zero,
                AdditionalFeePercentage = false,
                showDebugInfo = false,
                SerialNumber = ""
            };

            await _settingService.SaveSettingAsync(settings);

            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await AddWidgetIfNotActiveAsync();

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            //locales
            await InstallLocaleResources.UnInstallAsync("Plugins.Payments.Mollie");

            //settings
            await _settingService.DeleteSettingAsync<MolliePaymentSettings>();

            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            var widgetSetting = EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSetting.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSetting.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSetting);
            }

            await base.UninstallAsync();
        }

        /// <summary>
        /// Update the plugin
        /// </summary>
        /// <param name="currentVersion">The current version</param>
        /// <param name="targetVersion">Target version that should be installed</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            await InstallLocaleResources.UpdateAsync();

            await AddWidgetIfNotActiveAsync();

            var settings = await _settingService.LoadSettingAsync<MolliePaymentSettings>();
            if (string.Equals(settings.RedirectionTip?.Trim(), "<p>You will be redirected to the Mollie payment page to choose your payment method and complete the payment.</p>", StringComparison.Ordinal))
            {
                settings.RedirectionTip = string.Empty;
                await _settingService.SaveSettingAsync(settings, x => x.RedirectionTip, clearCache: true);
            }
        }

        #endregion

        private async Task AddWidgetIfNotActiveAsync()
        {
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }
        }

        #region WidgetSpecificSetup
        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            return Task.FromResult<IList<string>>(new List<string> { PublicWidgetZones.BodyEndHtmlTagBefore });
        }

        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            return typeof(Components.MollieLibraryViewComponent);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Indicates whether capture is supported
        /// </summary>
        public bool SupportCapture => true;

        /// <summary>
        /// Indicates whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund => true;

        /// <summary>
        /// Indicates whether refund is supported
        /// </summary>
        public bool SupportRefund => true;

        /// <summary>
        /// Indicates whether void is supported
        /// </summary>
        public bool SupportVoid => true;

        /// <summary>
        /// Method for payment in case of the recurring payments
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.Manual;

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType => _molliePaymentSettings.CreateOrderMode != CreateOrderMode.AfterPayment && _molliePaymentSettings.PaymentFlow != PaymentFlow.HostedCheckout
            ? PaymentMethodType.Redirection
            : PaymentMethodType.Standard;

        /// <summary>
        /// Gets a value indicating whether payment can be skipped
        /// </summary>
        public bool SkipPaymentInfo =>
            _molliePaymentSettings.PaymentFlow == PaymentFlow.HostedCheckout &&
            _molliePaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment &&
            _molliePaymentSettings.SkipPaymentInfo;

        /// <summary>
        /// Gets a description text
        /// </summary>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("Plugins.Payments.Mollie.PaymentMethodDescription");
        }

        /// <summary>
        /// Widget is not shown in widget list in admin part
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion

    }
}
