// Stand-in for the nopCommerce host (no registry serves it): in-memory data store (copies in and out, auto ids) and the seed data.

namespace Nop.Data;

public class NopDataStore
{
    private readonly Dictionary<Type, List<BaseEntity>> _tables = [];

    public NopDataStore() { NopSeed.Seed(this); }

    private List<BaseEntity> Table<T>() => _tables.TryGetValue(typeof(T), out var t) ? t : _tables[typeof(T)] = [];

    public IList<T> Find<T>(Func<T, bool> predicate = null) where T : BaseEntity
    {
        lock (_tables) return Table<T>().Cast<T>().Where(e => predicate == null || predicate(e)).Select(e => (T)e.Clone()).ToList();
    }

    public T FirstOrDefault<T>(Func<T, bool> predicate) where T : BaseEntity => Find(predicate).FirstOrDefault();

    public T Get<T>(int id) where T : BaseEntity => id <= 0 ? null : FirstOrDefault<T>(e => e.Id == id);

    public void Insert<T>(T entity) where T : BaseEntity
    {
        lock (_tables)
        {
            var table = Table<T>();
            // Each new id is one above the highest id now in the table, so deleting the row with
            // the highest id lets that id be given out again; a database identity column, as
            // nopCommerce uses, would not reuse it.
            entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
            table.Add(entity.Clone());
        }
    }

    public void Update<T>(T entity) where T : BaseEntity
    {
        lock (_tables)
        {
            var table = Table<T>();
            var index = table.FindIndex(e => e.Id == entity.Id);
            table[index >= 0 ? index : throw new NopException($"{typeof(T).Name} #{entity.Id} does not exist")] = entity.Clone();
        }
    }

    public int Delete<T>(Func<T, bool> predicate) where T : BaseEntity
    {
        lock (_tables) return Table<T>().RemoveAll(e => predicate((T)e));
    }
}

internal static class NopSeed
{
    public static void Seed(NopDataStore db)
    {
        db.Insert(new Store { Name = "Main store", Url = "http://127.0.0.1:5000/", Hosts = "127.0.0.1" });
        db.Insert(new Store { Name = "Second store", Url = "http://localhost:5000/", Hosts = "localhost" });
        db.Insert(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true });
        db.Insert(new Language { Name = "Nederlands", LanguageCulture = "nl-NL", UniqueSeoCode = "nl", Published = true });
        foreach (var (name, code, rate) in new[] { ("Euro", "EUR", 1m), ("US Dollar", "USD", 1.10m), ("Japanese Yen", "JPY", 160m) })
            db.Insert(new Currency { Name = name, CurrencyCode = code, Rate = rate, Published = true });
        foreach (var (name, two, three) in new[] { ("Netherlands", "NL", "NLD"), ("Belgium", "BE", "BEL"), ("Germany", "DE", "DEU"),
            ("France", "FR", "FRA"), ("United Kingdom", "GB", "GBR"), ("United States", "US", "USA") })
            db.Insert(new Country { Name = name, TwoLetterIsoCode = two, ThreeLetterIsoCode = three });
        foreach (var (country, name, abbreviation) in new[] { (1, "Noord-Holland", "NH"), (1, "Zuid-Holland", "ZH"), (1, "Utrecht", "UT"), (6, "California", "CA"), (6, "New York", "NY") })
            db.Insert(new StateProvince { CountryId = country, Name = name, Abbreviation = abbreviation });

        var address = new Address
        {
            FirstName = "John", LastName = "Doe", Email = "john.doe@example.com", CountryId = 1, StateProvinceId = 1,
            City = "Amsterdam", Address1 = "Damrak 1", ZipPostalCode = "1012 LG", PhoneNumber = "+31 20 123 4567"
        };
        db.Insert(address);
        var customer = new Customer
        {
            CustomerGuid = Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), Email = address.Email, FirstName = "John", LastName = "Doe",
            BillingAddressId = address.Id, ShippingAddressId = address.Id
        };
        db.Insert(customer);
        db.Insert(new PermissionGrant { CustomerId = customer.Id, PermissionSystemName = StandardPermission.Configuration.MANAGE_PAYMENT_METHODS });

        db.Insert(new Product { Name = "Coffee mug", Sku = "MUG-001", Price = 12.50m, IsShipEnabled = true });
        db.Insert(new Product { Name = "Barista e-book", Sku = "EBOOK-001", Price = 9.99m, IsDownload = true });
        db.Insert(new Product
        {
            Name = "Coffee subscription", Sku = "SUB-001", Price = 19.95m, IsShipEnabled = true, IsRecurring = true,
            RecurringCycleLength = 1, RecurringCyclePeriod = RecurringProductCyclePeriod.Months, RecurringTotalCycles = 12
        });
        db.Insert(new ShoppingCartItem { CustomerId = customer.Id, StoreId = 1, ProductId = 1, Quantity = 2, CreatedOnUtc = DateTime.UtcNow });
        db.Insert(new ShoppingCartItem { CustomerId = customer.Id, StoreId = 1, ProductId = 2, Quantity = 1, CreatedOnUtc = DateTime.UtcNow });

        foreach (var (name, en, nl) in new[] { ("Admin.Plugins.Saved", "The plugin has been saved.", "De plug-in is opgeslagen."),
            ("Checkout.Cart.Empty", "Your shopping cart is empty.", "Uw winkelwagen is leeg.") })
        {
            db.Insert(new LocaleStringResource { LanguageId = 1, ResourceName = name, ResourceValue = en });
            db.Insert(new LocaleStringResource { LanguageId = 2, ResourceName = name, ResourceValue = nl });
        }
    }
}
