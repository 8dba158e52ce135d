/*
 * Test harness for the plug-in. On first use it starts a MollieApiServer on a free loopback port
 * and publishes its API and script URLs as environment variables. Each Shop then starts its own
 * StoreHostApp, optionally installs the plug-in and saves its settings through the admin pages.
 * Browser drives those pages and Mollie's checkout through one cookie-keeping HttpClient,
 * following redirects itself so it knows the current URL and status. FormFields scrapes a page's
 * form so ConfigureAsync can post it back with overrides.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelveVo.Plugin.Payments.MolliePayment.Tests;

/// <summary>
/// DisableParallelization keeps these tests from overlapping, since they share environment
/// variables and one Mollie server.
/// </summary>
[CollectionDefinition("shop", DisableParallelization = true)]
public class ShopCollection { }

/// <summary>
/// One example store host on loopback per test, against one Mollie stand-in for the whole run (the
/// plug-in reads Mollie's address once, from the environment), and a browser with cookies.
/// </summary>
public sealed class Shop : IAsyncDisposable
{
    public const string ApiKey = "test_shopkey1234567890";
    /// <summary>
    /// Lazy starts the server and sets the variables at most once per process; port 0 lets the OS
    /// pick a free port, read back from Urls.
    /// </summary>
    private static readonly Lazy<Task<string>> MollieUrl = new(async () =>
    {
        var mollie = MollieApiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await mollie.StartAsync();
        var url = mollie.Urls.First();
        Environment.SetEnvironmentVariable("MOLLIE_API_BASE_URL", url + "/v2/");
        Environment.SetEnvironmentVariable("MOLLIE_COMPONENTS_SCRIPT_URL", url + "/v1/mollie.js");
        return url;
    });

    private WebApplication _app;
    public string Url { get; private set; }
    /// <summary>
    /// Blocks on the task's result; StartAsync awaits it first, so by then it is complete.
    /// </summary>
    public static string Mollie => MollieUrl.Value.Result;
    public Browser Browser { get; private set; }
    public IServiceProvider Services => _app.Services;

    public static async Task<Shop> StartAsync(bool install = true, Dictionary<string, string> settings = null)
    {
        // Awaited before the store host is built so the environment variables exist when the
        // plug-in reads them.
        await MollieUrl.Value;
        var shop = new Shop { _app = StoreHostApp.Build(["--urls", "http://127.0.0.1:0"]) };
        await shop._app.StartAsync();
        shop.Url = shop._app.Urls.First();
        shop.Browser = new Browser(shop.Url);
        if (install)
        {
            // Installs the plug-in through the admin plug-in page, then saves the Configure page
            // with the sandbox key and any given settings.
            await shop.Browser.PostAsync("/admin/plugin", new Dictionary<string, string> { ["systemName"] = "MolliePayments", ["op"] = "install" });
            await shop.ConfigureAsync(settings);
        }
        return shop;
    }

    /// <summary>Saves the Configure page (as it is now, or a page already shown) with the given fields over its values.</summary>
    public async Task<string> ConfigureAsync(Dictionary<string, string> settings = null, string page = null)
    {
        page ??= await Browser.GetAsync("/Admin/MolliePaymentSettings/Configure");
        // Defaults are applied first and settings override them. Page fields with the same key are
        // dropped and these values appended. A null value removes the field from the post
        // entirely.
        var values = new Dictionary<string, string> { ["ApiKey"] = ApiKey, ["UseSandbox"] = "true", ["save"] = "save" };
        foreach (var (key, value) in settings ?? new())
            values[key] = value;
        var form = Browser.FormFields(page).Where(f => !values.ContainsKey(f.Key)).Concat(values.Where(v => v.Value != null));
        return await Browser.PostAsync("/Admin/MolliePaymentSettings/Configure", form);
    }

    /// <summary>
    /// Each call opens a new scope, so scoped services are new per call.
    /// </summary>
    public T Get<T>() => _app.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// A browser: keeps cookies per host, follows redirects across the store and Mollie's pages.
/// </summary>
public sealed class Browser
{
    private readonly HttpClient _client;
    public Uri Current { get; private set; }
    public HttpStatusCode Status { get; private set; }

    public Browser(string baseUrl)
    {
        // Automatic redirects are off so SendAsync follows them by hand and records each hop's
        // URL. One cookie container serves every host.
        _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
        Current = new Uri(baseUrl);
    }

    /// <summary>
    /// Relative URLs resolve against Current, the last URL requested, so PayAsync can post back to
    /// the page it is on.
    /// </summary>
    public Task<string> GetAsync(string url) => SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(Current, url)));

    public Task<string> PostAsync(string url, IEnumerable<KeyValuePair<string, string>> form, bool ajax = false)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Current, url)) { Content = new FormUrlEncodedContent(form) };
        if (ajax)
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
        return SendAsync(request);
    }

    private async Task<string> SendAsync(HttpRequestMessage request)
    {
        for (var hops = 0; ; hops++)
        {
            // A non-3xx response returns its body. A 3xx response is followed as a GET to its
            // Location, resolved against the URL just requested. After more than ten hops the
            // redirect body itself is returned, so at most twelve requests are made.
            var response = await _client.SendAsync(request);
            Current = request.RequestUri;
            Status = response.StatusCode;
            if ((int)response.StatusCode is < 300 or >= 400 || hops > 10)
                return await response.Content.ReadAsStringAsync();
            request = new HttpRequestMessage(HttpMethod.Get, new Uri(Current, response.Headers.Location!));
        }
    }

    /// <summary>The Mollie payment id of the hosted checkout page the browser is on.</summary>
    public string PaymentId => Regex.Match(Current.AbsolutePath, "/checkout/(tr_\\w+)").Groups[1].Value;

    /// <summary>Chooses an outcome on Mollie's hosted checkout page.</summary>
    public Task<string> PayAsync(string action = "pay", string method = "creditcard") =>
        PostAsync(Current.AbsolutePath, Steps.PayForm(action, method));

    /// <summary>The fields a browser would post from the page's form, in order; checkboxes as checked.</summary>
    public List<KeyValuePair<string, string>> FormFields(string html)
    {
        // Inputs without a name, submit and button inputs, and unchecked checkboxes or radios are
        // skipped. A checked box without a value posts "on".
        var form = new List<KeyValuePair<string, string>>();
        foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
        {
            var tag = input.Value;
            var (name, type) = (Attr(tag, "name"), Attr(tag, "type"));
            if (name == null || type is "submit" or "button" || (type is "checkbox" or "radio" && !Regex.IsMatch(tag, "\\schecked")))
                continue;
            // A hidden input whose name is already collected, such as one following a checked
            // checkbox of that name, is dropped so the name is posted once.
            if (type == "hidden" && form.Any(f => f.Key == name))
                continue;
            form.Add(new(name, WebUtility.HtmlDecode(Attr(tag, "value") ?? "on")));
        }
        foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Groups[2].Value, "<option[^>]*>");
            // A select posts the option marked selected, otherwise its first option. An option
            // without a value attribute posts null.
            var chosen = options.FirstOrDefault(o => o.Value.Contains("selected")) ?? options.FirstOrDefault();
            if (chosen != null)
                form.Add(new(select.Groups[1].Value, Attr(chosen.Value, "value")));
        }
        // Textarea text is HTML-decoded after dropping leading line breaks.
        foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            form.Add(new(area.Groups[1].Value, WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\r', '\n'))));
        return form;
    }

    private static string Attr(string tag, string name)
    {
        // Only double-quoted attributes preceded by whitespace match; any other form yields null.
        var match = Regex.Match(tag, $"\\s{name}=\"([^\"]*)\"");
        return match.Success ? match.Groups[1].Value : null;
    }
}
