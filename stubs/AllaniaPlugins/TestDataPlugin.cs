// Stand-in for the maker's licence client library (no registry serves it), compiled into the plug-in as the
// library's source would be. Its licence server can't be reached: every call the library would make to it is
// answered as refused. The status is never Registered, a trial is never granted or extended, no key is made.
using MelveVo.Plugin.Payments.MolliePayment;
using Nop.Core;

namespace AllaniaPlugins
{
    public static class OnlineLogin
    {
        public static string JobId => ": ";
    }

    public class TestDataPlugin
    {
        private const string Refused = "The licence server refused the request";
        private readonly IWebHelper _webHelper;
        private readonly List<string> _errors = new();
        private readonly List<string> _debug = new();

        public TestDataPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }

        private void Refuse(string call)
        {
            _debug.Add($"{DateTime.UtcNow:u} {call}: refused");
            var error = $"{Refused} ({call}).";
            if (!_errors.Contains(error))
                _errors.Add(error);
        }

        public Task<LicenseStatus> GetLicenseStatusAsync()
        {
            Refuse("licence status");
            return Task.FromResult(LicenseStatus.Unregistered);
        }

        public Task<string> GetMessageAboutLicenceAsync()
        {
            return Task.FromResult($"The plug-in is not registered: {Refused.ToLowerInvariant()}.");
        }

        public Task<string> GetStoreUrlAsync()
        {
            return Task.FromResult(_webHelper.GetStoreLocation());
        }

        public string GetTrialPeriodEnd()
        {
            return string.Empty;
        }

        public Task RefreshRegisterAsync()
        {
            Refuse("registration");
            return Task.CompletedTask;
        }

        public Task<bool> RenewTrialPeriodAsync()
        {
            Refuse("trial extension");
            return Task.FromResult(false);
        }

        public bool HasErrors() => _errors.Count > 0;

        public IList<string> GetErrors() => _errors;

        public string GetDebug() => string.Join(Environment.NewLine, _debug);
    }
}
