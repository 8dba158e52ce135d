/*
 * Defines the low-level calls to the payment service: payments, refunds, captures, methods, the
 * profile, customers and mandates. Every call takes the API key as a parameter rather than holding
 * one. That lets the caller pick the key per store or per call. Results come back as the
 * Domain.Api types, and calls that return nothing complete as a bare Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.MolliePayment.Services
{
    public interface IMollieApiClient
    {
        /// <summary>
        /// idempotencyKey defaults to null, so callers that don't pass one send the create request
        /// without it.
        /// </summary>
        Task<Domain.Api.MolliePayment> CreatePaymentAsync(MollieCreatePaymentRequest request, string apiKey, string idempotencyKey = null);
        Task<Domain.Api.MolliePayment> GetPaymentAsync(string paymentId, string apiKey);
        Task<Domain.Api.MolliePayment> CancelPaymentAsync(string paymentId, string apiKey);
        Task<MollieRefund> CreateRefundAsync(string paymentId, MollieAmount amount, string description, JObject metadata, string apiKey);
        Task<MollieCapture> CreateCaptureAsync(string paymentId, MollieAmount amount, string description, string apiKey);
        /// <summary>
        /// Returns no payload; callers learn only whether the task completed or threw.
        /// </summary>
        Task ReleaseAuthorizationAsync(string paymentId, string apiKey);
        /// <summary>
        /// Filters methods by amount, locale, billing country and a sequence type string such as
        /// the MollieSequenceType values. Issuers are left out unless includeIssuers is true.
        /// </summary>
        Task<IList<MollieMethod>> GetMethodsAsync(MollieAmount amount, string locale, string billingCountry, string sequenceType, string apiKey, bool includeIssuers = false);
        /// <summary>
        /// Unlike GetMethodsAsync, this takes no amount, country or sequence type, so the list is
        /// not narrowed by them.
        /// </summary>
        Task<IList<MollieMethod>> GetAllMethodsAsync(string locale, string apiKey);
        Task<Domain.Api.MollieProfile> GetCurrentProfileAsync(string apiKey);
        Task<MollieCustomer> CreateCustomerAsync(string name, string email, string locale, JObject metadata, string apiKey);
        Task<MollieCustomer> GetCustomerAsync(string customerId, string apiKey);
        Task<IList<MollieMandate>> GetMandatesAsync(string customerId, string apiKey);
        Task<MollieMandate> GetMandateAsync(string customerId, string mandateId, string apiKey);
        Task RevokeMandateAsync(string customerId, string mandateId, string apiKey);
    }
}
