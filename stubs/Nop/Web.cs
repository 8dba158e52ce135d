// Stand-in for the nopCommerce host (no registry serves it): web framework (base controllers, view component, filters, models, routing, events, admin models).

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
            where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, language.Id);
                locales.Add(locale);
            }
        }

        protected JsonResult ErrorJson(string error) => Json(new { error });
    }

    public abstract class BasePaymentController : BaseController { }

    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) { _submitButtonNames = submitButtonNames; }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!request.HasFormContentType)
                return false;
            var keys = request.Form.Keys;
            return _submitButtonNames.Any(name => keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public static class CheckoutRouteNames
    {
        public const string Default = "Checkout";
        public const string Completed = "CheckoutCompleted";
    }

    public static class RouteNames
    {
        public const string Homepage = "Homepage";
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Events
{
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public const string BodyEndHtmlTagBefore = "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public CheckPermissionAttribute(string permissionSystemName) { PermissionSystemName = permissionSystemName; }

        public string PermissionSystemName { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissions = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissions.AuthorizeAsync(PermissionSystemName))
                context.Result = new StatusCodeResult(403);
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) { ResourceKey = resourceKey; }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>
        /// This stub gives the same pattern whatever the store's settings. In nopCommerce the
        /// language segment is added only when SEO-friendly language URLs are enabled.
        /// </summary>
        protected string GetLanguageRoutePattern() => "";
    }
}

namespace Nop.Web.Infrastructure
{
    internal static class NamespaceMarker { }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Framework.Controllers.BaseController { }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { CopyrightRemovalKey = 5 }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    internal static class NamespaceMarker { }
}
