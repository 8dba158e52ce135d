/*
 * Admin configuration screen for the Mollie payment plugin on nopCommerce. The GET action loads
 * MolliePaymentSettings for the active store scope, builds a ConfigurationModel, asks the payment
 * manager for the methods available to the account, and adds per-store override flags and status
 * notifications. The POST action copies the posted model back into the settings, normalizes
 * several fields, and persists them per store. It then clears the setting caches, checks the API
 * key, and re-runs the GET action to render the page again. The remaining actions download or
 * clear the FNSLogger file and ask _testDataPlugin to renew its trial period, then redirect back
 * to Configure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Payments.MolliePayment.Components;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Models;
using MelveVo.Plugin.Payments.MolliePayment.Services;

namespace MelveVo.Plugin.Payments.MolliePayment.Controllers
{
    public class MolliePaymentSettingsController : BaseAdminController
    {
        private readonly IMolliePaymentManager _molliePaymentManager;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _storeService;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// Copied from the injected settings when the controller is built, so it reflects the value
        /// before any save made during this request; PluginLogAsync depends on it.
        /// </summary>
        private bool _showDebugInfo;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly FNSLogger _fnslogger;

        /// <summary>
        /// The injected MolliePaymentSettings is read only for showDebugInfo; the actions load
        /// their own copy for the active store scope.
        /// </summary>
        public MolliePaymentSettingsController(
            IMolliePaymentManager molliePaymentManager,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            MolliePaymentSettings molliePaymentSettings,
            TestDataPlugin testDataPlugin,
            FNSLogger fnsLogger)
        {
            _molliePaymentManager = molliePaymentManager;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _testDataPlugin = testDataPlugin;
            _showDebugInfo = molliePaymentSettings.showDebugInfo;
            _fnslogger = fnsLogger;
        }

        /// <summary>
        /// Writes to the plugin's own log file only when debug info was enabled at construction
        /// time; otherwise the message is dropped silently.
        /// </summary>
        private async Task PluginLogAsync(string message)
        {
            if(_showDebugInfo)
            {
                await _fnslogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Builds the view path under PluginLog.Folder. For example, "Configure" becomes
        /// "{Folder}/Configure.cshtml".
        /// </summary>
        private string GetViewPath( string viewName)
        {
            return $@"{PluginLog.Folder}/{viewName}.cshtml";
        }

        /// <summary>
        /// Shows an error banner only when _testDataPlugin returns a non-empty message; null or
        /// empty produces no notification.
        /// </summary>
        private async Task NotifyLicenseMessageAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if(!string.IsNullOrEmpty(message))
                ErrorNotification(message);
        }

        #region Notification

        /// <summary>
        /// These wrappers forward to the notification service; encode defaults to true, so messages
        /// are HTML-encoded unless a caller passes false.
        /// </summary>
        private void ErrorNotification(string msg, bool encode = true)
        {
            this._notificationService.ErrorNotification(msg, encode);
        }

        private void WarningNotification(string msg, bool encode = true)
        {
            this._notificationService.WarningNotification(msg, encode);
        }

        private void SuccessNotification(string msg, bool encode = true)
        {
            this._notificationService.SuccessNotification(msg, encode);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Fills model.AvailableMethods from the payment manager and sets MethodListLoaded and
        /// MethodListError for the view. The POST action later uses MethodListLoaded to decide
        /// whether the posted selection may overwrite EnabledMethods.
        /// </summary>
        private async Task LoadAvailableMethodsAsync(ConfigurationModel model, MolliePaymentSettings settings)
        {
            // Reset first, so any early return or exception leaves the list marked as not loaded.
            model.MethodListLoaded = false;

            // Without an API key no request is made; the FetchError text is shown and the list
            // stays empty.
            if (string.IsNullOrWhiteSpace(_molliePaymentManager.GetApiKey(settings)))
            {
                model.MethodListError = await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.AvailableMethods.FetchError");
                return;
            }

            try
            {
                var methods = await _molliePaymentManager.GetAllMethodsAsync(settings);

                // Entries that are null or have a blank Id are skipped, so every listed method has
                // an Id that can be posted back.
                foreach (var method in methods.Where(m => m != null && !string.IsNullOrWhiteSpace(m.Id)))
                {
                    // Description falls back to the Id when blank; the image prefers Svg, then
                    // Size2x, then Size1x; Selected reflects whether the id is currently enabled
                    // in the settings.
                    model.AvailableMethods.Add(new ConfigurationModel.MollieMethodListModel
                    {
                        Id = method.Id,
                        Description = string.IsNullOrWhiteSpace(method.Description) ? method.Id : method.Description,
                        ImageUrl = method.Image?.Svg ?? method.Image?.Size2x ?? method.Image?.Size1x,
                        Status = method.Status,
                        IsActivated = method.IsActivated,
                        Selected = _molliePaymentManager.IsMethodEnabled(settings, method.Id)
                    });
                }

                // Counts as loaded only when at least one usable method was added; an empty API
                // response is reported with the NoMethods text instead.
                model.MethodListLoaded = model.AvailableMethods.Any();

                if (!model.MethodListLoaded)
                {
                    model.MethodListError = await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.AvailableMethods.NoMethods");
                }
            }
            catch (Exception exc)
            {
                // Any failure is logged with the exception and its message is formatted into the
                // localized Error resource, so the page still renders.
                await _logger.ErrorAsync("Mollie method list failed: " + exc.Message, exc);
                model.MethodListError = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.AvailableMethods.Error"), exc.Message);
            }
        }

        /// <summary>
        /// Turns the posted checkbox ids into the comma-separated EnabledMethods value. Blank ids
        /// are dropped, the rest are trimmed and de-duplicated case-insensitively, keeping the
        /// first spelling. Example: [" ideal", "IDEAL", "", "creditcard"] gives "ideal,creditcard".
        /// An empty or null list gives an empty string.
        /// </summary>
        private string GetSelectedMethodIds(ConfigurationModel model)
        {
            var selectedIds = (model.SelectedMethodIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!selectedIds.Any())
            {
                return string.Empty;
            }

            return string.Join(",", selectedIds);
        }

        #endregion

        /// <summary>
        /// GET: renders the configuration page for the store scope chosen in the admin area. The
        /// POST action also calls it to redisplay the page after a save or after a validation
        /// failure.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            #region Install Locale if there are not exist
            // Runs on every visit, before settings are read, so the localized resource names used
            // below are present.
            await InstallLocaleResources.UpdateAsync();
            #endregion

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // storeScope 0 means the all-stores scope; a positive id loads values with that
            // store's overrides applied.
            var molliePaymentSettings = await _settingService.LoadSettingAsync<MolliePaymentSettings>(storeScope);

            // Build configuration model
            var model = new ConfigurationModel
            {
                UseSandbox = molliePaymentSettings.UseSandbox,
                ApiKey = molliePaymentSettings.ApiKey,
                WebhookUrl = _molliePaymentManager.GetWebhookUrl(molliePaymentSettings),
                ProfileId = molliePaymentSettings.ProfileId,

                TransactModeId = (int)molliePaymentSettings.TransactMode,
                TransactModeValues = await molliePaymentSettings.TransactMode.ToSelectListAsync(),
                CreateOrderModeId = (int)molliePaymentSettings.CreateOrderMode,
                CreateOrderModeValues = await molliePaymentSettings.CreateOrderMode.ToSelectListAsync(),
                PaymentFlowId = (int)molliePaymentSettings.PaymentFlow,
                PaymentFlowValues = await molliePaymentSettings.PaymentFlow.ToSelectListAsync(),
                SkipPaymentInfo = molliePaymentSettings.SkipPaymentInfo,
                SupportMultiCurrency = molliePaymentSettings.SupportMultiCurrency,
                SendOrderLines = molliePaymentSettings.SendOrderLines,
                Description = molliePaymentSettings.Description,
                RedirectionTip = molliePaymentSettings.RedirectionTip,
                AdditionalFee = molliePaymentSettings.AdditionalFee,
                AdditionalFeePercentage = molliePaymentSettings.AdditionalFeePercentage,
                showDebugInfo = molliePaymentSettings.showDebugInfo,

                //store override settings
                ActiveStoreScopeConfiguration = storeScope,

                SerialNumber = molliePaymentSettings.SerialNumber
            };

            // Fills the per-language RedirectionTip fields, read for store 0 whatever the active
            // scope.
            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(molliePaymentSettings, x => x.RedirectionTip, languageId, 0, false, false);
            });

            await LoadAvailableMethodsAsync(model, molliePaymentSettings);

            // The mode label is shown only when a key is set; IsTestMode selects the Sandbox or
            // Live text.
            if (!string.IsNullOrWhiteSpace(model.ApiKey))
                model.ApiMode = await _localizationService.GetResourceAsync(_molliePaymentManager.IsTestMode(molliePaymentSettings) ? "Plugins.MelveVo.MolliePayment.Configuration.ApiMode.Sandbox" : "Plugins.MelveVo.MolliePayment.Configuration.ApiMode.Live");

            // Add Site info
            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd() ;

            // Override checkboxes apply only to a specific store; in the all-stores scope they
            // stay false.
            if (storeScope > 0)
            {
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.UseSandbox, storeScope);
                model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.ApiKey, storeScope);
                model.ProfileId_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.ProfileId, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.TransactMode, storeScope);
                model.PaymentFlowId_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.PaymentFlow, storeScope);
                model.EnabledMethods_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.EnabledMethods, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.CreateOrderMode, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.SkipPaymentInfo, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.SupportMultiCurrency, storeScope);
                model.SendOrderLines_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.SendOrderLines, storeScope);
                model.Description_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.Description, storeScope);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.RedirectionTip, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.AdditionalFeePercentage, storeScope);
            }

            // Set test data for model
            if (_testDataPlugin.HasErrors())
            {
                foreach (var txt in _testDataPlugin.GetErrors())
                {
                    ErrorNotification(txt);
                }
            }
            await NotifyLicenseMessageAsync();

            var webhookUrl = model.WebhookUrl ?? "";
            if (webhookUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) || webhookUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                var webhookMsg = await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.WebhookUrl.Local");
                WarningNotification(webhookMsg);
            }

            //return view and debug message
            return View(this.GetViewPath("Configure"), model);
        }

        /// <summary>
        /// POST for the save button: applies the form to the settings of the active store scope and
        /// persists them.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // On validation errors the GET action reloads the stored settings, so the values
            // posted in this request are not kept on the page.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            var molliePaymentSettings = await _settingService.LoadSettingAsync<MolliePaymentSettings>(storeScope);

            molliePaymentSettings.UseSandbox = model.UseSandbox;
            molliePaymentSettings.ApiKey = (model.ApiKey ?? "").Trim();
            molliePaymentSettings.ProfileId = (model.ProfileId ?? "").Trim();
            molliePaymentSettings.TransactMode = (TransactMode)model.TransactModeId;
            molliePaymentSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            molliePaymentSettings.PaymentFlow = (PaymentFlow)model.PaymentFlowId;

            // DirectCheckout always forces CreateOrderMode to AfterPayment, whatever was posted
            // for the order mode.
            if (molliePaymentSettings.PaymentFlow == PaymentFlow.DirectCheckout)
            {
                molliePaymentSettings.CreateOrderMode = CreateOrderMode.AfterPayment;
            }

            // EnabledMethods is overwritten only when the posted form says the method list had
            // loaded; otherwise the stored value is kept unchanged.
            if (model.MethodListLoaded)
            {
                molliePaymentSettings.EnabledMethods = GetSelectedMethodIds(model);
                // Checks the raw posted list. When nothing is selected, EnabledMethods is saved as
                // an empty string and a warning is shown.
                var hasSelectedMethods = (model.SelectedMethodIds ?? new List<string>()).Any(id => !string.IsNullOrWhiteSpace(id));
                if (!hasSelectedMethods)
                {
                    var noSelectedMethodsMsg = await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.AvailableMethods.NoSelection");
                    WarningNotification(noSelectedMethodsMsg);
                }
            }

            molliePaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            molliePaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            molliePaymentSettings.SendOrderLines = model.SendOrderLines;
            // Strip HTML-unsafe chars to prevent stored XSS in checkout UI.
            molliePaymentSettings.Description = (model.Description ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
            // A blank description, including one made only of angle brackets, falls back to
            // "Payment". For example, "<>" becomes "  " and then "" after trimming.
            if(string.IsNullOrWhiteSpace(molliePaymentSettings.Description))
            {
                molliePaymentSettings.Description = "Payment";
            }
            // Longer text is cut to MollieDefaults.DescriptionMaxLength characters. This runs
            // after the stripping and trimming steps, so those can no longer change the length.
            if(molliePaymentSettings.Description.Length > MollieDefaults.DescriptionMaxLength)
            {
                molliePaymentSettings.Description = molliePaymentSettings.Description.Substring(0, MollieDefaults.DescriptionMaxLength);
            }
            molliePaymentSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            molliePaymentSettings.AdditionalFee = model.AdditionalFee;
            molliePaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            molliePaymentSettings.showDebugInfo = model.showDebugInfo;

            // Serial Number: null-safe access + trim
            molliePaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // Persist
            await _settingService.SaveSettingAsync(molliePaymentSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(molliePaymentSettings, x => x.SerialNumber, 0, false);

            // For a specific store, each value is saved only when its override box is ticked;
            // otherwise the store-specific value is removed. In the all-stores scope every value
            // is saved. Cache clearing is deferred to one call after all writes.
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.ApiKey, model.ApiKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.ProfileId, model.ProfileId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.PaymentFlow, model.PaymentFlowId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.EnabledMethods, model.EnabledMethods_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.SendOrderLines, model.SendOrderLines_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.Description, model.Description_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(molliePaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            await _settingService.ClearCacheAsync();
            // If no RedirectionTip setting is found by a lookup without a store id, it is saved
            // for store 0 with cache clearing, so a base value exists.
            if (!(await _settingService.SettingExistsAsync(molliePaymentSettings, x => x.RedirectionTip)))
            {
                await _settingService.SaveSettingAsync(molliePaymentSettings, x => x.RedirectionTip, 0, true);
            }

            // Also drops the cached dictionary of all settings, so the Configure() call at the end
            // reads the values just written.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Each posted language's tip is saved trimmed, with null stored as an empty string.
            foreach (ConfigurationModel.ConfigurationLocalizedModel localized in model.Locales)
            {
                await _localizationService.SaveLocalizedSettingAsync(molliePaymentSettings,
                    x => x.RedirectionTip,
                    localized.LanguageId,
                    (localized.RedirectionTip ?? "").Trim());
            }
            await _testDataPlugin.RefreshRegisterAsync();
            //check important values
            string apiKey = molliePaymentSettings.ApiKey ?? "";
            // The prefix check ignores case. For example, "test_abc" counts as a test key,
            // "live_abc" as a live key, and "abc" as neither.
            bool apiKeyIsTest = apiKey.StartsWith("test_", StringComparison.OrdinalIgnoreCase);
            bool apiKeyIsLive = apiKey.StartsWith("live_", StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                if (apiKeyIsTest || apiKeyIsLive)//validate and warning
                {
                    // Warns when the key type disagrees with the sandbox flag. For example, a
                    // test_ key with UseSandbox false triggers the warning, while a live_ key with
                    // UseSandbox true does too.
                    if (apiKeyIsTest != molliePaymentSettings.UseSandbox)
                    {
                        var msg = await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.ApiKey.SandboxMismatch");
                        WarningNotification(msg);
                    }
                }
                else
                {
                    // A non-empty key without either prefix is still saved; only a warning is
                    // shown. An empty key skips both checks.
                    var msg = await _localizationService.GetResourceAsync("Plugins.MelveVo.MolliePayment.Configuration.ApiKey.Invalid");
                    WarningNotification(msg);
                }
            }

            //notification about successful saving
            if(_showDebugInfo || model.showDebugInfo)
            {
                // Only the key prefix or a status word goes into the log line, never the key
                // itself.
                var apiMode = string.IsNullOrWhiteSpace(apiKey)
                    ? "not configured"
                    : apiKeyIsTest ? "test_" : apiKeyIsLive ? "live_" : "not verified";
                await _fnslogger.LogMessageAsync($"Mollie saved | store={storeScope} | sandbox={molliePaymentSettings.UseSandbox} | apiMode={apiMode} | transactMode={molliePaymentSettings.TransactMode} | createOrderMode={molliePaymentSettings.CreateOrderMode}");
            }
            var msgConfigUpdated = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(msgConfigUpdated);

            // Renders the page directly rather than redirecting, so the notifications queued above
            // appear in this response.
            return await Configure();
        }

        /// <summary>
        /// Empties the FNSLogger file and returns to the configuration page in the admin area.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            _fnslogger.ClearLogFile();

            return RedirectToAction(
                "Configure",
                "MolliePaymentSettings",
                new
                {
                    area = AreaNames.ADMIN
                });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            var logFileBytes = await _fnslogger.ReadAllBytesAsync();

            // When the logger returns null bytes, the action redirects back to the configuration
            // page instead of sending a file.
            if (logFileBytes is not null)
            {
                // The log is sent as a plain-text download named after the last segment of the
                // logger's file path.
                return File(logFileBytes, System.Net.Mime.MediaTypeNames.Text.Plain, Path.GetFileName(_fnslogger.GetLogFilePath()));
            }
            
            return RedirectToAction("Configure",
                "MolliePaymentSettings",
                new
                {
                    area = AreaNames.ADMIN
                });
        }

        /// <summary>
        /// Asks _testDataPlugin to renew the trial and always redirects back to Configure, so the
        /// notifications appear on the next page load.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                // On failure, the debug text goes to the plugin log only when debug info is
                // enabled, and every reported error becomes a banner.
                await PluginLogAsync(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var error in _testDataPlugin.GetErrors())
                    {
                        ErrorNotification(error);
                    }
                }
            }
            else
            {
                // The success text is a fixed English string, not a localized resource.
                SuccessNotification("Trial extended");
            }
            return RedirectToAction("Configure", "MolliePaymentSettings", new { area = AreaNames.ADMIN });
        }
    }
}
