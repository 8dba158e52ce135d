// Stand-in for the nopCommerce host (no registry serves it): domain entities, enums, settings classes and order custom values.

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool IsDownload { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsRecurring { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }

    public enum RecurringProductCyclePeriod { Days = 0, Weeks = 10, Months = 20, Years = 30 }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings { public List<string> ActiveWidgetSystemNames { get; set; } = []; }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
    }

    public class RewardPointsHistory : BaseEntity
    {
        public int CustomerId { get; set; }
        public decimal UsedAmount { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; } = 1;
        public bool DisplayCurrencyLabel { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// nopCommerce's LogLevel also has Debug = 10 and Fatal = 50. Those values have no name in this
    /// stub.
    /// </summary>
    public enum LogLevel { Information = 20, Warning = 30, Error = 40 }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    /// <summary>
    /// nopCommerce's OrderStatus also has Cancelled = 40. This stub stops at Complete.
    /// </summary>
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30 }

    /// <summary>
    /// nopCommerce's ShoppingCartType also has Wishlist = 2. This stub defines only the shopping
    /// cart type.
    /// </summary>
    public enum ShoppingCartType { ShoppingCart = 1 }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Payments.PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int CustomerLanguageId { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public string ShippingMethod { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public Guid OrderItemGuid { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
        public DateTime CreatedOnUtc { get; set; }
    }

    public class RecurringPayment : BaseEntity
    {
        public int InitialOrderId { get; set; }
        public int CycleLength { get; set; }
        public RecurringProductCyclePeriod CyclePeriod { get; set; }
        public int TotalCycles { get; set; }
        public DateTime StartDateUtc { get; set; }
        public bool IsActive { get; set; }
        public bool LastPaymentFailed { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class RecurringPaymentHistory : BaseEntity
    {
        public int RecurringPaymentId { get; set; }
        public int OrderId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }

    public class AppliedGiftCard { public decimal AmountCanBeUsed { get; set; } }

    public class OrderSettings : ISettings
    {
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public class ShoppingCartSettings : ISettings { public bool RoundPricesDuringCalculation { get; set; } = true; }

    public enum CustomValueDisplayLocation { PublicAndAdmin = 0, Billing = 10 }

    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.PublicAndAdmin, bool displayToCustomer = false, string description = null)
        {
            Name = name; Value = value; DisplayLocation = displayLocation; DisplayToCustomer = displayToCustomer; Description = description;
        }

        public string Name { get; }
        public string Value { get; set; }
        public CustomValueDisplayLocation DisplayLocation { get; }
        public bool DisplayToCustomer { get; }
        public string Description { get; }
    }

    public class CustomValues : IEnumerable<CustomValue>
    {
        private readonly List<CustomValue> _values = [];

        public int Count => _values.Count;

        public string this[string name]
        {
            get => TryGetValue(name, out var v) ? v.Value : null;
            set
            {
                if (TryGetValue(name, out var v)) v.Value = value;
                else Add(new CustomValue(name, value));
            }
        }

        public bool TryGetValue(string name, out CustomValue value)
        {
            value = _values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            return value != null;
        }

        public void Add(CustomValue value)
        {
            Remove(value.Name);
            _values.Add(value);
        }

        public bool Remove(string name) => _values.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;

        public void FillByXml(string xml, bool throwOnError = true)
        {
            _values.Clear();
            if (string.IsNullOrWhiteSpace(xml)) return;
            try
            {
                foreach (var e in XElement.Parse(xml).Elements("Value"))
                    Add(new CustomValue((string)e.Attribute("Name"), e.Value,
                        Enum.TryParse<CustomValueDisplayLocation>((string)e.Attribute("DisplayLocation"), out var loc) ? loc : default,
                        (bool?)e.Attribute("DisplayToCustomer") ?? false, (string)e.Attribute("Description")));
            }
            catch (Exception) when (!throwOnError)
            {
                _values.Clear();
            }
        }

        public string SerializeToXml() => new XElement("CustomValues", _values.Select(v => new XElement("Value",
            new XAttribute("Name", v.Name ?? ""), new XAttribute("DisplayLocation", v.DisplayLocation),
            new XAttribute("DisplayToCustomer", v.DisplayToCustomer),
            v.Description == null ? null : new XAttribute("Description", v.Description), v.Value ?? ""))).ToString(SaveOptions.DisableFormatting);

        public IEnumerator<CustomValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }

    public class PaymentSettings : ISettings { public List<string> ActivePaymentMethodSystemNames { get; set; } = []; }
}

namespace Nop.Core.Domain.Security
{
    public class PermissionGrant : BaseEntity { public int CustomerId { get; set; } public string PermissionSystemName { get; set; } }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingSettings : ISettings
    {
        public decimal FlatRate { get; set; } = 4.95m;
        public string FlatRateName { get; set; } = "Flat rate";
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hosts { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxSettings : ISettings { public decimal DefaultTaxRate { get; set; } = 21m; }
}
