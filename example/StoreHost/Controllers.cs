// The example host app standing in for nopCommerce's store and admin: store pages (home, cart, checkout, order details) and admin pages.
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Events;

/// <summary>
/// Base for the host's controllers. Each helper resolves services from the current request's scope
/// at call time, so all calls within one request share that request's scoped instances.
/// </summary>
public abstract class HostController : Controller
{
    /// <summary>
    /// GetRequiredService throws when the type is not registered, so a missing registration fails
    /// here rather than returning null.
    /// </summary>
    protected T S<T>() => HttpContext.RequestServices.GetRequiredService<T>();
    protected Task<Customer> CustomerAsync() => S<IWorkContext>().GetCurrentCustomerAsync();
    protected async Task<int> StoreIdAsync() => (await S<IStoreContext>().GetCurrentStoreAsync()).Id;
    /// <summary>
    /// Loads the current customer's items of type ShoppingCart for the current store. The cart
    /// page, item removal and checkout all read the cart through this.
    /// </summary>
    protected async Task<IList<ShoppingCartItem>> CartAsync() => await S<IShoppingCartService>().GetShoppingCartAsync(await CustomerAsync(), ShoppingCartType.ShoppingCart, await StoreIdAsync());
    // an amount of the primary store currency shown in the working currency
    protected async Task<string> MoneyAsync(decimal amount) => await S<IPriceFormatter>().FormatPriceAsync(
        await S<ICurrencyService>().ConvertFromPrimaryStoreCurrencyAsync(amount, await S<IWorkContext>().GetWorkingCurrencyAsync()), true, false);
    /// <summary>
    /// Multiplies by the rate stored on the order and formats in invariant culture, with no
    /// decimals for JPY and two otherwise. For example, 10 at rate 1.5 in EUR gives "EUR 15.00",
    /// and 1000 at rate 160 in JPY gives "JPY 160,000".
    /// </summary>
    public static string InCurrency(decimal amount, Order o) => $"{o.CustomerCurrencyCode} {(amount * o.CurrencyRate).ToString(o.CustomerCurrencyCode == "JPY" ? "N0" : "N2", CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Parses the order's CustomValuesXml into a new CustomValues collection.
    /// </summary>
    public static CustomValues Values(Order o) { var v = new CustomValues(); v.FillByXml(o.CustomValuesXml, false); return v; }
    /// <summary>
    /// Adds one error notification per message before redirecting. A null list adds none, so
    /// callers can pass an error list straight through whether or not it is empty.
    /// </summary>
    protected IActionResult Back(string url, IList<string> errors = null)
    {
        foreach (var e in errors ?? []) S<INotificationService>().ErrorNotification(e);
        return Redirect(url);
    }
}

public class HomeController : HostController
{
    /// <summary>
    /// Shows the current customer, the current store, that customer's orders in this store, the
    /// working currency code and the working language name.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        ViewBag.Customer = await CustomerAsync();
        ViewBag.Store = await S<IStoreContext>().GetCurrentStoreAsync();
        ViewBag.Orders = await S<IOrderService>().SearchOrdersAsync(ViewBag.Store.Id, ViewBag.Customer.Id);
        ViewBag.Currency = (await S<IWorkContext>().GetWorkingCurrencyAsync()).CurrencyCode;
        ViewBag.Language = (await S<IWorkContext>().GetWorkingLanguageAsync()).Name;
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> SwitchCustomer(bool guest)
    {
        Customer c = null;
        // With guest set, inserts a new customer named Guest and makes it current. Otherwise c
        // stays null and null is what SetCurrentCustomerAsync receives.
        if (guest) await S<ICustomerService>().InsertCustomerAsync(c = new Customer { FirstName = "Guest" });
        await S<IWorkContext>().SetCurrentCustomerAsync(c);
        return Redirect("/");
    }

    [HttpPost]
    public async Task<IActionResult> SwitchCurrency(string code)
    {
        // Makes the currency with this code the working currency, then returns to the referring
        // page, or to home when no Referer header was sent.
        await S<IWorkContext>().SetWorkingCurrencyAsync(await S<ICurrencyService>().GetCurrencyByCodeAsync(code));
        return Redirect(Request.Headers.Referer.FirstOrDefault() ?? "/");
    }

    [HttpPost]
    public async Task<IActionResult> SwitchLanguage(int id)
    {
        // Follows the same pattern as SwitchCurrency, except the language is looked up by id.
        await S<IWorkContext>().SetWorkingLanguageAsync(await S<ILanguageService>().GetLanguageByIdAsync(id));
        return Redirect(Request.Headers.Referer.FirstOrDefault() ?? "/");
    }

    public async Task<IActionResult> Cart()
    {
        // Each line pairs the cart item with its product's name and its formatted line subtotal.
        // The name is null when the product is not found, and the subtotal is converted to the
        // working currency by MoneyAsync.
        var lines = new List<(ShoppingCartItem, string, string)>();
        foreach (var i in await CartAsync())
            lines.Add((i, (await S<IProductService>().GetProductByIdAsync(i.ProductId))?.Name, await MoneyAsync((await S<IShoppingCartService>().GetSubTotalAsync(i, true)).subTotal)));
        ViewBag.Lines = lines;
        ViewBag.Products = await S<IProductService>().GetAllProductsAsync();
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        // The message of a NopException thrown while adding becomes an error notification on the
        // cart page. Other exception types are not caught here.
        try { await S<IShoppingCartService>().AddToCartAsync(await CustomerAsync(), await S<IProductService>().GetProductByIdAsync(productId), ShoppingCartType.ShoppingCart, await StoreIdAsync(), quantity); }
        catch (NopException e) { return Back("/cart", [e.Message]); }
        return Redirect("/cart");
    }

    [HttpPost]
    public async Task<IActionResult> RemoveFromCart(int? id)
    {
        // A null id removes every item in the cart. Otherwise only the item with that id is
        // removed, so an id that is not in the current cart removes nothing.
        foreach (var i in (await CartAsync()).Where(i => id == null || i.Id == id))
            await S<IShoppingCartService>().DeleteShoppingCartItemAsync(i);
        return Redirect("/cart");
    }

    [HttpGet]
    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await S<IOrderService>().GetOrderByIdAsync(orderId);
        // Returns 404 unless the order exists, is not deleted and belongs to the current customer.
        if (order == null || order.Deleted || order.CustomerId != (await CustomerAsync()).Id)
            return NotFound("No such order of yours.");
        var method = await S<IPaymentPluginManager>().LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        // Repost is offered only when the payment is pending, the order's payment plug-in loads by
        // its system name, and that plug-in reports it can post-process the payment again.
        ViewBag.CanRepost = order.PaymentStatus == PaymentStatus.Pending && method != null && await method.CanRePostProcessPaymentAsync(order);
        // Only notes marked for display to the customer are passed to the view.
        ViewBag.Notes = (await S<IOrderService>().GetOrderNotesByOrderIdAsync(orderId)).Where(n => n.DisplayToCustomer).ToList();
        return View(order);
    }

    [HttpPost]
    public async Task<IActionResult> OrderDetails(int orderId, string repost)
    {
        var order = await S<IOrderService>().GetOrderByIdAsync(orderId);
        // Checks that the order exists and belongs to the current customer before post-processing
        // its payment again.
        if (order == null || order.CustomerId != (await CustomerAsync()).Id)
            return NotFound("No such order of yours.");
        await S<IPaymentService>().PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        // Post-processing can redirect the response itself. A 302 status or a Location header
        // shows this happened, and returning an empty result keeps that redirect instead of
        // replacing it with a redirect to the order page.
        return Response.StatusCode == 302 || Response.Headers.Location.Count > 0 ? new EmptyResult() : Redirect($"/orderdetails/{orderId}");
    }
}

/// <summary>
/// One-page checkout: it selects a payment method, validates that method's form, places the order
/// and hands it to the method for post-processing.
/// </summary>
public class CheckoutController : HostController
{
    [HttpGet]
    public Task<IActionResult> OnePageCheckout() => PageAsync([]);

    [HttpPost]
    public async Task<IActionResult> OnePageCheckout(string paymentMethod, string nextstep)
    {
        var customer = await CustomerAsync();
        var storeId = await StoreIdAsync();
        // A post without nextstep only saves the chosen method as a customer attribute for this
        // store and reloads the page. Changing the selection therefore never places an order.
        if (nextstep == null)
        {
            await S<IGenericAttributeService>().SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod, storeId);
            return Redirect("/checkout");
        }
        // The method is resolved again from the saved choice rather than from the posted value, so
        // it is always one of the methods offered for this cart.
        var (_, method) = await MethodsAsync(customer, storeId, await CartAsync());
        if (method == null)
            return await PageAsync(["Choose a payment method."]);
        var systemName = method.PluginDescriptor.SystemName;
        // Any warning from the method's own form validation re-renders the page with those
        // warnings, and nothing is placed.
        var warnings = await method.ValidatePaymentFormAsync(Request.Form);
        if (warnings.Count > 0)
            return await PageAsync(warnings);
        // A method that returns no payment info gets an empty request. Store, customer, method
        // name and a new order GUID are then set on whichever request is used.
        var request = await method.GetPaymentInfoAsync(Request.Form) ?? new ProcessPaymentRequest();
        (request.StoreId, request.CustomerId, request.PaymentMethodSystemName, request.OrderGuid) = (storeId, customer.Id, systemName, Guid.NewGuid());
        var result = await S<IOrderProcessingService>().PlaceOrderAsync(request);
        // When placing the order fails, its errors are shown as warnings on the checkout page.
        if (!result.Success)
            return await PageAsync(result.Errors);
        // The placed order is handed to its method for post-processing. As in OrderDetails, a
        // redirect set there is kept; otherwise the customer goes to the CheckoutCompleted route.
        await S<IPaymentService>().PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        if (Response.StatusCode == 302 || Response.Headers.Location.Count > 0)
            return new EmptyResult();
        return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
    }

    // the active methods, and the customer's chosen one (the first when none is chosen), saved as chosen
    private async Task<(List<IPaymentMethod>, IPaymentMethod)> MethodsAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart)
    {
        var methods = new List<IPaymentMethod>();
        // Offers only the plug-ins that are active for this customer and store and that do not
        // hide themselves for this cart.
        foreach (var m in await S<IPaymentPluginManager>().LoadActivePluginsAsync(customer, storeId))
            if (!await m.HidePaymentMethodAsync(cart)) methods.Add(m);
        var attributes = S<IGenericAttributeService>();
        var chosen = await attributes.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
        // A saved name that is not among the offered methods also falls back to the first method.
        // For example, a saved method that is now hidden for this cart is replaced by the first
        // visible one. With no methods offered, selected is null and null is saved.
        var selected = methods.FirstOrDefault(m => m.PluginDescriptor.SystemName == chosen) ?? methods.FirstOrDefault();
        await attributes.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, selected?.PluginDescriptor.SystemName, storeId);
        return (methods, selected);
    }

    /// <summary>
    /// Renders the checkout page with the methods and selection from MethodsAsync, the billing
    /// address, the warnings and the cart.
    /// </summary>
    private async Task<IActionResult> PageAsync(IList<string> warnings)
    {
        var customer = await CustomerAsync();
        var storeId = await StoreIdAsync();
        var cart = await CartAsync();
        var (methods, selected) = await MethodsAsync(customer, storeId, cart);
        ViewBag.Address = await S<ICustomerService>().GetCustomerBillingAddressAsync(customer);
        ViewBag.Methods = methods;
        ViewBag.Selected = selected;
        ViewBag.Warnings = warnings;
        ViewBag.Cart = cart;
        // Totals are computed only for a non-empty cart; for an empty cart ViewBag.Totals is not
        // set.
        if (cart.Count > 0)
        {
            var totals = S<IOrderTotalCalculationService>();
            var sub = (await totals.GetShoppingCartSubTotalsAsync(cart)).subTotalWithoutDiscountInclTax;
            // A missing shipping total or order total counts as 0.
            var ship = (await totals.GetShoppingCartShippingTotalsAsync(cart)).shippingTotalInclTax ?? 0;
            var total = (await totals.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? 0;
            // The payment fee is not read directly but derived as what remains of the total after
            // subtotal and shipping. For example, a total of 112 with subtotal 100 and shipping 7
            // shows a fee of 5.
            ViewBag.Totals = new[] { ("Subtotal", await MoneyAsync(sub)), ("Shipping", await MoneyAsync(ship)), ("Payment fee", await MoneyAsync(total - sub - ship)), ("Total", await MoneyAsync(total)) };
        }
        // The view is named explicitly because this helper serves both the GET and the POST
        // action.
        return View("OnePageCheckout");
    }

    public async Task<IActionResult> Completed(int? orderId)
    {
        // A missing orderId looks up id 0. An order that is not found or not owned by the current
        // customer sends the visitor home.
        var order = await S<IOrderService>().GetOrderByIdAsync(orderId ?? 0);
        return order == null || order.CustomerId != (await CustomerAsync()).Id ? Redirect("/") : View(order);
    }
}

/// <summary>
/// Admin pages covering plug-in installation, store scope, order payment operations and system
/// warnings.
/// </summary>
public class AdminController : HostController
{
    public async Task<IActionResult> Index()
    {
        // The active store scope is passed to the view along with every plug-in descriptor as the
        // model.
        ViewBag.Scope = await S<IStoreContext>().GetActiveStoreScopeConfigurationAsync();
        return View(S<IPluginService>().GetPluginDescriptors());
    }

    [HttpPost]
    public async Task<IActionResult> Plugin(string systemName, string op)
    {
        var plugins = S<IPluginService>();
        // Only "install" and "update" are named, so any other op value, including a missing one,
        // uninstalls. Any exception becomes an error notification, and no success message is
        // added.
        try { await (op == "install" ? plugins.InstallPluginAsync(systemName) : op == "update" ? plugins.UpdatePluginAsync(systemName) : plugins.UninstallPluginAsync(systemName)); }
        catch (Exception e) { return Back("/admin", [e.Message]); }
        S<INotificationService>().SuccessNotification($"{systemName}: {op} done.");
        return Redirect("/admin");
    }

    [HttpPost]
    public async Task<IActionResult> Scope(int storeId)
    {
        // Sets the active store scope for configuration, then returns to the referring page or to
        // the admin home.
        await S<IStoreContext>().SetActiveStoreScopeConfigurationAsync(storeId);
        return Redirect(Request.Headers.Referer.FirstOrDefault() ?? "/admin");
    }

    /// <summary>
    /// Lists orders using SearchOrdersAsync with its default filters.
    /// </summary>
    public async Task<IActionResult> Orders() => View(await S<IOrderService>().SearchOrdersAsync());

    [HttpGet]
    public async Task<IActionResult> Order(int id)
    {
        var orders = S<IOrderService>();
        var order = await orders.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        var processing = S<IOrderProcessingService>();
        ViewBag.Notes = await orders.GetOrderNotesByOrderIdAsync(id);
        // Flags which operations the order allows. The partial refund is tested for the whole
        // unrefunded rest, so an order total of 100 with 30 already refunded is tested with 70.
        ViewBag.Can = new Dictionary<string, bool>
        {
            ["capture"] = await processing.CanCaptureAsync(order), ["refund"] = await processing.CanRefundAsync(order),
            ["partial"] = await processing.CanPartiallyRefundAsync(order, order.OrderTotal - order.RefundedAmount), ["void"] = await processing.CanVoidAsync(order)
        };
        var recurring = new List<(RecurringPayment, IList<RecurringPaymentHistory>)>();
        // Loads all recurring payments, keeps those whose initial order is this one, and pairs
        // each with its payment history.
        foreach (var rp in (await orders.SearchRecurringPaymentsAsync()).Where(r => r.InitialOrderId == id))
            recurring.Add((rp, await orders.GetRecurringPaymentHistoryAsync(rp)));
        ViewBag.Recurring = recurring;
        return View(order);
    }

    [HttpPost]
    public async Task<IActionResult> Order(int id, string op, decimal amount, int recurringId)
    {
        var p = S<IOrderProcessingService>();
        var order = await S<IOrderService>().GetOrderByIdAsync(id);
        // The recurring payment is loaded whatever op is, though only "next" and "cancel" use it.
        // An unbound recurringId binds as 0.
        var rp = await S<IOrderService>().GetRecurringPaymentByIdAsync(recurringId);
        IList<string> errors;
        try
        {
            // Maps op to one processing call, each of which returns a list of errors. An unknown
            // op yields a single error, and a thrown exception becomes a single error carrying its
            // message.
            errors = op switch
            {
                "capture" => await p.CaptureAsync(order), "refund" => await p.RefundAsync(order), "partial" => await p.PartiallyRefundAsync(order, amount),
                "void" => await p.VoidAsync(order), "next" => await p.ProcessNextRecurringPaymentAsync(rp), "cancel" => await p.CancelRecurringPaymentAsync(rp),
                _ => ["Unknown operation"]
            };
        }
        catch (Exception e) { errors = [e.Message]; }
        // Success is reported only when there were no errors. In every case Back shows each error
        // and returns to the order page.
        if (errors.Count == 0) S<INotificationService>().SuccessNotification($"{op}: done.");
        return Back($"/admin/order/{id}", errors);
    }

    public async Task<IActionResult> Warnings()
    {
        // Publishes a new SystemWarningCreatedEvent and shows whatever subscribers added to its
        // SystemWarnings during publishing.
        var e = new SystemWarningCreatedEvent();
        await S<IEventPublisher>().PublishAsync(e);
        return View(e.SystemWarnings);
    }
}
