// Stand-in for mollie.js and its card token endpoint, used because the real ones can't be reached here.
using System.Text.RegularExpressions;
using MollieApiStub;

public static partial class MollieApiServer
{
    static void MapJs(WebApplication app, Store s)
    {
        // Real mollie.js is loaded from Mollie's own host, whereas this stub serves the script
        // from this server. The script's calls to /v1/tokens therefore go back to the same origin
        // that served it.
        app.MapGet("/v1/mollie.js", () => Results.Text(Js, "application/javascript"));
        app.MapPost("/v1/tokens", async (HttpContext c) =>
        {
            var r = await Body<TokenRequest>(c);
            var number = Regex.Replace(r.CardNumber ?? "", @"\s", "");
            var exp = Regex.Match(r.ExpiryDate ?? "", @"^\s*(0[1-9]|1[0-2])\s*/\s*(\d{2})\s*$");
            var end = exp.Success ? new DateTime(2000 + int.Parse(exp.Groups[2].Value), int.Parse(exp.Groups[1].Value), 1).AddMonths(1) : default;
            var err = !Regex.IsMatch(r.ProfileId ?? "", @"^pfl_\w+$") ? "The profile id is invalid."
                : string.IsNullOrWhiteSpace(r.CardHolder) ? "The card holder is required."
                : !Regex.IsMatch(number, @"^\d{12,19}$") ? "The card number is invalid."
                : !exp.Success ? "The expiry date is invalid (MM/YY)."
                : end <= DateTime.UtcNow ? "The card has expired."
                : !Regex.IsMatch(r.VerificationCode ?? "", @"^\d{3,4}$") ? "The CVC is invalid." : null;
            if (err != null) return J(new { error = new { message = err } }, 422);
            lock (s)
            {
                var t = NewId("tkn_");
                s.Tokens[t] = new Card { Holder = r.CardHolder.Trim(), Number = number, Expiry = end.AddDays(-1).ToString("yyyy-MM-dd", Inv) };
                return J(new { token = t }, 201);
            }
        });
    }

    /// <summary>
    /// In Mollie's real mollie.js, each mounted field is an iframe served by Mollie, so card data
    /// stays out of the shop's page. This stub instead appends plain label and input elements to
    /// the target and reads their values straight from the page. Of the options object it reads
    /// only testmode, and it ignores settings the real library takes, such as locale.
    /// </summary>
    const string Js = """
        // Stand-in for mollie.js, used because the real one can't be reached here.
        (function () {
          var me = document.currentScript || [].slice.call(document.getElementsByTagName('script')).filter(function (x) { return /mollie\.js/.test(x.src); }).pop();
          var origin = new URL(me.src, location.href).origin;
          var F = {
            cardHolder: ['Card holder', 'Name on card', /\S/],
            cardNumber: ['Card number', '1234 5678 9012 3456', /^\d{12,19}$/],
            expiryDate: ['Expiry date', 'MM/YY', /^(0[1-9]|1[0-2])\s*\/\s*\d{2}$/],
            verificationCode: ['CVC', '123', /^\d{3,4}$/]
          };
          window.Mollie = function (profileId, options) {
            if (!profileId) throw new Error('Mollie: a profile id is required');
            options = options || {};
            var inputs = {};
            function val(n) { var i = inputs[n]; return i ? i.value.replace(n === 'cardNumber' ? /\s/g : /^\s+|\s+$/g, '') : ''; }
            return {
              createComponent: function (type) {
                var names = type === 'card' ? Object.keys(F) : F[type] ? [type] : null, handlers = {};
                if (!names) throw new Error('Mollie: unknown component type ' + type);
                function emit(n, e) { (handlers[n] || []).forEach(function (fn) { fn(e); }); }
                return {
                  mount: function (target) {
                    var el = typeof target === 'string' ? document.querySelector(target) : target;
                    if (!el) throw new Error('Mollie: element to mount on not found');
                    names.forEach(function (n) {
                      var l = document.createElement('label'), i = document.createElement('input');
                      l.textContent = F[n][0] + ' '; i.placeholder = F[n][1]; i.autocomplete = 'off'; i.setAttribute('data-mollie', n);
                      i.addEventListener('input', function () {
                        var ok = F[n][2].test(val(n));
                        emit('change', { dirty: true, touched: true, valid: ok, error: ok ? undefined : F[n][0] + ' is invalid' });
                      });
                      i.addEventListener('focus', function () { emit('focus', {}); });
                      i.addEventListener('blur', function () { emit('blur', {}); });
                      l.appendChild(i); el.appendChild(l); inputs[n] = i;
                    });
                  },
                  unmount: function () { names.forEach(function (n) { if (inputs[n]) { inputs[n].parentNode.remove(); delete inputs[n]; } }); },
                  addEventListener: function (n, fn) { (handlers[n] = handlers[n] || []).push(fn); }
                };
              },
              createToken: function () {
                var body = { profileId: profileId, testmode: !!options.testmode };
                Object.keys(F).forEach(function (n) { body[n] = val(n); });
                return fetch(origin + '/v1/tokens', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) })
                  .then(function (r) { return r.json(); })
                  .then(function (j) { return j.token ? { token: j.token } : { error: j.error || { message: 'No token was created' } }; },
                    function () { return { error: { message: 'The payment server could not be reached' } }; });
              }
            };
          };
        })();
        """;
}
