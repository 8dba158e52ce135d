// Stand-in for the nopCommerce host (no registry serves it): service contracts, payment request/result types and host constants.

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// This stub always lists every enum value and selects the current one. nopCommerce's
        /// version also takes options to exclude values, skip localization or mark nothing as
        /// selected.
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum value) where TEnum : struct, Enum
        {
            var localization = EngineContext.Current?.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var e in Enum.GetValues<TEnum>())
            {
                var key = $"Enums.{typeof(TEnum).FullName}.{e}";
                var text = localization == null ? key : await localization.GetResourceAsync(key);
                items.Add(new SelectListItem(text == key ? CommonHelper.SplitCamelCase(e.ToString()) : text, Convert.ToInt32(e).ToString()));
            }
            return new SelectList(items, "Value", "Text", Convert.ToInt32(value).ToString());
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetAllProductsAsync();
        Task<bool> HasAnyRecurringProductAsync(int[] productIds);
    }

    public interface IPriceCalculationService { Task<decimal> RoundPriceAsync(decimal value, Currency currency = null); }

    public interface IPriceFormatter { Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax); }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin { Task<IList<string>> GetWidgetZonesAsync(); Type GetWidgetViewComponent(string widgetZone); bool HideInWidgetList { get; } }

    public interface IWidgetPluginManager { Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone = null); bool IsPluginActive(IWidgetPlugin widget); }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<T> GetAttributeAsync<T>(BaseEntity entity, string key, int storeId = 0, T defaultValue = default);
        Task SaveAttributeAsync<T>(BaseEntity entity, string key, T value, int storeId = 0);
    }

    public interface IAddressService { Task<Address> GetAddressByIdAsync(int addressId); }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults { public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary."); }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings;
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings;
        Task SaveSettingAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task SaveSettingOverridablePerStoreAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task<bool> SettingExistsAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings;
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Customers
{
    public static class NopCustomerDefaults
    {
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string AdminAreaStoreScopeConfigurationAttribute = "AdminAreaStoreScopeConfiguration";
        public const string CustomerCookieName = "NopCustomer";
    }

    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
        Task<string> GetCustomerFullNameAsync(Customer customer);
        Task InsertCustomerAsync(Customer customer);
    }

    public interface IRewardPointService { Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int id); }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<Currency> GetPrimaryStoreCurrencyAsync();
        Task<IList<Currency>> GetAllCurrenciesAsync();
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public interface ICountryService { Task<Country> GetCountryByIdAsync(int countryId); }

    public interface IStateProvinceService { Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId); }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T> { Task HandleEventAsync(T eventMessage); }

    public interface IEventPublisher { Task PublishAsync<TEvent>(TEvent @event); }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService { Task<Language> GetLanguageByIdAsync(int languageId); Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false); }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<TProp> GetLocalizedAsync<TEntity, TProp>(TEntity entity, Expression<Func<TEntity, TProp>> keySelector, int? languageId = null) where TEntity : BaseEntity;
        Task<string> GetLocalizedSettingAsync<T>(T settings, Expression<Func<T, string>> keySelector, int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : ISettings;
        Task SaveLocalizedSettingAsync<T>(T settings, Expression<Func<T, string>> keySelector, int languageId, string value) where T : ISettings;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType { Success, Warning, Error }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        IList<NotifyData> TakeNotifications();
    }
}

namespace Nop.Services.Orders
{
    public class PlaceOrderResult
    {
        public Order PlacedOrder { get; set; }
        public IList<string> Errors { get; } = new List<string>();
        public bool Success => Errors.Count == 0;
        public void AddError(string error) => Errors.Add(error);
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task<RecurringPayment> GetRecurringPaymentByIdAsync(int recurringPaymentId);
        Task<IList<RecurringPayment>> SearchRecurringPaymentsAsync(int initialOrderId = 0);
        Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment recurringPayment);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem item, bool includeDiscounts);
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> cart);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> cart);
        Task AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);
        Task DeleteShoppingCartItemAsync(ShoppingCartItem item);
    }

    public interface IOrderTotalCalculationService
    {
        Task<CartSubTotals> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);
        Task<CartShippingTotals> GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);
        Task<CartTotal> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public interface IGiftCardService { Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order); }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest request, bool useNewOrderGuid = false);
        Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync();
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest request);
        Task<bool> CanCaptureAsync(Order order);
        Task<IList<string>> CaptureAsync(Order order);
        Task<bool> CanRefundAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<bool> CanVoidAsync(Order order);
        Task<IList<string>> VoidAsync(Order order);
        Task<IList<string>> ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment);
        Task<IList<string>> CancelRecurringPaymentAsync(RecurringPayment recurringPayment);
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// Only two payment method types exist in this stub. nopCommerce also defines Unknown and
    /// Button.
    /// </summary>
    public enum PaymentMethodType { Standard = 10, Redirection = 15 }

    /// <summary>
    /// This stub has no Automatic value, unlike nopCommerce, where automatic recurring payments are
    /// a third type.
    /// </summary>
    public enum RecurringPaymentType { NotSupported = 0, Manual = 10 }

    /// <summary>
    /// This stub carries only these fields. nopCommerce's request also holds card details and
    /// recurring cycle settings.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public bool IsRecurringPayment { get; set; }
        public Order InitialOrder { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => Errors.Count == 0;
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public bool RecurringPaymentFailed { get; set; }
    }

    public class CapturePaymentResult : PaymentResult { public string CaptureTransactionId { get; set; } public string CaptureTransactionResult { get; set; } }

    public class RefundPaymentResult : PaymentResult { }
    public class VoidPaymentResult : PaymentResult { }
    public class CancelRecurringPaymentResult : PaymentResult { }

    public abstract class OrderPaymentRequest { public Order Order { get; set; } }
    public class PostProcessPaymentRequest : OrderPaymentRequest { }
    public class CapturePaymentRequest : OrderPaymentRequest { }
    public class VoidPaymentRequest : OrderPaymentRequest { }
    public class CancelRecurringPaymentRequest : OrderPaymentRequest { }

    public class RefundPaymentRequest : OrderPaymentRequest { public decimal AmountToRefund { get; set; } public bool IsPartialRefund { get; set; } }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest request);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest request);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest request);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest request);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest request);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest request);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    public interface IPaymentService
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest request);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest request);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest request);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest request);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest request);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest request);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IPluginService
    {
        IList<PluginDescriptor> GetPluginDescriptors();
        Task InstallPluginAsync(string systemName);
        Task UpdatePluginAsync(string systemName);
        Task UninstallPluginAsync(string systemName);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission { public static class Configuration { public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods"; } }

    public interface IPermissionService { Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer = null); }
}

namespace Nop.Services.Shipping { internal static class NamespaceMarker { } }

namespace Nop.Services.Stores
{
    public interface IStoreService { Task<IList<Store>> GetAllStoresAsync(); Task<Store> GetStoreByIdAsync(int storeId); }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer);
    }
}
