using Newtonsoft.Json;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// Installs, updates and removes the plug-in's resource strings (Localization/ResourceStrings.json).
    /// </summary>
    public static class InstallLocaleResources
    {
        private static Dictionary<string, string> Load()
        {
            using var stream = typeof(InstallLocaleResources).Assembly.GetManifestResourceStream("MelveVo.Plugin.Payments.MolliePayment.Localization.ResourceStrings.json");
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }

        public static async Task InstallAsync()
        {
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Load());
        }

        public static async Task UpdateAsync()
        {
            await InstallAsync();
        }

        public static async Task UnInstallAsync(string prefix)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            foreach (var name in Load().Keys)
                await localizationService.DeleteLocaleResourcesAsync(name);
            await localizationService.DeleteLocaleResourcesAsync(prefix);
        }
    }
}
