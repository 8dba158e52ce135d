// Stand-in for the nopCommerce host (no registry serves it): in-memory settings, localization, logging, notifications, events, attributes, permissions and the web/work/store contexts.

namespace Nop.Data;

internal class SettingService(NopDataStore db, IStaticCacheManager cache) : ISettingService
{
    internal static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

    internal static PropertyInfo Property(LambdaExpression selector) => ((selector.Body is UnaryExpression u ? u.Operand : selector.Body) as MemberExpression)?.Member
        as PropertyInfo ?? throw new ArgumentException($"'{selector}' does not select a property");

    internal static string Key<T, TProp>(Expression<Func<T, TProp>> selector) => Key(typeof(T), Property(selector).Name);

    internal static Setting Find(IList<Setting> all, string key, int storeId, bool shared = true) => all.FirstOrDefault(s => s.Name == key && s.StoreId == storeId)
        ?? (shared && storeId > 0 ? all.FirstOrDefault(s => s.Name == key && s.StoreId == 0) : null);

    private Task<IList<Setting>> AllAsync() => cache.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, () => db.Find<Setting>());

    public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        var all = await AllAsync();
        foreach (var p in type.GetProperties().Where(p => p.CanWrite))
            if (Find(all, Key(type, p.Name), storeId) is { } s && (s.Value != "" || p.PropertyType == typeof(string)))
                try { p.SetValue(settings, CommonHelper.FromInvariantString(s.Value, p.PropertyType)); } catch (Exception) { /* unfit value: keep default */ }
        return settings;
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings => (T)await LoadSettingAsync(typeof(T), storeId);

    private async Task SetAsync(string key, object value, int storeId, bool clearCache)
    {
        var s = db.FirstOrDefault<Setting>(s => s.Name == key && s.StoreId == storeId) ?? new Setting { Name = key, StoreId = storeId };
        s.Value = CommonHelper.ToInvariantString(value);
        if (s.Id == 0) db.Insert(s); else db.Update(s);
        if (clearCache) await ClearCacheAsync();
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings
    {
        foreach (var p in typeof(T).GetProperties().Where(p => p.CanWrite))
            await SetAsync(Key(typeof(T), p.Name), p.GetValue(settings), storeId, false);
        await ClearCacheAsync();
    }

    public Task SaveSettingAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings =>
        SetAsync(Key(keySelector), keySelector.Compile()(settings), storeId, clearCache);

    public async Task SaveSettingOverridablePerStoreAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (db.Delete<Setting>(s => s.Name == Key(keySelector) && s.StoreId == storeId) > 0 && clearCache)
            await ClearCacheAsync();
    }

    public async Task<bool> SettingExistsAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0) where T : ISettings =>
        Find(await AllAsync(), Key(keySelector), storeId, false) != null;

    public async Task DeleteSettingAsync<T>() where T : ISettings
    {
        db.Delete<Setting>(s => s.Name.StartsWith(Key(typeof(T), ""), StringComparison.Ordinal));
        await ClearCacheAsync();
    }

    public Task ClearCacheAsync() => cache.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
}

internal class LocalizationService(NopDataStore db, IWorkContext workContext) : ILocalizationService
{
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private string Localized(int entityId, int languageId, string group, string key) => db.FirstOrDefault<LocalizedProperty>(p =>
        p.EntityId == entityId && p.LanguageId == languageId && p.LocaleKeyGroup == group && p.LocaleKey == key)?.LocaleValue;

    private static void Save<T>(NopDataStore db, T entity) where T : BaseEntity { if (entity.Id == 0) db.Insert(entity); else db.Update(entity); }

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        var languageId = (await workContext.GetWorkingLanguageAsync()).Id;
        return string.IsNullOrWhiteSpace(resourceKey) ? "" : db.FirstOrDefault<LocaleStringResource>(r => r.LanguageId == languageId
            && Same(r.ResourceName, resourceKey.Trim()))?.ResourceValue ?? resourceKey;
    }

    public async Task<TProp> GetLocalizedAsync<TEntity, TProp>(TEntity entity, Expression<Func<TEntity, TProp>> keySelector, int? languageId = null) where TEntity : BaseEntity
    {
        if (entity == null)
            return default;
        var value = Localized(entity.Id, languageId ?? (await workContext.GetWorkingLanguageAsync()).Id, typeof(TEntity).Name, SettingService.Property(keySelector).Name);
        return string.IsNullOrEmpty(value) ? keySelector.Compile()(entity) : CommonHelper.To<TProp>(value);
    }

    public Task<string> GetLocalizedSettingAsync<T>(T settings, Expression<Func<T, string>> keySelector, int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : ISettings
    {
        var key = SettingService.Key(keySelector);
        var setting = SettingService.Find(db.Find<Setting>(s => s.Name == key), key, storeId);
        var value = setting == null || (ensureTwoPublishedLanguages && db.Find<Language>(l => l.Published).Count < 2) ? null : Localized(setting.Id, languageId, "Setting", key);
        return Task.FromResult(!string.IsNullOrEmpty(value) ? value : returnDefaultValue ? keySelector.Compile()(settings) : null);
    }

    public Task SaveLocalizedSettingAsync<T>(T settings, Expression<Func<T, string>> keySelector, int languageId, string value) where T : ISettings
    {
        var key = SettingService.Key(keySelector);
        if (db.FirstOrDefault<Setting>(s => s.Name == key && s.StoreId == 0) is { } setting)
        {
            var p = db.FirstOrDefault<LocalizedProperty>(p => p.EntityId == setting.Id && p.LanguageId == languageId && p.LocaleKeyGroup == "Setting" && p.LocaleKey == key)
                ?? new LocalizedProperty { EntityId = setting.Id, LanguageId = languageId, LocaleKeyGroup = "Setting", LocaleKey = key };
            p.LocaleValue = value;
            if (string.IsNullOrEmpty(value)) db.Delete<LocalizedProperty>(x => x.Id == p.Id); else Save(db, p);
        }
        return Task.CompletedTask;
    }

    public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        foreach (var langId in languageId.HasValue ? [languageId.Value] : db.Find<Language>().Select(l => l.Id))
            foreach (var (name, value) in resources)
            {
                var r = db.FirstOrDefault<LocaleStringResource>(r => r.LanguageId == langId && Same(r.ResourceName, name)) ?? new() { LanguageId = langId, ResourceName = name };
                r.ResourceValue = value;
                Save(db, r);
            }
        return Task.CompletedTask;
    }

    public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        db.Delete<LocaleStringResource>(r => (languageId == null || r.LanguageId == languageId) && r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));
        return Task.CompletedTask;
    }
}

internal class DefaultLogger(NopDataStore db) : ILogger
{
    private Task LogAsync(LogLevel level, string message, Exception e, Customer c)
    {
        // Only the level, messages, customer and time are stored. nopCommerce's logger also
        // records the IP address and the page and referrer URLs.
        db.Insert(new Log { LogLevel = level, ShortMessage = message, FullMessage = e?.ToString() ?? "", CustomerId = c?.Id, CreatedOnUtc = DateTime.UtcNow });
        return Task.CompletedTask;
    }

    public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => LogAsync(LogLevel.Information, message, exception, customer);
    public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => LogAsync(LogLevel.Warning, message, exception, customer);
    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => LogAsync(LogLevel.Error, message, exception, customer);
}

internal class NotificationService(IHttpContextAccessor http, ITempDataDictionaryFactory factory) : INotificationService
{
    private const string Key = "NopNotifications";
    private ITempDataDictionary TempData => factory.GetTempData(http.HttpContext ?? throw new InvalidOperationException("Notifications need a request"));
    private List<NotifyData> Load() => TempData.Peek(Key) is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : [];
    private void Add(NotifyType type, string message, bool encode) => TempData[Key] = JsonConvert.SerializeObject(Load().Append(new(type, message, encode)));
    public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
    public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
    public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

    public IList<NotifyData> TakeNotifications()
    {
        var list = Load();
        TempData.Remove(Key);
        return list;
    }
}

internal class EventPublisher(IServiceProvider services, ILogger logger) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in services.GetServices<IConsumer<TEvent>>())
            try { await consumer.HandleEventAsync(@event); }
            catch (Exception e) { await logger.ErrorAsync($"{consumer.GetType().Name}: {e.Message}", e); }
    }
}

internal class GenericAttributeService(NopDataStore db) : IGenericAttributeService
{
    private GenericAttribute Find(BaseEntity entity, string key, int storeId) => db.FirstOrDefault<GenericAttribute>(a => a.EntityId == entity.Id
        && a.KeyGroup == entity.GetType().Name && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));

    public Task<T> GetAttributeAsync<T>(BaseEntity entity, string key, int storeId = 0, T defaultValue = default) =>
        Task.FromResult(entity == null || Find(entity, key, storeId) is not { Value.Length: > 0 } a ? defaultValue : CommonHelper.To<T>(a.Value));

    public Task SaveAttributeAsync<T>(BaseEntity entity, string key, T value, int storeId = 0)
    {
        var a = Find(entity, key, storeId) ?? new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, StoreId = storeId };
        a.Value = CommonHelper.ToInvariantString(value);
        if (a.Value == "") db.Delete<GenericAttribute>(x => x.Id == a.Id);
        else if (a.Id == 0) db.Insert(a);
        else db.Update(a);
        return Task.CompletedTask;
    }
}

internal class PermissionService(NopDataStore db, IWorkContext workContext) : IPermissionService
{
    public async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer = null)
    {
        var id = (customer ?? await workContext.GetCurrentCustomerAsync()).Id;
        // Authorization looks for a direct grant row for this customer and system name.
        // nopCommerce instead grants permissions to customer roles and authorizes when any of the
        // customer's roles holds the permission record.
        return db.FirstOrDefault<PermissionGrant>(g => g.CustomerId == id && g.PermissionSystemName == permissionSystemName) != null;
    }
}

internal class WebWorkContext(IHttpContextAccessor http, NopDataStore db, CurrencySettings currencySettings) : IWorkContext
{
    private int _customerId;

    internal static Language LanguageOf(NopDataStore db, Customer c) => db.Get<Language>(c?.LanguageId ?? 0) is { Published: true } l ? l : db.FirstOrDefault<Language>(l => l.Published);

    internal static Currency CurrencyOf(NopDataStore db, Customer c, int primaryId) => db.Get<Currency>(c?.CurrencyId ?? 0) is { Published: true } x ? x : db.Get<Currency>(primaryId);

    public Task<Customer> GetCurrentCustomerAsync()
    {
        var customer = db.Get<Customer>(_customerId);
        if (customer == null && Guid.TryParse(http.HttpContext?.Request.Cookies[NopCustomerDefaults.CustomerCookieName], out var guid))
            customer = db.FirstOrDefault<Customer>(c => c.CustomerGuid == guid);
        // When neither the cached id nor the cookie finds a customer, the first stored customer is
        // used, and an empty customer table throws. nopCommerce creates and registers a new guest
        // customer in that case.
        customer ??= db.Find<Customer>()[0];
        _customerId = customer.Id;
        return Task.FromResult(customer);
    }

    public Task SetCurrentCustomerAsync(Customer customer = null)
    {
        // A null argument falls back to the first stored customer, not to a newly created guest as
        // in nopCommerce.
        customer ??= db.Find<Customer>()[0];
        _customerId = customer.Id;
        if (http.HttpContext?.Response is { HasStarted: false } response)
            response.Cookies.Append(NopCustomerDefaults.CustomerCookieName, customer.CustomerGuid.ToString(), new() { HttpOnly = true, IsEssential = true, MaxAge = TimeSpan.FromDays(365) });
        return Task.CompletedTask;
    }

    private async Task UpdateCustomerAsync(Action<Customer> change)
    {
        var customer = await GetCurrentCustomerAsync();
        change(customer);
        db.Update(customer);
    }

    public async Task<Language> GetWorkingLanguageAsync() => LanguageOf(db, await GetCurrentCustomerAsync());
    public Task SetWorkingLanguageAsync(Language language) => UpdateCustomerAsync(c => c.LanguageId = language?.Id);
    public async Task<Currency> GetWorkingCurrencyAsync() => CurrencyOf(db, await GetCurrentCustomerAsync(), currencySettings.PrimaryStoreCurrencyId);
    public Task SetWorkingCurrencyAsync(Currency currency) => UpdateCustomerAsync(c => c.CurrencyId = currency?.Id);
}

internal class WebStoreContext(IHttpContextAccessor http, NopDataStore db, IServiceProvider services) : IStoreContext
{
    public Task<Store> GetCurrentStoreAsync()
    {
        var host = http.HttpContext?.Request.Host ?? default;
        bool Serves(Store s) => host.HasValue && (s.Hosts ?? "").Split(',', StringSplitOptions.TrimEntries)
            .Any(h => h.Length > 0 && (h.Equals(host.Host, StringComparison.OrdinalIgnoreCase) || h.Equals(host.Value, StringComparison.OrdinalIgnoreCase)));
        return Task.FromResult(db.FirstOrDefault<Store>(Serves) ?? db.Find<Store>()[0]);
    }

    private const string Key = NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute;
    private IGenericAttributeService Attributes => services.GetRequiredService<IGenericAttributeService>();
    private Task<Customer> CustomerAsync() => services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();

    public async Task<int> GetActiveStoreScopeConfigurationAsync() =>
        db.Find<Store>().Count > 1 && await Attributes.GetAttributeAsync<int>(await CustomerAsync(), Key) is var id && db.Get<Store>(id) != null ? id : 0;

    public async Task SetActiveStoreScopeConfigurationAsync(int storeId) => await Attributes.SaveAttributeAsync(await CustomerAsync(), Key, db.Get<Store>(storeId) != null ? storeId : 0);
}

internal class WebHelper(IHttpContextAccessor http, NopDataStore db) : IWebHelper
{
    public string GetStoreLocation(bool? useSsl = null) => http.HttpContext?.Request is { Host.HasValue: true } r
        ? $"{(useSsl == null ? r.Scheme : useSsl.Value ? "https" : "http")}://{r.Host}{r.PathBase}/"
        : db.Find<Store>()[0].Url.TrimEnd('/') + "/";

    public string GetCurrentRequestProtocol() => http.HttpContext?.Request.Scheme ?? "http";
    /// <summary>
    /// Only the connection's remote address is used. nopCommerce can be configured to read a
    /// forwarded-for header instead.
    /// </summary>
    public string GetCurrentIpAddress() => http.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "";
}
