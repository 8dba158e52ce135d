/*
 * Wraps the Mollie REST API as typed async calls for payments, refunds, captures, payment methods,
 * profiles, customers and mandates. Each public method validates and escapes its inputs, builds a
 * relative URL (and a body or query string where needed), then hands off to ExecuteAsync.
 * ExecuteAsync adds Bearer auth and headers, sends the request with a timeout, and retries once on
 * HTTP 429. It maps HTTP errors to MollieException through MapError and deserializes JSON into the
 * requested type. Debug tracing goes to the injected FNSLogger only while the showDebugInfo
 * setting, read once at construction, is on.
 */
using System.Net;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using Nop.Core.Http;
using Nop.Services.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.MolliePayment.Services;

public class MollieApiClient : IMollieApiClient
{
    #region Fields

    /// <summary>
    /// Seconds allowed for each attempt, covering both the send and reading the body. A 429 retry
    /// gets a fresh window. Hitting the limit cancels the token, and the resulting exception is
    /// wrapped as a MollieException.
    /// </summary>
    private const int timeout = 30;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Captured from the settings when the client is constructed, so later changes to showDebugInfo
    /// do not reach an existing instance.
    /// </summary>
    private readonly bool _debugMode;
    private readonly FNSLogger _zendatraLogger;

    /// <summary>
    /// Shared by request serialization and response deserialization. Null properties are left out
    /// of request bodies, so optional fields that are not set never reach the API.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    #endregion

    #region Ctor

    public MollieApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        MolliePaymentSettings molliePaymentSettings,
        FNSLogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _debugMode = molliePaymentSettings.showDebugInfo;

        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    private async Task DebugAsync(string message)
    {
        if (_debugMode && _zendatraLogger is not null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Keeps debug logs from showing the whole key. For example, the 15-character key
    /// "test_abcdefghij" becomes "test_…ghij". Keys of 1 to 9 characters show only "(set)", because
    /// the first 5 and last 4 characters would otherwise expose most or all of the key.
    /// </summary>
    private static string Mask(string apiKey)
    {
        if (string.IsNullOrEmpty(apiKey))
            return "(empty)";

        if (apiKey.Length > 9)
            return apiKey[..5] + "…" + apiKey[^4..];

        return "(set)";
    }

    private static void EnsureApiKey(string apiKey)
    {
        // Runs before any network call, so a missing key fails fast with status 401 instead of a
        // round trip.
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new MollieException(401, MollieDefaults.Name, "Mollie API key is not configured.");
    }

    private static string EscapeSegment(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new MollieException(400, MollieDefaults.Name, $"Parameter '{parameterName}' is missing.");

        // The value is trimmed and escaped so it stays a single path segment. For example,
        // "tr_ab/c" becomes "tr_ab%2Fc" and cannot add extra path levels.
        return Uri.EscapeDataString(value.Trim());
    }

    /// <summary>
    /// Central HTTP execution with debug logging, Bearer auth and a single retry on HTTP 429.
    /// </summary>
    private async Task<T?> ExecuteAsync<T>(HttpMethod method, string relativeUrl, object? body, string apiKey, string? idempotencyKey = null, bool allowRetryOn429 = true)
    {
        // This check sits outside the try block, so its MollieException reaches the caller
        // directly.
        EnsureApiKey(apiKey);

        var url = MollieDefaults.ApiBaseUrl + relativeUrl;
        var jsonBody = body is null ? null : JsonConvert.SerializeObject(body, _jsonSettings);

        if (_debugMode)
            await DebugAsync($"Mollie request: {method} {url} (apiKey: {Mask(apiKey)})\r\nIdempotency-Key: {idempotencyKey}{Environment.NewLine}{jsonBody}");

        HttpResponseMessage httpResponseMessage;
        string responseContent;

        try
        {
            // A new HttpClient comes from the factory on each attempt, including the 429 retry.
            var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var request = new HttpRequestMessage(method, url);

            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey.Trim());
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));
            request.Headers.TryAddWithoutValidation("User-Agent", MollieDefaults.UserAgent);

            // Only POST and DELETE get an Idempotency-Key. If the caller passed none, a new GUID
            // is made for this attempt. A key the caller did supply is passed along again on the
            // 429 retry.
            if (method == HttpMethod.Post || method == HttpMethod.Delete)
                request.Headers.TryAddWithoutValidation("Idempotency-Key", string.IsNullOrWhiteSpace(idempotencyKey) ? Guid.NewGuid().ToString() : idempotencyKey!);

            if (jsonBody is not null)
                request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            httpResponseMessage = await httpClient.SendAsync(request, cancellationTokenSource.Token);
            // The body is read in full as text here, because both error mapping and
            // deserialization need the raw content after the response is disposed.
            responseContent = httpResponseMessage.Content is null ? string.Empty : await httpResponseMessage.Content.ReadAsStringAsync();
        }
        catch (MollieException)
        {
            // Passes MollieException up unchanged so the general catch below does not wrap it a
            // second time.
            throw;
        }
        catch (Exception ex)
        {
            if (_debugMode)
                await DebugAsync($"Mollie request failed: {method} {url} - {ex.Message}");

            // Transport failures, timeouts included, all reach callers as one exception type, with
            // the original kept as the inner exception.
            throw new MollieException($"Mollie request failed: {ex.Message}", ex);
        }

        var status = (int)httpResponseMessage.StatusCode;

        if (_debugMode)
            await DebugAsync($"Mollie response: {method} {url} -> HTTP {status}{Environment.NewLine}{responseContent}");

        // Single retry on 429 Too Many Requests after the advised wait
        if (status == 429 && allowRetryOn429)
        {
            // Uses the Retry-After header only when it holds a delay. When the header is missing
            // or gives a date, the wait falls back to 2 seconds. The wait is capped at 10 seconds,
            // so a Retry-After of 30 seconds becomes a 10-second wait.
            var wait = httpResponseMessage.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
            if (wait > TimeSpan.FromSeconds(10)) wait = TimeSpan.FromSeconds(10);
            httpResponseMessage.Dispose();
            await Task.Delay(wait);
            // The recursive call passes allowRetryOn429 false, so there are at most two attempts.
            // A second 429 skips this branch and is mapped as an error below.
            return await ExecuteAsync<T>(method, relativeUrl, body, apiKey, idempotencyKey, allowRetryOn429: false);
        }

        if (status >= 400)
        {
            httpResponseMessage.Dispose();
            throw MapError(status, responseContent);
        }

        httpResponseMessage.Dispose();

        // Callers that pass object, such as ReleaseAuthorizationAsync and RevokeMandateAsync, get
        // default without any parsing. An empty body also yields null, which the list methods turn
        // into an empty list.
        if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(responseContent))
            return default;

        try
        {
            return JsonConvert.DeserializeObject<T>(responseContent, _jsonSettings);
        }
        catch (Exception ex)
        {
            throw new MollieException($"Invalid Mollie response: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds the exception from Mollie's JSON error body when it parses. If the body is empty or
    /// not valid JSON, the title falls back to the status enum name, for example 404 becomes
    /// "NotFound" and an unnamed code such as 499 becomes "499", and the raw body becomes the
    /// detail.
    /// </summary>
    private static MollieException MapError(int status, string responseContent)
    {
        MollieError? error = null;

        try
        {
            if (!string.IsNullOrWhiteSpace(responseContent))
                error = JsonConvert.DeserializeObject<MollieError>(responseContent);
        }
        catch
        {
            error = null;
        }

        if (error is null)
            return new MollieException(status, ((HttpStatusCode)status).ToString(), string.IsNullOrWhiteSpace(responseContent) ? null : responseContent, null, responseContent);

        return new MollieException(status, error.Title, error.Detail, error.Field, responseContent);
    }

    private static string BuildQuery(IDictionary<string, string?> parameters)
    {
        // Parameters with null or whitespace values are dropped, and keys are escaped as well as
        // values. For example, "amount[value]" is sent as "amount%5Bvalue%5D".
        var pairs = parameters
            .Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value!)}")
            .ToList();

        // Returns an empty string when nothing is left, so callers can append the result to the
        // endpoint without ending up with a stray "?".
        return pairs.Any() ? "?" + string.Join("&", pairs) : string.Empty;
    }

    #region Payments

    public virtual async Task<Domain.Api.MolliePayment?> CreatePaymentAsync(MollieCreatePaymentRequest request, string apiKey, string? idempotencyKey = null)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        // This is the only public method that passes the caller's idempotency key through. The
        // other POST and DELETE calls get a generated one.
        return await ExecuteAsync<Domain.Api.MolliePayment>(HttpMethod.Post, MollieDefaults.PaymentsEndpoint, request, apiKey, idempotencyKey);
    }

    public virtual async Task<Domain.Api.MolliePayment?> GetPaymentAsync(string paymentId, string apiKey)
    {
        var segment = EscapeSegment(paymentId, nameof(paymentId));

        return await ExecuteAsync<Domain.Api.MolliePayment>(HttpMethod.Get, $"{MollieDefaults.PaymentsEndpoint}/{segment}", null, apiKey);
    }

    public virtual async Task<Domain.Api.MolliePayment?> CancelPaymentAsync(string paymentId, string apiKey)
    {
        var segment = EscapeSegment(paymentId, nameof(paymentId));

        // Cancelling a payment is a DELETE on the payment resource, and the API's reply is
        // deserialized as the updated payment.
        return await ExecuteAsync<Domain.Api.MolliePayment>(HttpMethod.Delete, $"{MollieDefaults.PaymentsEndpoint}/{segment}", null, apiKey);
    }

    public virtual async Task<MollieRefund?> CreateRefundAsync(string paymentId, MollieAmount amount, string? description, JObject? metadata, string apiKey)
    {
        if (amount is null)
            throw new ArgumentNullException(nameof(amount));

        var segment = EscapeSegment(paymentId, nameof(paymentId));

        var body = new MollieCreateRefundRequest
        {
            Amount = amount,
            Description = Truncate(description, MollieDefaults.DescriptionMaxLength),
            Metadata = metadata
        };

        return await ExecuteAsync<MollieRefund>(HttpMethod.Post, $"{MollieDefaults.PaymentsEndpoint}/{segment}/refunds", body, apiKey);
    }

    public virtual async Task<MollieCapture?> CreateCaptureAsync(string paymentId, MollieAmount amount, string? description, string apiKey)
    {
        var segment = EscapeSegment(paymentId, nameof(paymentId));

        var body = new MollieCreateCaptureRequest
        {
            Amount = amount,
            Description = Truncate(description, MollieDefaults.DescriptionMaxLength)
        };

        return await ExecuteAsync<MollieCapture>(HttpMethod.Post, $"{MollieDefaults.PaymentsEndpoint}/{segment}/captures", body, apiKey);
    }

    public virtual async Task ReleaseAuthorizationAsync(string paymentId, string apiKey)
    {
        var segment = EscapeSegment(paymentId, nameof(paymentId));

        // The empty anonymous object is serialized as "{}", so the POST carries a JSON body even
        // though there are no fields to send.
        await ExecuteAsync<object>(HttpMethod.Post, $"{MollieDefaults.PaymentsEndpoint}/{segment}/release-authorization", new { }, apiKey);
    }

    #endregion

    #region Methods / Profiles

    public virtual async Task<IList<MollieMethod>> GetMethodsAsync(MollieAmount? amount, string? locale, string? billingCountry, string? sequenceType, string apiKey, bool includeIssuers = false)
    {
        // When amount is null, both amount entries are null and BuildQuery drops them. The
        // resource parameter is always sent.
        var parameters = new Dictionary<string, string?>
        {
            ["amount[value]"] = amount?.Value,
            ["amount[currency]"] = amount?.Currency,
            ["locale"] = locale,
            ["billingCountry"] = billingCountry,
            ["sequenceType"] = sequenceType,
            ["resource"] = MollieDefaults.MethodsResource
        };

        if (includeIssuers)
            parameters["include"] = MollieDefaults.IssuersInclude;

        var query = BuildQuery(parameters);

        var response = await ExecuteAsync<MollieList>(HttpMethod.Get, $"{MollieDefaults.MethodsEndpoint}{query}", null, apiKey);

        // The methods come from the list response's embedded collection under the MethodsEmbedded
        // key. A null response gives an empty list instead of null.
        return response?.GetEmbedded<MollieMethod>(MollieDefaults.MethodsEmbedded) ?? new List<MollieMethod>();
    }

    public virtual async Task<IList<MollieMethod>> GetAllMethodsAsync(string? locale, string apiKey)
    {
        var parameters = new Dictionary<string, string?>
        {
            ["locale"] = locale
        };

        var query = BuildQuery(parameters);

        // Only locale narrows this call, so with no locale the request goes to the bare endpoint.
        var response = await ExecuteAsync<MollieList>(HttpMethod.Get, $"{MollieDefaults.AllMethodsEndpoint}{query}", null, apiKey);

        return response?.GetEmbedded<MollieMethod>(MollieDefaults.MethodsEmbedded) ?? new List<MollieMethod>();
    }

    public virtual async Task<MollieProfile?> GetCurrentProfileAsync(string apiKey)
    {
        return await ExecuteAsync<MollieProfile>(HttpMethod.Get, MollieDefaults.ProfilesMeEndpoint, null, apiKey);
    }

    #endregion

    #region Customers

    public virtual async Task<MollieCustomer?> CreateCustomerAsync(string? name, string? email, string? locale, JObject? metadata, string apiKey)
    {
        var body = new MollieCreateCustomerRequest
        {
            Name = Truncate(name, 255),
            Email = email,
            Locale = locale,
            Metadata = metadata
        };

        return await ExecuteAsync<MollieCustomer>(HttpMethod.Post, MollieDefaults.CustomersEndpoint, body, apiKey);
    }

    public virtual async Task<MollieCustomer?> GetCustomerAsync(string customerId, string apiKey)
    {
        var segment = EscapeSegment(customerId, nameof(customerId));

        return await ExecuteAsync<MollieCustomer>(HttpMethod.Get, $"{MollieDefaults.CustomersEndpoint}/{segment}", null, apiKey);
    }

    public virtual async Task<IList<MollieMandate>> GetMandatesAsync(string customerId, string apiKey)
    {
        var segment = EscapeSegment(customerId, nameof(customerId));

        var response = await ExecuteAsync<MollieList>(HttpMethod.Get, $"{MollieDefaults.CustomersEndpoint}/{segment}/{MollieDefaults.MandatesResource}", null, apiKey);

        // Here the embedded collection key is the same MandatesResource value used as the path
        // segment.
        return response?.GetEmbedded<MollieMandate>(MollieDefaults.MandatesResource) ?? new List<MollieMandate>();
    }

    public virtual async Task<MollieMandate?> GetMandateAsync(string customerId, string mandateId, string apiKey)
    {
        var customerSegment = EscapeSegment(customerId, nameof(customerId));
        var mandateSegment = EscapeSegment(mandateId, nameof(mandateId));

        return await ExecuteAsync<MollieMandate>(HttpMethod.Get, $"{MollieDefaults.CustomersEndpoint}/{customerSegment}/{MollieDefaults.MandatesResource}/{mandateSegment}", null, apiKey);
    }

    public virtual async Task RevokeMandateAsync(string customerId, string mandateId, string apiKey)
    {
        var customerSegment = EscapeSegment(customerId, nameof(customerId));
        var mandateSegment = EscapeSegment(mandateId, nameof(mandateId));

        await ExecuteAsync<object>(HttpMethod.Delete, $"{MollieDefaults.CustomersEndpoint}/{customerSegment}/{MollieDefaults.MandatesResource}/{mandateSegment}", null, apiKey);
    }

    /// <summary>
    /// Null and empty strings come back unchanged. Other values are trimmed before the length
    /// check, so a whitespace-only value becomes "". A 300-character value keeps its first
    /// maxLength characters.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        value = value.Trim();

        return value.Length > maxLength ? value[..maxLength] : value;
    }

    #endregion

    #endregion
}
