using System;
using MelveVo.Plugin.Payments.MolliePayment.Domain;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using System.Threading.Tasks;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.MolliePayment.Components;

/// <summary>
/// Component for Library
/// </summary>
[ViewComponent(Name = "MollieLibrary")]
public class MollieLibraryViewComponent : NopViewComponent
{
    #region Fields

    private readonly IMolliePaymentManager _molliePaymentManager;
    private readonly IStoreContext _storeContext;
    private readonly MolliePaymentSettings _molliePaymentSettings;
    private readonly FNSLogger _logger;
    private readonly bool _showDebugInfo;

    #endregion
    #region Constructor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="molliePaymentManager"></param>
    /// <param name="storeContext"></param>
    /// <param name="molliePaymentSettings"></param>
    /// <param name="fnsLogger"></param>
    public MollieLibraryViewComponent(IMolliePaymentManager molliePaymentManager,
        IStoreContext storeContext, 
        MolliePaymentSettings molliePaymentSettings,
        FNSLogger fnsLogger)
    {
        _molliePaymentManager = molliePaymentManager;
        _storeContext = storeContext;
        _molliePaymentSettings = molliePaymentSettings;
        _showDebugInfo = molliePaymentSettings.showDebugInfo;
        _logger = fnsLogger;
    }
    #endregion


    #region Utilities
    private async Task DebugAsync(string message)
    {
        if (_showDebugInfo)
        {
            if (_logger != null)
                await _logger.LogMessageAsync(message);
        }
    }
    #endregion

    #region Method

    /// <summary>
    /// Invokes the view Component asynchronously to display content based on the specified widget zone
    /// </summary>
    /// <param name="widgetZone">A string representing the identifier of the widget zone.</param>
    /// <param name="additionalData">Additional data to be passed to the view Component.</param>
    /// <returns>A task that represents the asynchronous operation of invoking the view component.</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        //Load widget only in one zone
        if (!string.Equals(widgetZone, PublicWidgetZones.BodyEndHtmlTagBefore, StringComparison.InvariantCultureIgnoreCase))
        {
            return Content("");
        }

        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _molliePaymentManager.LoadSettingsAsync(store.Id);

        //Load widget only in direct checkout
        if (settings.PaymentFlow != PaymentFlow.DirectCheckout)
            return Content("");

        //Load Widget only for pages Checkout/...
        string pageName = "";
        try
        {
            pageName = (string)RouteData.Values["controller"] ?? "";
        }
        catch { pageName = ""; }
        if (pageName.IndexOf("checkout", StringComparison.InvariantCultureIgnoreCase) < 0)
            return Content("");

        //Debug
        if (_showDebugInfo)
        {
            await DebugAsync("MollieLibraryViewComponent, Invoke pageName=\"" + pageName + ", MollieDefaults.ComponentsScriptUrl=" + MollieDefaults.ComponentsScriptUrl );
        }

        return View(await ResolveViewPathHelper.GetViewPathAsync("Components/MollieLibrary"));
    }
    #endregion
}
