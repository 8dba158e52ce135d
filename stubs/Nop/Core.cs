// Stand-in for the nopCommerce host (no registry serves it): core contracts (entities base, contexts, caching, settings marker, session extensions, engine).

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
        internal BaseEntity Clone() => (BaseEntity)MemberwiseClone();
    }

    public class NopException : Exception
    {
        public NopException() { }
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception inner) : base(message, inner) { }
    }

    public static partial class CommonHelper
    {
        private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsValidEmail(string email) => !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email.Trim());

        internal static string ToInvariantString(object value)
        {
            if (value == null) return "";
            if (value is string s) return s;
            var conv = TypeDescriptor.GetConverter(value.GetType());
            return conv.CanConvertTo(typeof(string)) && conv.CanConvertFrom(typeof(string))
                ? conv.ConvertToInvariantString(value) ?? ""
                : JsonConvert.SerializeObject(value);
        }

        internal static object FromInvariantString(string value, Type type)
        {
            if (type == typeof(string)) return value;
            var target = Nullable.GetUnderlyingType(type);
            if (string.IsNullOrEmpty(value))
                return target != null || !type.IsValueType ? null : Activator.CreateInstance(type);
            target ??= type;
            var conv = TypeDescriptor.GetConverter(target);
            return conv.CanConvertFrom(typeof(string))
                ? conv.ConvertFromInvariantString(value)
                : JsonConvert.DeserializeObject(value, type);
        }

        internal static T To<T>(string value) => (T)FromInvariantString(value, typeof(T));

        internal static string SplitCamelCase(string s) => Regex.Replace(s ?? "", "(?<=[a-z0-9])([A-Z])", " $1");
    }

    /// <summary>
    /// nopCommerce's IWorkContext also has members for the current vendor, impersonation, tax
    /// display type and admin area. This stub declares only the customer, language and currency
    /// members.
    /// </summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
        Task SetActiveStoreScopeConfigurationAsync(int storeId);
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentRequestProtocol();
        string GetCurrentIpAddress();
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) { Key = key; }
        public string Key { get; protected set; }
        public int CacheTime { get; set; } = 60;
    }

    /// <summary>
    /// Unlike nopCommerce's IStaticCacheManager, this interface has no RemoveByPrefixAsync. Keys
    /// can only be removed one by one here, or all at once with ClearAsync.
    /// </summary>
    public interface IStaticCacheManager
    {
        CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task SetAsync(CacheKey key, object data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveAsync(string key);
        Task ClearAsync();
    }

    internal class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (object Value, DateTime Expires)> _items = new(StringComparer.OrdinalIgnoreCase);

        public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters) => new(string.Format(CultureInfo.InvariantCulture, cacheKey.Key,
            (cacheKeyParameters ?? []).Select(p => p is BaseEntity e ? e.Id : p).ToArray())) { CacheTime = cacheKey.CacheTime };

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (key.CacheTime > 0 && _items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow)
                return (T)item.Value;
            var value = await acquire();
            await SetAsync(key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task SetAsync(CacheKey key, object data)
        {
            if (key.CacheTime > 0 && data != null)
                _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => RemoveAsync(PrepareKey(cacheKey, cacheKeyParameters).Key);
        public Task RemoveAsync(string key) { _items.TryRemove(key, out _); return Task.CompletedTask; }
        public Task ClearAsync() { _items.Clear(); return Task.CompletedTask; }
    }
}

namespace Nop.Core.Configuration { public interface ISettings { } }

namespace Nop.Core.Http { public static class NopHttpDefaults { public const string DefaultHttpClient = "default"; } }

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class NopEngine
    {
        internal static readonly AsyncLocal<IServiceProvider> Ambient = new();

        public NopEngine(IServiceProvider serviceProvider) { ServiceProvider = serviceProvider; }

        public IServiceProvider ServiceProvider { get; }

        private IServiceProvider Scope =>
            ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? Ambient.Value ?? ServiceProvider;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type) => Scope.GetService(type);
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; private set; }

        public static NopEngine Create(IServiceProvider serviceProvider) => Current = new NopEngine(serviceProvider);
    }
}
