namespace MelveVo.Plugin.Payments.MolliePayment
{
    /// <summary>
    /// Identity of the plug-in: its system name, release and the folder its views lie under.
    /// </summary>
    public static class PluginLog
    {
        public static string SystemName => MollieDefaults.SystemName;

        public static string ReleaseVersion => typeof(PluginLog).Assembly.GetName().Version?.ToString(3);

        public static string Folder => "~/Plugins/Payments.MolliePayment/Views";
    }
}
