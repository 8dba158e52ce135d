/*
 * Carries the payment plugin's admin settings between the nopCommerce configuration view and its
 * controller, with one property per setting and, for most of them, a paired _OverrideForStore flag
 * that records a store-specific value. Drop-down choices arrive as SelectList properties and the
 * payment method picker as AvailableMethods plus SelectedMethodIds. Per-language text for
 * RedirectionTip lives in Locales through the platform's ILocalizedModel contract.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.MolliePayment.Models;
public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
   /// <summary>
   /// Every collection starts empty so that views and model binding can enumerate them without null
   /// checks.
   /// </summary>
   public ConfigurationModel()
   {
      Locales = [];
      AvailableMethods = [];
      SelectedMethodIds = [];
   }

   /// <summary>
   /// Store scope in effect when the form was built; by platform convention 0 means the all-stores
   /// defaults, where the override flags have no effect.
   /// </summary>
   public int ActiveStoreScopeConfiguration {  get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.UseSandbox")]
   public bool UseSandbox { get; set; }
   /// <summary>
   /// Each _OverrideForStore flag pairs with the setting just above it; ApiMode, WebhookUrl,
   /// showDebugInfo, StoreUrl and SerialNumber have no such flag.
   /// </summary>
   public bool UseSandbox_OverrideForStore { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.ApiKey")]
   public string? ApiKey { get; set; }
   public bool ApiKey_OverrideForStore { get; set; }

   public string? ApiMode { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.WebhookUrl")]
   public string? WebhookUrl { get; set; }   
   
   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.ProfileId")]
   public string? ProfileId { get; set; }
   public bool ProfileId_OverrideForStore { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.TransactMode")]
   public int TransactModeId { get; set; }
   public bool TransactModeId_OverrideForStore { get; set; }
   /// <summary>
   /// Nullable because the constructor never builds it; it must be assigned before a view renders
   /// the drop-down.
   /// </summary>
   public SelectList? TransactModeValues { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.PaymentFlow")]
   public int PaymentFlowId { get; set; }
   public bool PaymentFlowId_OverrideForStore { get; set; }
   public SelectList? PaymentFlowValues { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.EnabledMethods")]
   public IList<string> SelectedMethodIds { get; set; }
   public bool EnabledMethods_OverrideForStore { get; set; }
   public IList<MollieMethodListModel> AvailableMethods { get; set; }
   /// <summary>
   /// Together with MethodListError this reports whether AvailableMethods was filled, so an empty
   /// list can be told apart from a failed load.
   /// </summary>
   public bool MethodListLoaded { get; set; }
   public string? MethodListError { get; set; }
   /// <summary>
   /// One entry per offered method, combining display data (Description, ImageUrl, Status) with two
   /// independent flags, IsActivated and Selected.
   /// </summary>
   public class MollieMethodListModel 
   {
      public string? Id {  get; set; }      
      public string? Description { get; set; }      
      public string? ImageUrl { get; set; }
      public string? Status { get; set; }
      public bool IsActivated { get; set; }
      public bool Selected { get; set; }
   }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.CreateOrderMode")]
   public int CreateOrderModeId { get; set; }
   public bool CreateOrderModeId_OverrideForStore { get; set; }
   public SelectList? CreateOrderModeValues { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.SkipPaymentInfo")]
   public bool SkipPaymentInfo { get; set; }
   public bool SkipPaymentInfo_OverrideForStore { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.SupportMultiCurrency")]
   public bool SupportMultiCurrency { get; set; }
   public bool SupportMultiCurrency_OverrideForStore { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.SendOrderLines")]
   public bool SendOrderLines { get; set; }
   public bool SendOrderLines_OverrideForStore { get; set; }  

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.Description")]
   public string? Description { get; set; }
   public bool Description_OverrideForStore { get; set; }  
   
   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.RedirectionTip")]
   public string? RedirectionTip { get; set; }
   public bool RedirectionTip_OverrideForStore { get; set; }
   
   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.AdditionalFee")]
   public decimal AdditionalFee { get; set; }
   public bool AdditionalFee_OverrideForStore { get; set; }
   
   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.AdditionalFeePercentage")]
   public bool AdditionalFeePercentage { get; set; }
   public bool AdditionalFeePercentage_OverrideForStore { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.showDebugInfo")]
   public bool showDebugInfo { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.StoreUrl")]
   public string? StoreUrl { get; set; }

   [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.SerialNumber")]
   public string? SerialNumber { get; set; }

   public LicenseStatus LicenseStatus { get; set; }

   public string? TrialPeriodEnd { get; set; }

   /// <summary>
   /// One entry per language, matched by LanguageId; it starts empty and is filled separately.
   /// </summary>
   public IList<ConfigurationLocalizedModel> Locales { get; set; }

   /// <summary>
   /// Only RedirectionTip is localized, and it uses the same resource key as the store-level
   /// RedirectionTip.
   /// </summary>
   public class ConfigurationLocalizedModel : ILocalizedLocaleModel
   {
      public int LanguageId { get; set; }

      [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MolliePayment.RedirectionTip")]
      public string? RedirectionTip { get; set; }
   }
}
