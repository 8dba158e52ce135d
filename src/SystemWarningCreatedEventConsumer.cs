/*
 * Adds a licence-related warning to the admin system warnings list each time the warning-created
 * event is raised, taking its message from TestDataPlugin.
 */
using System.Threading.Tasks;
using AllaniaPlugins;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Events;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _plugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
        {
            _plugin = plugin;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var msg = await _plugin.GetMessageAboutLicenceAsync();
            // A null or empty message adds nothing, so the warnings list is left unchanged.
            if (string.IsNullOrEmpty(msg))
                return;

            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + OnlineLogin.JobId + msg,
                DontEncode = true
            });
        }
    }
}
