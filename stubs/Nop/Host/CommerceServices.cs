// Stand-in for the nopCommerce host (no registry serves it): in-memory look-ups (stores, languages, customers, directory, catalog), prices, tax, carts and order totals.

namespace Nop.Data;

internal class LookupServices(NopDataStore db, CurrencySettings currencySettings) : IStoreService, ILanguageService, ICustomerService, IAddressService, ICountryService,
    IStateProvinceService, ICurrencyService, IProductService, IRewardPointService, IGiftCardService
{
    private static Task<T> R<T>(T value) => Task.FromResult(value);
    public Task<IList<Store>> GetAllStoresAsync() => R(db.Find<Store>());
    public Task<Store> GetStoreByIdAsync(int id) => R(db.Get<Store>(id));
    public Task<Language> GetLanguageByIdAsync(int id) => R(db.Get<Language>(id));
    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) => R(db.Find<Language>(l => showHidden || l.Published));
    public Task<Customer> GetCustomerByIdAsync(int id) => R(db.Get<Customer>(id));
    public Task<Customer> GetCustomerByGuidAsync(Guid guid) => R(db.FirstOrDefault<Customer>(c => c.CustomerGuid == guid && guid != Guid.Empty));
    public Task<Address> GetCustomerBillingAddressAsync(Customer c) => R(db.Get<Address>(c?.BillingAddressId ?? 0));
    public Task<Address> GetCustomerShippingAddressAsync(Customer c) => R(db.Get<Address>(c?.ShippingAddressId ?? 0));
    public Task<string> GetCustomerFullNameAsync(Customer c) => R($"{c?.FirstName} {c?.LastName}".Trim());

    public Task InsertCustomerAsync(Customer c)
    {
        c.CustomerGuid = c.CustomerGuid == Guid.Empty ? Guid.NewGuid() : c.CustomerGuid;
        db.Insert(c);
        return Task.CompletedTask;
    }

    public Task<Address> GetAddressByIdAsync(int id) => R(db.Get<Address>(id));
    public Task<Country> GetCountryByIdAsync(int id) => R(db.Get<Country>(id));
    public Task<StateProvince> GetStateProvinceByIdAsync(int id) => R(db.Get<StateProvince>(id));
    public Task<Currency> GetCurrencyByIdAsync(int id) => R(db.Get<Currency>(id));
    public Task<Currency> GetCurrencyByCodeAsync(string code) => R(db.FirstOrDefault<Currency>(c => string.Equals(c.CurrencyCode, code?.Trim(), StringComparison.OrdinalIgnoreCase)));
    public Task<Currency> GetPrimaryStoreCurrencyAsync() => R(db.Get<Currency>(currencySettings.PrimaryStoreCurrencyId) ?? throw new NopException("No primary store currency"));
    public Task<IList<Currency>> GetAllCurrenciesAsync() => R(db.Find<Currency>(c => c.Published));

    public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency target) =>
        await GetPrimaryStoreCurrencyAsync() is var primary && (target == null || target.Id == primary.Id) ? amount : amount * target.Rate / primary.Rate;

    public Task<Product> GetProductByIdAsync(int id) => R(db.Get<Product>(id));
    public Task<IList<Product>> GetAllProductsAsync() => R(db.Find<Product>());
    public Task<bool> HasAnyRecurringProductAsync(int[] ids) => R(db.Find<Product>(p => p.IsRecurring && ids.Contains(p.Id)).Count > 0);
    public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int id) => R(db.Get<RewardPointsHistory>(id));
    public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order) => R(db.Find<GiftCardUsageHistory>(h => h.UsedWithOrderId == order.Id));
}

internal class PriceCalculationService(NopDataStore db, CurrencySettings currencySettings) : IPriceCalculationService
{
    /// <summary>
    /// The number of decimals comes from a fixed list of currency codes: 0 for the five listed and
    /// 2 for any other. Unlike nopCommerce, this stub does not use the currency's own RoundingType
    /// setting.
    /// </summary>
    internal static int Decimals(Currency c) => c?.CurrencyCode.ToUpperInvariant() is "JPY" or "KRW" or "ISK" or "CLP" or "VND" ? 0 : 2;

    public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
        Task.FromResult(Math.Round(value, Decimals(currency ?? db.Get<Currency>(currencySettings.PrimaryStoreCurrencyId)), MidpointRounding.AwayFromZero));
}

internal class PriceFormatter(IWorkContext workContext) : IPriceFormatter
{
    /// <summary>
    /// The result is the currency code, a space and an invariant-culture number, followed by a
    /// literal " incl tax" suffix. nopCommerce instead applies the currency's custom formatting or
    /// display locale and uses localized tax suffixes.
    /// </summary>
    public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
    {
        var c = await workContext.GetWorkingCurrencyAsync();
        var text = price.ToString("N" + PriceCalculationService.Decimals(c), CultureInfo.InvariantCulture);
        return (showCurrency ? $"{c.CurrencyCode} {text}" : text) + (showTax ? " incl tax" : "");
    }
}

internal class TaxService(TaxSettings taxSettings) : ITaxService
{
    /// <summary>
    /// The product, customer and tax category are ignored, and every price uses the single
    /// DefaultTaxRate. nopCommerce instead asks the active tax provider for a rate per product and
    /// customer.
    /// </summary>
    private Task<(decimal price, decimal taxRate)> Apply(decimal price, bool incl) => Task.FromResult((incl ? price * (100 + taxSettings.DefaultTaxRate) / 100 : price, taxSettings.DefaultTaxRate));
    public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) => Apply(price, includingTax);
    public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) => Apply(price, includingTax);
    public Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer) => Apply(price, includingTax);
}

internal class ShoppingCartService(NopDataStore db, ShoppingCartSettings cartSettings, IPriceCalculationService prices) : IShoppingCartService
{
    public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? type = null, int storeId = 0) => Task.FromResult(db.Find<ShoppingCartItem>(i =>
        i.CustomerId == customer?.Id && (type == null || i.ShoppingCartType == type) && (storeId == 0 || i.StoreId == storeId)));

    /// <summary>
    /// includeDiscounts is ignored and the discount is always 0. nopCommerce also adds product
    /// attribute prices and applies discounts to the line.
    /// </summary>
    public async Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem item, bool includeDiscounts)
    {
        var subTotal = (db.Get<Product>(item.ProductId)?.Price ?? 0) * item.Quantity;
        return (cartSettings.RoundPricesDuringCalculation ? await prices.RoundPriceAsync(subTotal) : subTotal, 0m);
    }

    private Task<bool> AnyAsync(IList<ShoppingCartItem> cart, Func<Product, bool> predicate) => Task.FromResult(cart.Any(i => db.Get<Product>(i.ProductId) is { } p && predicate(p)));
    public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> cart) => AnyAsync(cart, p => p.IsRecurring);
    public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> cart) => AnyAsync(cart, p => p.IsShipEnabled);

    public Task AddToCartAsync(Customer customer, Product product, ShoppingCartType type, int storeId, int quantity = 1)
    {
        if (customer == null || db.Get<Product>(product?.Id ?? 0) == null || quantity <= 0)
            throw new NopException("A cart item needs a customer, an existing product and a positive quantity");
        var item = db.FirstOrDefault<ShoppingCartItem>(i => i.CustomerId == customer.Id && i.StoreId == storeId && i.ProductId == product.Id && i.ShoppingCartType == type)
            ?? new() { CustomerId = customer.Id, StoreId = storeId, ProductId = product.Id, ShoppingCartType = type, CreatedOnUtc = DateTime.UtcNow };
        item.Quantity += quantity;
        if (item.Id == 0) db.Insert(item); else db.Update(item);
        return Task.CompletedTask;
    }

    public Task DeleteShoppingCartItemAsync(ShoppingCartItem item) => Task.FromResult(db.Delete<ShoppingCartItem>(i => i.Id == item.Id));
}

internal record CartTotals(decimal SubExcl, decimal SubIncl, decimal ShipExcl, decimal ShipIncl, string ShipMethod, decimal FeeExcl, decimal FeeIncl, decimal Total, decimal Tax);

internal class OrderTotalCalculationService(NopDataStore db, ITaxService tax, IShoppingCartService carts, IPriceCalculationService prices, IPaymentService payments,
    IGenericAttributeService attributes, ShoppingCartSettings cartSettings, ShippingSettings shippingSettings, TaxSettings taxSettings) : IOrderTotalCalculationService
{
    internal async Task<decimal> RoundAsync(decimal value) => cartSettings.RoundPricesDuringCalculation ? await prices.RoundPriceAsync(value) : value;

    /// <summary>
    /// Shipping is the fixed ShippingSettings.FlatRate whenever any product in the cart ships, not
    /// a rate from shipping plugins. Discounts, gift cards and reward points are never applied, so
    /// the public totals below report them as zero or empty.
    /// </summary>
    internal async Task<CartTotals> CalculateAsync(IList<ShoppingCartItem> cart, bool usePaymentFee, string paymentMethodSystemName = null)
    {
        var customer = db.Get<Customer>(cart.FirstOrDefault()?.CustomerId ?? 0);
        decimal subExcl = 0, subIncl = 0, shipExcl = 0, shipIncl = 0, feeExcl = 0, feeIncl = 0;
        foreach (var item in cart)
        {
            var (line, _) = await carts.GetSubTotalAsync(item, true);
            subExcl += line;
            subIncl += await RoundAsync((await tax.GetProductPriceAsync(db.Get<Product>(item.ProductId), line, true, customer)).price);
        }
        var shipping = await carts.ShoppingCartRequiresShippingAsync(cart);
        if (shipping)
            shipIncl = await RoundAsync((await tax.GetShippingPriceAsync(shipExcl = await RoundAsync(shippingSettings.FlatRate), true, customer)).price);
        if (usePaymentFee && customer != null)
        {
            paymentMethodSystemName ??= await attributes.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
            feeExcl = await payments.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            feeIncl = await RoundAsync((await tax.GetPaymentMethodAdditionalFeeAsync(feeExcl, true, customer)).price);
        }
        var total = subIncl + shipIncl + feeIncl;
        return new(subExcl, subIncl, shipExcl, shipIncl, shipping ? shippingSettings.FlatRateName : null, feeExcl, feeIncl, total, total - subExcl - shipExcl - feeExcl);
    }

    public async Task<CartSubTotals> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart) =>
        await CalculateAsync(cart, false) is var t ? (0m, 0m, t.SubIncl, t.SubExcl, t.SubIncl, t.SubExcl) : default;

    public async Task<CartShippingTotals> GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart) =>
        await CalculateAsync(cart, false) is var t ? (t.ShipIncl, t.ShipExcl, t.ShipExcl > 0 ? taxSettings.DefaultTaxRate : 0m, t.ShipMethod) : default;

    public async Task<CartTotal> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true) =>
        await CalculateAsync(cart, usePaymentMethodAdditionalFee) is var t ? (t.Total, 0m, [], 0, 0m, t.Tax) : default;

    public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
        !usePercentage || fee <= 0 ? fee : await RoundAsync((await CalculateAsync(cart, false)).Total * fee / 100);
}
