/*
 * Builds view paths under the plug-in's Views folder, either from PluginLog.Folder or from a group
 * and plug-in name, and returns them as completed tasks.
 */
namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// Gives the paths of the plug-in's views.
    /// </summary>
    public static class ResolveViewPathHelper
    {
        public static Task<string> GetViewPathAsync(string viewName)
        {
            return Task.FromResult($"{PluginLog.Folder}/{viewName}.cshtml");
        }

        public static Task<string> GetViewPathAsync(string group, string pluginName, string viewName)
        {
            return Task.FromResult($"~/Plugins/{group}.{pluginName}/Views/{viewName}.cshtml");
        }
    }
}
