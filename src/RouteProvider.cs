/*
 * Registers the Mollie payment endpoints with the routing system, mapping each named route to an
 * action on the MolliePayment controller. The webhook is mapped at a fixed URL, while the
 * redirect, start, return, cancel and client log routes sit behind the store's language route
 * pattern.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.MolliePayment
{
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // A trailing slash is appended so each prefixed URL below joins as pattern/url; the
            // webhook route just below is mapped without this prefix.
            var lang = GetLanguageRoutePattern();
            lang += "/";

            //Webhook
            endpointRouteBuilder.MapControllerRoute(MollieDefaults.WebhookRoute,
                MollieDefaults.WebhookUrl,
                new { controller = "MolliePayment", action = "Webhook" });

            // The remaining routes share the language prefix, so their URLs vary with the language
            // segment while their route names stay fixed.
            endpointRouteBuilder.MapControllerRoute(MollieDefaults.RedirectHandlerRoute,
                lang + MollieDefaults.RedirectHandlerUrl,
                new { controller = "MolliePayment", action = "RedirectHandler" });

            endpointRouteBuilder.MapControllerRoute(MollieDefaults.StartPaymentRoute,
                lang + MollieDefaults.StartPaymentUrl,
                new { controller = "MolliePayment", action = "StartPayment" });

            endpointRouteBuilder.MapControllerRoute(MollieDefaults.ReturnHandlerRoute,
                lang + MollieDefaults.ReturnHandlerUrl,
                new { controller = "MolliePayment", action = "ReturnHandler" });

            endpointRouteBuilder.MapControllerRoute(MollieDefaults.CancelHandlerRoute,
                lang + MollieDefaults.CancelHandlerUrl,
                new { controller = "MolliePayment", action = "CancelHandler" });

            endpointRouteBuilder.MapControllerRoute(MollieDefaults.ClientLogRoute,
                lang + MollieDefaults.ClientLogUrl,
                new { controller = "MolliePayment", action = "ClientLog" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority
        {
            //negative to make sure our route is registered before default
            get { return -100; }
        }
    }
}
