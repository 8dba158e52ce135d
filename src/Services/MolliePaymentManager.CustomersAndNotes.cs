using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    /// <summary>
    /// Represents the Mollie payment manager
    /// </summary>
    public partial class MolliePaymentManager : IMolliePaymentManager
    {
        /// <summary>
        /// Gets or creates the Mollie customer for a specific nopCommerce customer and payment environment
        /// </summary>
        /// <param name="customer">nopCommerce customer</param>
        /// <param name="store">nopCommerce store</param>
        /// <param name="settings">Mollie payment settings</param>
        /// <returns>Mollie customer ID</returns>
        public virtual async Task<string> GetOrCreateMollieCustomerIdAsync(Customer customer, Store store, MolliePaymentSettings settings)
        {
            ArgumentNullException.ThrowIfNull(customer);

            //load settings if needed
            settings ??= await LoadSettingsAsync(store.Id);

            //try to get an existing customer by ID
            var apiKey = GetApiKey(settings);
            var customerMollieKey = GetCustomerIdAttributeName(settings);
            var customerMollieId = await _genericAttributeService.GetAttributeAsync<string>(customer, customerMollieKey, store.Id);
            if (!string.IsNullOrWhiteSpace(customerMollieId))
            {
                try
                {
                    var mollieCustomer = await _apiClient.GetCustomerAsync(customerMollieId, apiKey);
                    if (mollieCustomer is not null && !string.IsNullOrWhiteSpace(mollieCustomer.Id))
                        return mollieCustomer.Id;
                }
                catch (MollieException ex) when (ex.IsNotFound)
                {
                    //customer not found
                }
            }

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            var name = await _customerService.GetCustomerFullNameAsync(customer);
            if (string.IsNullOrWhiteSpace(name) && billingAddress is not null)
                name = $"{billingAddress.FirstName} {billingAddress.LastName}".Trim();

            var email = CommonHelper.IsValidEmail(customer.Email) ? customer.Email : billingAddress?.Email;
            if (!CommonHelper.IsValidEmail(email))
                email = null;

            //add metadata to easier search a customer in the Mollie dashboard
            var metadata = new Newtonsoft.Json.Linq.JObject
            {
                [MollieDefaults.MetadataCustomerGuid] = customer.CustomerGuid.ToString(),
                ["nopCustomerId"] = customer.Id,
                [MollieDefaults.MetadataStoreId] = store.Id
            };

            //create a new customer
            var created = await _apiClient.CreateCustomerAsync(
                string.IsNullOrWhiteSpace(name) ? null : name,
                email,
                await GetDefaultRedirectLocaleAsync(0),
                metadata,
                apiKey);

            //save customer ID in customer properties
            await _genericAttributeService.SaveAttributeAsync(customer, customerMollieKey, created.Id, store.Id);
            if (_showDebugInfo)
                await LogDebugAsync($"Mollie customer '{created.Id}' was created for customer '{customer.Id}' in store '{store.Id}'");

            return created.Id;
        }

        /// <summary>
        /// Gets a value indicating whether the order contains recurring products
        /// </summary>
        /// <param name="order">nopCommerce order</param>
        /// <returns>A task that returns true if the order contains recurring products; otherwise false</returns>
        public virtual async Task<bool> IsRecurringOrderAsync(Order order)
        {
            var productIds = (await _orderService.GetOrderItemsAsync(order.Id)).Select(oi => oi.ProductId).Distinct().ToArray();
            var isRecurring = productIds.Any();

            if (isRecurring)
                isRecurring = await _productService.HasAnyRecurringProductAsync(productIds);

            return isRecurring;
        }

        /// <summary>
        /// Gets a value indicating whether the cart contains recurring products
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>A task that returns true if the cart contains recurring products; otherwise false</returns>
        public virtual async Task<bool> IsRecurringCartAsync(IList<ShoppingCartItem> cart)
        {
            var isRecurring = cart?.Any() is true;

            if (isRecurring)
                isRecurring = await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);

            return isRecurring;
        }

        /// <summary>
        /// Adds an order note
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="note">Note to add</param>
        /// <param name="error">Whether the note is an error message</param>
        /// <param name="displayToCustomer">Whether the note should be displayed to the customer</param>
        public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
        {
            if (error)
                await _logger.ErrorAsync(note);

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = displayToCustomer,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        ///  Adds the payment parameters to order custom values
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="payment">Mollie payment</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        private async Task AddPaymentDetailsAsync(Order order, Domain.Api.MolliePayment payment)
        {
            if (order is null || payment is null)
                return;

            try
            {
                //payment details
                var paymentDetails = PaymentDetailsHelper.GetData(payment);
                var keyValues = PaymentDetailsHelper.GetValues(paymentDetails);
                var noteText = "No new information.";
                if (keyValues.Any())
                {
                    //load the latest order
                    var currentOrder = await _orderService.GetOrderByGuidAsync(order.OrderGuid);
                    currentOrder ??= order;

                    //get order custom values
                    var customValues = new CustomValues();
                    customValues.FillByXml(currentOrder.CustomValuesXml, false);

                    //check custom values
                    if (!string.IsNullOrWhiteSpace(currentOrder.CustomValuesXml) && customValues.Count == 0)
                    {
                        noteText = "Unable to parse order custom values.";
                    }
                    else if (PaymentDetailsHelper.AllNames.Any(name => customValues.TryGetValue(name, out _)))
                    {
                        noteText = "Payment details already exist in order properties.";
                    }
                    else
                    {
                        //add new values
                        foreach (var keyValue in keyValues)
                        {
                            customValues.Remove(keyValue.Key);
                            customValues.Add(new CustomValue(keyValue.Key, keyValue.Value, CustomValueDisplayLocation.Billing, false, null));
                        }

                        //save custom values
                        currentOrder.CustomValuesXml = customValues.SerializeToXml();
                        await _orderService.UpdateOrderAsync(currentOrder);
                        noteText = "The additional information was saved in the database.";
                    }

                    order.CustomValuesXml = currentOrder.CustomValuesXml;
                }

                //logging
                if (_showDebugInfo)
                    await LogDebugAsync($"The additional information for the order {order.Id} is equal to the following: {PaymentDetailsHelper.FormatLogDetails(paymentDetails)} {noteText}");
            }
            catch (Exception ex)
            {
                //logging
                try
                {
                    if (_showDebugInfo)
                        await LogDebugAsync($"Adding payment information for the order {order.Id}: {ex.Message}");

                    await _logger.WarningAsync($"Adding payment information for the order {order.Id}: {ex.Message}", ex);
                }
                catch
                {
                    //do nothing
                }
            }
        }
    }
}
