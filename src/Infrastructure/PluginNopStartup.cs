/*
 * Registers the plug-in's services: the Mollie API client, the payment manager and TestDataPlugin
 * per scope, and FNSLogger as one shared instance. Configure adds no middleware, and Order 3000
 * places this startup among the other INopStartup classes.
 */
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.MolliePayment.Infrastructure
{
    /// <summary>
    /// Registers the services the plug-in creates.
    /// </summary>
    public class PluginNopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IMollieApiClient, MollieApiClient>();
            services.AddScoped<IMolliePaymentManager, MolliePaymentManager>();
            services.AddSingleton<FNSLogger>();
            services.AddScoped<TestDataPlugin>();
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        public int Order => 3000;
    }
}
