// Stand-in for the nopCommerce host (no registry serves it): in-memory orders, payment service (wraps the payment method) and order processing.

namespace Nop.Data;

internal class OrderService(NopDataStore db) : IOrderService
{
    public Task<Order> GetOrderByIdAsync(int id) => Task.FromResult(db.Get<Order>(id));
    public Task<Order> GetOrderByGuidAsync(Guid guid) => Task.FromResult(db.FirstOrDefault<Order>(o => o.OrderGuid == guid && guid != Guid.Empty));
    /// <summary>
    /// Only the store and customer filters exist in this stub, and the whole result comes back
    /// newest first; nopCommerce's SearchOrdersAsync takes many more filters and returns a paged
    /// list.
    /// </summary>
    public Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0) => Task.FromResult<IList<Order>>(db.Find<Order>(o => !o.Deleted
        && (storeId == 0 || o.StoreId == storeId) && (customerId == 0 || o.CustomerId == customerId)).OrderByDescending(o => o.Id).ToList());
    public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => Task.FromResult(db.Find<OrderItem>(i => i.OrderId == orderId));
    public Task UpdateOrderAsync(Order order) { db.Update(order); return Task.CompletedTask; }
    public Task InsertOrderNoteAsync(OrderNote note) { db.Insert(note); return Task.CompletedTask; }
    public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) => Task.FromResult(db.Find<OrderNote>(n => n.OrderId == orderId));
    public Task<RecurringPayment> GetRecurringPaymentByIdAsync(int id) => Task.FromResult(db.Get<RecurringPayment>(id));
    public Task<IList<RecurringPayment>> SearchRecurringPaymentsAsync(int initialOrderId = 0) => Task.FromResult(db.Find<RecurringPayment>(r => initialOrderId == 0 || r.InitialOrderId == initialOrderId));
    public Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment rp) => Task.FromResult(db.Find<RecurringPaymentHistory>(h => h.RecurringPaymentId == rp.Id));
}

internal class OrderProcessingService(NopDataStore db, IOrderService orders, IPaymentService payments, IPaymentPluginManager plugins, IOrderTotalCalculationService totals,
    IShoppingCartService carts, ICustomerService customers, ITaxService tax, ILogger logger, IHttpContextAccessor http, OrderSettings orderSettings,
    CurrencySettings currencySettings) : IOrderProcessingService
{
    private record SavedRequest(int StoreId, int CustomerId, Guid OrderGuid, decimal OrderTotal, string PaymentMethodSystemName, string CustomValuesXml);

    private const string SessionKey = "OrderPaymentInfo";
    private OrderTotalCalculationService Totals => (OrderTotalCalculationService)totals;
    private ISession Session => http.HttpContext?.Features.Get<ISessionFeature>()?.Session;
    private Task NoteAsync(Order order, string note) => orders.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

    /// <summary>
    /// In this stub an order completes when it is paid and has no shipping address; nopCommerce
    /// instead completes a paid order once its shipping status is "not required" or "delivered".
    /// </summary>
    private static void AdvanceStatus(Order o)
    {
        if (o.OrderStatus == OrderStatus.Pending && o.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Authorized)
            o.OrderStatus = OrderStatus.Processing;
        if (o.OrderStatus == OrderStatus.Processing && o.PaymentStatus == PaymentStatus.Paid && o.ShippingAddressId == null)
            o.OrderStatus = OrderStatus.Complete;
    }

    private async Task ChangeAsync(Order order, bool allowed, Action<Order> change, string note)
    {
        if (!allowed)
            throw new NopException($"Not allowed for order #{order?.Id} ({order?.PaymentStatus})");
        change(order);
        AdvanceStatus(order);
        await orders.UpdateOrderAsync(order);
        await NoteAsync(order, note);
    }

    public bool CanMarkOrderAsPaid(Order order) => order?.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;
    public Task MarkOrderAsPaidAsync(Order order) => ChangeAsync(order, CanMarkOrderAsPaid(order), o => (o.PaymentStatus, o.PaidDateUtc) = (PaymentStatus.Paid, DateTime.UtcNow), "Order has been marked as paid");
    public bool CanMarkOrderAsAuthorized(Order order) => order?.PaymentStatus == PaymentStatus.Pending;
    public Task MarkAsAuthorizedAsync(Order order) => ChangeAsync(order, CanMarkOrderAsAuthorized(order), o => o.PaymentStatus = PaymentStatus.Authorized, "Order has been marked as authorized");
    public bool CanRefundOffline(Order order) => order is { OrderTotal: > 0, RefundedAmount: 0, PaymentStatus: PaymentStatus.Paid };
    public Task RefundOfflineAsync(Order order) => PartiallyRefund(order, CanRefundOffline(order), order?.OrderTotal ?? 0, "refunded");
    public bool CanPartiallyRefundOffline(Order order, decimal amount) => order is { OrderTotal: > 0, PaymentStatus: PaymentStatus.Paid or PaymentStatus.PartiallyRefunded }
        && amount > 0 && amount <= order.OrderTotal - order.RefundedAmount;
    public Task PartiallyRefundOfflineAsync(Order order, decimal amount) => PartiallyRefund(order, CanPartiallyRefundOffline(order, amount), amount, "partially refunded");
    public bool CanVoidOffline(Order order) => order is { OrderTotal: > 0, PaymentStatus: PaymentStatus.Authorized };
    public Task VoidOfflineAsync(Order order) => ChangeAsync(order, CanVoidOffline(order), o => o.PaymentStatus = PaymentStatus.Voided, "Order has been marked as voided");

    private Task PartiallyRefund(Order order, bool allowed, decimal amount, string done) => ChangeAsync(order, allowed, o =>
    {
        o.RefundedAmount += amount;
        o.PaymentStatus = o.RefundedAmount >= o.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
    }, $"Order has been marked as {done}. Amount = {amount}");

    public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) => orderSettings.MinOrderSubtotalAmount <= 0 || cart.Count == 0
        || (await totals.GetShoppingCartSubTotalsAsync(cart)).subTotalWithoutDiscountExclTax >= orderSettings.MinOrderSubtotalAmount;

    public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) => orderSettings.MinOrderTotalAmount <= 0 || cart.Count == 0
        || (await totals.GetShoppingCartTotalAsync(cart)).shoppingCartTotal >= orderSettings.MinOrderTotalAmount;

    public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest r, bool useNewOrderGuid = false)
    {
        if (Session is not { } session)
            return;
        if (r == null)
            await session.RemoveAsync(SessionKey);
        else
        {
            r.OrderGuid = useNewOrderGuid || r.OrderGuid == Guid.Empty ? Guid.NewGuid() : r.OrderGuid;
            // Only these six values are kept in the session. nopCommerce keeps the whole request
            // there, so here any other field set on the request, such as card details, is gone
            // when GetProcessPaymentRequestAsync rebuilds it.
            await session.SetAsync(SessionKey, new SavedRequest(r.StoreId, r.CustomerId, r.OrderGuid, r.OrderTotal, r.PaymentMethodSystemName, r.CustomValues?.SerializeToXml()));
        }
    }

    public async Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync()
    {
        if (Session is not { } session || await session.GetAsync<SavedRequest>(SessionKey) is not { } s)
            return null;
        var r = new ProcessPaymentRequest { StoreId = s.StoreId, CustomerId = s.CustomerId, OrderGuid = s.OrderGuid, OrderTotal = s.OrderTotal, PaymentMethodSystemName = s.PaymentMethodSystemName };
        r.CustomValues.FillByXml(s.CustomValuesXml, false);
        return r;
    }

    private void InsertOrder(Order o, ProcessPaymentResult p)
    {
        (o.PaymentStatus, o.OrderStatus, o.RefundedAmount, o.CreatedOnUtc) = (p.NewPaymentStatus, OrderStatus.Pending, 0, DateTime.UtcNow);
        o.PaidDateUtc = p.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : null;
        (o.AuthorizationTransactionId, o.AuthorizationTransactionCode, o.AuthorizationTransactionResult) = (p.AuthorizationTransactionId, p.AuthorizationTransactionCode, p.AuthorizationTransactionResult);
        (o.CaptureTransactionId, o.CaptureTransactionResult) = (p.CaptureTransactionId, p.CaptureTransactionResult);
        o.SubscriptionTransactionId = p.SubscriptionTransactionId ?? o.SubscriptionTransactionId;
        AdvanceStatus(o);
        db.Insert(o);
        // The custom order number is just the id here; nopCommerce builds it from
        // OrderSettings.CustomOrderNumberMask.
        o.CustomOrderNumber = o.Id.ToString();
        db.Update(o);
    }

    public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = new PlaceOrderResult();
        try { await PlaceOrderAsync(request, result); }
        catch (Exception e)
        {
            await logger.ErrorAsync(e.Message, e);
            result.AddError(e.Message);
        }
        if (!result.Success)
            await logger.ErrorAsync("Error while placing order. " + string.Join("; ", result.Errors));
        return result;
    }

    /// <summary>
    /// Placing an order here only validates, charges, writes the addresses, order, items, note and
    /// any recurring payment, and empties the cart. nopCommerce also applies discounts, gift cards
    /// and reward points, adjusts inventory, publishes order-placed events and sends notifications;
    /// none of that happens in this stub.
    /// </summary>
    private async Task PlaceOrderAsync(ProcessPaymentRequest request, PlaceOrderResult result)
    {
        request.OrderGuid = request.OrderGuid == Guid.Empty ? Guid.NewGuid() : request.OrderGuid;
        var customer = await customers.GetCustomerByIdAsync(request.CustomerId);
        var cart = await carts.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, request.StoreId);
        var billing = await customers.GetCustomerBillingAddressAsync(customer);
        var requiresShipping = await carts.ShoppingCartRequiresShippingAsync(cart);
        var shipping = requiresShipping ? await customers.GetCustomerShippingAddressAsync(customer) : null;
        var t = await Totals.CalculateAsync(cart, true, request.PaymentMethodSystemName);
        var method = await plugins.LoadPluginBySystemNameAsync(request.PaymentMethodSystemName);
        foreach (var (failed, error) in new[]
        {
            (customer == null, "Customer is not set"),
            (await orders.GetOrderByGuidAsync(request.OrderGuid) != null, $"An order with GUID {request.OrderGuid} already exists"),
            (cart.Count == 0, "Cart is empty"),
            (!await ValidateMinOrderSubtotalAmountAsync(cart), "Minimum order sub-total amount is not reached"),
            (!await ValidateMinOrderTotalAmountAsync(cart), "Minimum order total amount is not reached"),
            (billing == null, "Billing address is not provided"),
            (requiresShipping && shipping == null, "Shipping address is not provided"),
            (t.Total > 0 && (method == null || !plugins.IsPluginActive(method)), "Payment method is not active")
        })
            if (failed) result.AddError(error);
        if (!result.Success)
            return;

        request.OrderTotal = t.Total;
        var recurring = await carts.ShoppingCartIsRecurringAsync(cart);
        var payment = recurring ? await payments.ProcessRecurringPaymentAsync(request) : await payments.ProcessPaymentAsync(request);
        foreach (var error in payment.Errors)
            result.AddError($"Payment error: {error}");
        if (!result.Success)
            return;

        db.Insert(billing);
        if (shipping != null) db.Insert(shipping);
        var currency = WebWorkContext.CurrencyOf(db, customer, currencySettings.PrimaryStoreCurrencyId);
        var order = new Order
        {
            OrderGuid = request.OrderGuid, StoreId = request.StoreId, CustomerId = customer.Id, BillingAddressId = billing.Id, ShippingAddressId = shipping?.Id,
            PaymentMethodSystemName = request.PaymentMethodSystemName, CustomerCurrencyCode = currency.CurrencyCode, CustomerLanguageId = WebWorkContext.LanguageOf(db, customer).Id,
            CurrencyRate = currency.Rate / db.Get<Currency>(currencySettings.PrimaryStoreCurrencyId).Rate, OrderSubtotalInclTax = t.SubIncl, OrderSubtotalExclTax = t.SubExcl,
            OrderShippingInclTax = t.ShipIncl, OrderShippingExclTax = t.ShipExcl, ShippingMethod = t.ShipMethod, PaymentMethodAdditionalFeeInclTax = t.FeeIncl,
            PaymentMethodAdditionalFeeExclTax = t.FeeExcl, OrderTax = t.Tax, OrderTotal = t.Total,
            CustomValuesXml = request.CustomValues?.Count > 0 ? request.CustomValues.SerializeToXml() : null
        };
        InsertOrder(order, payment);
        foreach (var item in cart)
        {
            var product = db.Get<Product>(item.ProductId);
            var (line, _) = await carts.GetSubTotalAsync(item, true);
            async Task<decimal> InclTax(decimal price) => await Totals.RoundAsync((await tax.GetProductPriceAsync(product, price, true, customer)).price);
            db.Insert(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity, UnitPriceExclTax = product?.Price ?? 0,
                UnitPriceInclTax = await InclTax(product?.Price ?? 0), PriceExclTax = line, PriceInclTax = await InclTax(line)
            });
            await carts.DeleteShoppingCartItemAsync(item);
        }
        await NoteAsync(order, "Order placed");

        if (recurring && cart.Select(i => db.Get<Product>(i.ProductId)).FirstOrDefault(p => p?.IsRecurring == true) is { } p)
        {
            var rp = new RecurringPayment
            {
                InitialOrderId = order.Id, CycleLength = p.RecurringCycleLength, CyclePeriod = p.RecurringCyclePeriod, TotalCycles = p.RecurringTotalCycles,
                StartDateUtc = DateTime.UtcNow, IsActive = true, LastPaymentFailed = payment.RecurringPaymentFailed, CreatedOnUtc = DateTime.UtcNow
            };
            db.Insert(rp);
            db.Insert(new RecurringPaymentHistory { RecurringPaymentId = rp.Id, OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow });
        }
        result.PlacedOrder = order;
    }

    private async Task<IPaymentMethod> MethodOf(Order order) => await plugins.LoadPluginBySystemNameAsync(order?.PaymentMethodSystemName);

    private async Task<IList<string>> RunAsync(Order order, bool allowed, string action, string done, Func<Task<(IList<string>, Action<Order>)>> call)
    {
        if (!allowed)
            throw new NopException($"Cannot {action} order #{order?.Id}.");
        IList<string> errors;
        Action<Order> apply = null;
        try { (errors, apply) = await call(); }
        catch (Exception e) { errors = [e.InnerException?.Message ?? e.Message]; }
        var fresh = await orders.GetOrderByIdAsync(order.Id);
        var note = $"Unable to {action} order #{order.Id}. {string.Join(". ", errors)}";
        if (errors.Count > 0)
            await logger.ErrorAsync(note);
        else
        {
            foreach (var o in new[] { fresh, order })
            {
                apply(o);
                AdvanceStatus(o);
            }
            await orders.UpdateOrderAsync(fresh);
            note = $"Order has been {done}";
        }
        await NoteAsync(fresh, note);
        return errors;
    }

    public async Task<bool> CanCaptureAsync(Order order) => order?.PaymentStatus == PaymentStatus.Authorized && (await MethodOf(order))?.SupportCapture == true;

    public async Task<IList<string>> CaptureAsync(Order order) => await RunAsync(order, await CanCaptureAsync(order), "capture", "captured", async () =>
    {
        var r = await payments.CaptureAsync(new CapturePaymentRequest { Order = order });
        return (r.Errors, o =>
        {
            (o.CaptureTransactionId, o.CaptureTransactionResult, o.PaymentStatus) = (r.CaptureTransactionId, r.CaptureTransactionResult, r.NewPaymentStatus);
            o.PaidDateUtc = r.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : o.PaidDateUtc;
        });
    });

    public async Task<bool> CanRefundAsync(Order order) => CanRefundOffline(order) && (await MethodOf(order))?.SupportRefund == true;
    public async Task<IList<string>> RefundAsync(Order order) => await RefundAsync(order, await CanRefundAsync(order), order?.OrderTotal ?? 0, false);
    public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amount) => CanPartiallyRefundOffline(order, amount) && (await MethodOf(order))?.SupportPartiallyRefund == true;
    public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amount) => await RefundAsync(order, await CanPartiallyRefundAsync(order, amount), amount, true);

    private Task<IList<string>> RefundAsync(Order order, bool allowed, decimal amount, bool partial) =>
        RunAsync(order, allowed, partial ? "partially refund" : "refund", $"{(partial ? "partially " : "")}refunded. Amount = {amount}", async () =>
        {
            var r = await payments.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = partial });
            return (r.Errors, o => (o.RefundedAmount, o.PaymentStatus) = (o.RefundedAmount + amount, r.NewPaymentStatus));
        });

    public async Task<bool> CanVoidAsync(Order order) => CanVoidOffline(order) && (await MethodOf(order))?.SupportVoid == true;

    public async Task<IList<string>> VoidAsync(Order order) => await RunAsync(order, await CanVoidAsync(order), "void", "voided", async () =>
    {
        var r = await payments.VoidAsync(new VoidPaymentRequest { Order = order });
        return (r.Errors, o => o.PaymentStatus = r.NewPaymentStatus);
    });

    private async Task<(RecurringPayment, Order, string)> LoadRecurringAsync(RecurringPayment recurringPayment)
    {
        var rp = db.Get<RecurringPayment>(recurringPayment?.Id ?? 0);
        var initial = await orders.GetOrderByIdAsync(rp?.InitialOrderId ?? 0);
        return (rp, initial, initial == null ? "Recurring payment or its initial order could not be loaded" : !rp.IsActive ? "Recurring payment is not active" : null);
    }

    private async Task<IList<string>> FailAsync(Order initial, string message, IList<string> errors)
    {
        message = $"{message}. {string.Join(". ", errors)}";
        await NoteAsync(initial, message);
        await logger.ErrorAsync(message);
        return errors;
    }

    public async Task<IList<string>> ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment)
    {
        var (rp, initial, error) = await LoadRecurringAsync(recurringPayment);
        if (error == null && rp.TotalCycles > 0 && (await orders.GetRecurringPaymentHistoryAsync(rp)).Count >= rp.TotalCycles)
            error = "No more cycles remain for this recurring payment";
        if (error != null)
            return [error];
        var request = new ProcessPaymentRequest
        {
            StoreId = initial.StoreId, CustomerId = initial.CustomerId, OrderGuid = Guid.NewGuid(), OrderTotal = initial.OrderTotal,
            PaymentMethodSystemName = initial.PaymentMethodSystemName, IsRecurringPayment = true, InitialOrder = initial
        };
        request.CustomValues.FillByXml(initial.CustomValuesXml, false);
        ProcessPaymentResult payment;
        try { payment = await payments.ProcessRecurringPaymentAsync(request); }
        catch (Exception e) { (payment = new()).AddError(e.Message); }
        rp.LastPaymentFailed = !payment.Success || payment.RecurringPaymentFailed;
        db.Update(rp);
        if (!payment.Success)
            return await FailAsync(initial, $"Unable to process recurring payment #{rp.Id}", payment.Errors);

        // The next order is a clone of the initial order, with the initial order's items copied
        // onto it. Unlike nopCommerce, no events are published and no notifications are sent; only
        // a note and a history row are added.
        var order = (Order)initial.Clone();
        order.OrderGuid = request.OrderGuid;
        InsertOrder(order, payment);
        foreach (var item in await orders.GetOrderItemsAsync(initial.Id))
        {
            (item.OrderId, item.OrderItemGuid) = (order.Id, Guid.NewGuid());
            db.Insert(item);
        }
        await NoteAsync(order, $"Order placed (recurring payment #{rp.Id}, initial order #{initial.Id})");
        db.Insert(new RecurringPaymentHistory { RecurringPaymentId = rp.Id, OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow });
        return [];
    }

    public async Task<IList<string>> CancelRecurringPaymentAsync(RecurringPayment recurringPayment)
    {
        var (rp, initial, error) = await LoadRecurringAsync(recurringPayment);
        if (error != null)
            return [error];
        IList<string> errors;
        try { errors = (await payments.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest { Order = initial })).Errors; }
        catch (Exception e) { errors = [e.Message]; }
        if (errors.Count > 0)
            return await FailAsync(initial, $"Unable to cancel recurring payment #{rp.Id}", errors);
        rp.IsActive = false;
        db.Update(rp);
        await NoteAsync(initial, $"Recurring payment #{rp.Id} has been cancelled");
        return errors;
    }
}

internal class PaymentService(IPaymentPluginManager plugins, IPriceCalculationService prices, ShoppingCartSettings cartSettings) : IPaymentService
{
    private async Task<IPaymentMethod> LoadAsync(Order order, string systemName = null) => await plugins.LoadPluginBySystemNameAsync(systemName ??= order?.PaymentMethodSystemName)
        ?? throw new NopException($"Payment method '{systemName}' couldn't be loaded");

    private static ProcessPaymentResult Free() => new() { NewPaymentStatus = PaymentStatus.Paid };

    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest r) => r.OrderTotal == 0 ? Free() : await (await LoadAsync(null, r.PaymentMethodSystemName)).ProcessPaymentAsync(r);

    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest r)
    {
        if (r.Order.PaymentStatus != PaymentStatus.Paid && await plugins.LoadPluginBySystemNameAsync(r.Order.PaymentMethodSystemName) is { } method)
            await method.PostProcessPaymentAsync(r);
    }

    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest r)
    {
        var method = r.OrderTotal == 0 ? null : await LoadAsync(null, r.PaymentMethodSystemName);
        if (method?.RecurringPaymentType != RecurringPaymentType.NotSupported)
            return method == null ? Free() : await method.ProcessRecurringPaymentAsync(r);
        var result = new ProcessPaymentResult();
        result.AddError("Recurring payments are not supported by the selected payment method");
        return result;
    }

    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest r) => await (await LoadAsync(r.Order)).CaptureAsync(r);
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest r) => await (await LoadAsync(r.Order)).RefundAsync(r);
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest r) => await (await LoadAsync(r.Order)).VoidAsync(r);
    public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest r) => r.Order.OrderTotal == 0 ? new() : await (await LoadAsync(r.Order)).CancelRecurringPaymentAsync(r);

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
    {
        var fee = await plugins.LoadPluginBySystemNameAsync(paymentMethodSystemName) is { } method ? Math.Max(0, await method.GetAdditionalHandlingFeeAsync(cart)) : 0;
        return cartSettings.RoundPricesDuringCalculation ? await prices.RoundPriceAsync(fee) : fee;
    }
}
