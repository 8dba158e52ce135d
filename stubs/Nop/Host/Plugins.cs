// Stand-in for the nopCommerce host (no registry serves it): plug-in registry and managers, and the host wiring (AddNopHost, AddNopSettings, AddNopPlugin, UseNopPlugins).

using Microsoft.AspNetCore.Authentication.Cookies;

namespace Nop.Web.Framework.Infrastructure.Extensions;

internal class NopPluginRegistry
{
    public List<PluginDescriptor> Descriptors { get; } = [];
    public List<INopStartup> Startups { get; } = [];
    public List<Type> RouteProviderTypes { get; } = [];
    public PluginDescriptor Find(string systemName) => Descriptors.FirstOrDefault(d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
}

internal abstract class PluginManager<TPlugin>(IServiceProvider services, NopPluginRegistry registry) where TPlugin : class, IPlugin
{
    protected TPlugin Load(PluginDescriptor d) => d is { Installed: true } && typeof(TPlugin).IsAssignableFrom(d.PluginType) ? (TPlugin)services.GetRequiredService(d.PluginType) : null;
    protected TPlugin Load(string systemName) => Load(registry.Find(systemName));
    protected IEnumerable<TPlugin> LoadAll() => registry.Descriptors.Select(Load).Where(p => p != null);
    protected static bool IsActive(IPlugin p, List<string> active) => p?.PluginDescriptor?.SystemName is { } name && active.Contains(name, StringComparer.OrdinalIgnoreCase);
}

internal class PaymentPluginManager(IServiceProvider services, NopPluginRegistry registry, PaymentSettings settings) : PluginManager<IPaymentMethod>(services, registry), IPaymentPluginManager
{
    /// <summary>
    /// The customer and storeId arguments are ignored here; nopCommerce uses them to limit payment
    /// plug-ins by customer role and store.
    /// </summary>
    public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) => Task.FromResult(Load(systemName));
    public Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0) => Task.FromResult<IList<IPaymentMethod>>(LoadAll().Where(IsPluginActive).ToList());
    public bool IsPluginActive(IPaymentMethod paymentMethod) => IsActive(paymentMethod, settings.ActivePaymentMethodSystemNames);
}

internal class WidgetPluginManager(IServiceProvider services, NopPluginRegistry registry, WidgetSettings settings) : PluginManager<IWidgetPlugin>(services, registry), IWidgetPluginManager
{
    public bool IsPluginActive(IWidgetPlugin widget) => IsActive(widget, settings.ActiveWidgetSystemNames);

    /// <summary>
    /// Widgets are filtered by zone only in this stub; nopCommerce's LoadActivePluginsAsync also
    /// takes a customer and a store to limit the result.
    /// </summary>
    public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone = null)
    {
        var widgets = new List<IWidgetPlugin>();
        foreach (var w in LoadAll().Where(IsPluginActive))
            if (widgetZone == null || (await w.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase))
                widgets.Add(w);
        return widgets;
    }
}

internal class PluginService(IServiceProvider services, NopPluginRegistry registry) : IPluginService
{
    public IList<PluginDescriptor> GetPluginDescriptors() => registry.Descriptors.ToList();
    /// <summary>
    /// Install and uninstall run the plug-in's own method at once and then flip Installed in
    /// memory. nopCommerce only marks the plug-in and carries out the change on the next
    /// application restart.
    /// </summary>
    public Task InstallPluginAsync(string systemName) => RunAsync(systemName, d => !d.Installed, p => p.InstallAsync(), d => d.Installed = true);
    public Task UninstallPluginAsync(string systemName) => RunAsync(systemName, d => d.Installed, p => p.UninstallAsync(), d => d.Installed = false);

    /// <summary>
    /// The descriptor's current version is passed as both the old and the new version, so a plug-in
    /// that compares them sees no change; nopCommerce passes the installed version and the new one.
    /// </summary>
    public Task UpdatePluginAsync(string systemName) => RunAsync(systemName, d => d.Installed ? true : throw new NopException($"Plugin '{systemName}' is not installed"),
        p => p.UpdateAsync(p.PluginDescriptor?.Version, p.PluginDescriptor?.Version), _ => { });

    private async Task RunAsync(string systemName, Func<PluginDescriptor, bool> needed, Func<IPlugin, Task> call, Action<PluginDescriptor> done)
    {
        var descriptor = registry.Find(systemName) ?? throw new NopException($"Plugin '{systemName}' is not registered");
        if (!needed(descriptor))
            return;
        var plugin = (IPlugin)services.GetRequiredService(descriptor.PluginType);
        var previous = NopEngine.Ambient.Value;
        NopEngine.Ambient.Value = services;
        try { await call(plugin); }
        finally { NopEngine.Ambient.Value = previous; }
        done(descriptor);
    }
}

public static class NopHostExtensions
{
    private static NopPluginRegistry Registry(IServiceCollection services)
    {
        if (services.FirstOrDefault(d => d.ServiceType == typeof(NopPluginRegistry))?.ImplementationInstance is NopPluginRegistry registry)
            return registry;
        services.AddSingleton(registry = new NopPluginRegistry());
        return registry;
    }

    private static List<Type> ConcreteTypes(Assembly assembly)
    {
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        return types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition).ToList();
    }

    public static IServiceCollection AddNopHost(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.TryAddSingleton<IActionContextAccessor, ActionContextAccessor>();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);
        services.AddDistributedMemoryCache();
        services.AddSession(o => { o.Cookie.Name = ".Nop.Session"; o.Cookie.HttpOnly = true; o.Cookie.IsEssential = true; });
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => o.LoginPath = "/"); // a challenge leads to the home page
        services.TryAddSingleton<NopDataStore>();
        services.TryAddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        Registry(services);
        services.AddScoped<LookupServices>();
        foreach (var contract in typeof(LookupServices).GetInterfaces())
            services.AddScoped(contract, sp => sp.GetRequiredService<LookupServices>());
        services.AddScoped<IWorkContext, WebWorkContext>().AddScoped<IStoreContext, WebStoreContext>().AddScoped<IWebHelper, WebHelper>()
            .AddScoped<ISettingService, SettingService>().AddScoped<ILocalizationService, LocalizationService>().AddScoped<ILogger, DefaultLogger>()
            .AddScoped<INotificationService, NotificationService>().AddScoped<IEventPublisher, EventPublisher>().AddScoped<IPermissionService, PermissionService>()
            .AddScoped<IGenericAttributeService, GenericAttributeService>().AddScoped<IPriceCalculationService, PriceCalculationService>()
            .AddScoped<IPriceFormatter, PriceFormatter>().AddScoped<ITaxService, TaxService>().AddScoped<IShoppingCartService, ShoppingCartService>()
            .AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>().AddScoped<IOrderService, OrderService>()
            .AddScoped<IOrderProcessingService, OrderProcessingService>().AddScoped<IPaymentService, PaymentService>()
            .AddScoped<IPaymentPluginManager, PaymentPluginManager>().AddScoped<IWidgetPluginManager, WidgetPluginManager>().AddScoped<IPluginService, PluginService>();
        return services.AddNopSettings(typeof(PaymentSettings).Assembly);
    }

    public static IServiceCollection AddNopSettings(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in ConcreteTypes(assembly).Where(t => typeof(ISettings).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>()
                .LoadSettingAsync(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);
        return services;
    }

    public static IServiceCollection AddNopPlugin(this IServiceCollection services, Assembly assembly, IMvcBuilder mvc, IConfiguration configuration = null, PluginDescriptor descriptor = null)
    {
        var registry = Registry(services);
        mvc.ConfigureApplicationPartManager(m =>
        {
            foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                if (!m.ApplicationParts.Any(p => p.GetType() == part.GetType() && p.Name == part.Name))
                    m.ApplicationParts.Add(part);
        });
        services.AddNopSettings(assembly);
        var types = ConcreteTypes(assembly);
        foreach (var startup in types.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
        {
            startup.ConfigureServices(services, configuration ?? new ConfigurationBuilder().Build());
            registry.Startups.Add(startup);
        }
        foreach (var type in types)
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        registry.RouteProviderTypes.AddRange(types.Where(typeof(IRouteProvider).IsAssignableFrom));
        if (types.FirstOrDefault(typeof(IPlugin).IsAssignableFrom) is not { } pluginType)
            return services;
        var json = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", "plugin.json");
        var read = File.Exists(json) ? JObject.Parse(File.ReadAllText(json)) : null;
        string Get(string name) => read?.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();
        descriptor ??= new PluginDescriptor { SystemName = Get("SystemName") ?? pluginType.Name, FriendlyName = Get("FriendlyName") ?? pluginType.Name, Group = Get("Group"), Version = Get("Version") };
        descriptor.PluginType = pluginType;
        registry.Descriptors.Add(descriptor);
        return services.AddScoped(pluginType, sp =>
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(sp, pluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        });
    }

    public static void UseNopPlugins(this WebApplication app)
    {
        EngineContext.Create(app.Services);
        var registry = app.Services.GetRequiredService<NopPluginRegistry>();
        foreach (var startup in registry.Startups.OrderBy(s => s.Order))
            startup.Configure(app);
        foreach (var routes in registry.RouteProviderTypes.Select(t => (IRouteProvider)ActivatorUtilities.CreateInstance(app.Services, t)).OrderBy(p => p.Priority))
            routes.RegisterRoutes(app);
    }
}
