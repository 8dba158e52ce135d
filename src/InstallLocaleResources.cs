/*
 * Reads the plug-in's resource strings from an embedded JSON object of name-text pairs and passes
 * them to the localization service. Install writes every string, update writes only the names not
 * yet present, and uninstall deletes each name and then the given prefix.
 */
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
            // The resource name must match the embedded JSON file. If it does not, the stream is
            // null and constructing the StreamReader throws.
            using var stream = typeof(InstallLocaleResources).Assembly.GetManifestResourceStream("MelveVo.Plugin.Payments.MolliePayment.Localization.ResourceStrings.json");
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }

        public static async Task InstallAsync()
        {
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Load());
        }

        /// <summary>
        /// Adds the resource strings that are missing; those that exist keep their (edited) values.
        /// </summary>
        public static async Task UpdateAsync()
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var missing = new Dictionary<string, string>();
            // A lookup that returns the name itself is treated as a missing resource. Only those
            // strings are collected, so edited texts keep their values.
            foreach (var (name, value) in Load())
                if (await localizationService.GetResourceAsync(name) == name)
                    missing[name] = value;
            if (missing.Count > 0)
                await localizationService.AddOrUpdateLocaleResourceAsync(missing);
        }

        public static async Task UnInstallAsync(string prefix)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            foreach (var name in Load().Keys)
                await localizationService.DeleteLocaleResourcesAsync(name);
            // After deleting each known name, deletes everything under the prefix as well.
            await localizationService.DeleteLocaleResourcesAsync(prefix);
        }
    }
}
