// The example host app standing in for nopCommerce's store and admin: loads the plug-in the way the host does and maps the host's routes.
using MelveVo.Plugin.Payments.MolliePayment;
using Nop.Web.Framework.Infrastructure.Extensions;

// Builds the app and runs it until shutdown.
StoreHostApp.Build(args).Run();

public static class StoreHostApp
{
    public static WebApplication Build(string[] args)
    {
        // Uses the build output directory as the content root and this assembly's name as the
        // application name.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ContentRootPath = AppContext.BaseDirectory, ApplicationName = typeof(StoreHostApp).Assembly.GetName().Name
        });
        // Listens on local port 5000 only when no urls setting was given.
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5000");
        // Host services are added first, then MVC. AddNopPlugin then receives the MVC builder
        // together with the plug-in's assembly and the configuration.
        builder.Services.AddNopHost();
        var mvc = builder.Services.AddControllersWithViews();
        builder.Services.AddNopPlugin(typeof(MolliePaymentProcessor).Assembly, mvc, builder.Configuration);

        var app = builder.Build();
        // Session is added to the pipeline before the plug-in middleware.
        app.UseSession();
        app.UseNopPlugins();
        app.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
        app.MapControllerRoute("Checkout", "checkout", new { controller = "Checkout", action = "OnePageCheckout" });
        // Checkout and CheckoutPaymentInfo share one path, so a URL can be generated by either
        // route name.
        app.MapControllerRoute("CheckoutPaymentInfo", "checkout", new { controller = "Checkout", action = "OnePageCheckout" });
        // CheckoutController redirects to this route by name after a successful checkout.
        app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId?}", new { controller = "Checkout", action = "Completed" });
        app.MapControllerRoute("OrderDetails", "orderdetails/{orderId}", new { controller = "Home", action = "OrderDetails" });
        app.MapControllerRoute("areas", "{area:exists}/{controller}/{action}/{id?}");
        app.MapControllerRoute("admin", "admin/{action=Index}/{id?}", new { controller = "Admin" });
        // The catch-all route on Home is mapped last, after the area and admin routes.
        app.MapControllerRoute("store", "{action}/{id?}", new { controller = "Home" });
        return app;
    }
}
