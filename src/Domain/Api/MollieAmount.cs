/*
 * An amount as Mollie writes it: the value as a string with the currency's decimals, and the
 * ISO currency code.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Payments.MolliePayment.Domain.Api
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MollieAmount
    {
        /// <summary>
        /// Currencies written without decimals; every other code uses two.
        /// </summary>
        private static readonly string[] ZeroDecimalCurrencies = ["JPY", "ISK", "KRW"];

        public string Value { get; set; }
        public string Currency { get; set; }

        public static int GetDecimals(string currencyCode)
        {
            // The comparison ignores letter case. A null code counts as unknown and so gets 2.
            return ZeroDecimalCurrencies.Contains((currencyCode ?? "").ToUpperInvariant()) ? 0 : 2;
        }

        public static decimal RoundAmount(decimal amount, string currencyCode)
        {
            // Halves round away from zero: 2.345 EUR gives 2.35, and 1234.5 JPY gives 1235.
            return Math.Round(amount, GetDecimals(currencyCode), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes exactly the currency's decimals in invariant culture, so 10 EUR becomes "10.00"
        /// with a dot. The code is upper-cased, and a null code stays null.
        /// </summary>
        public static MollieAmount Create(decimal amount, string currencyCode)
        {
            var decimals = GetDecimals(currencyCode);
            return new MollieAmount
            {
                Value = RoundAmount(amount, currencyCode).ToString("F" + decimals, CultureInfo.InvariantCulture),
                Currency = currencyCode?.ToUpperInvariant()
            };
        }

        public decimal ToDecimal()
        {
            // Returns 0 when Value is null or is not an invariant-culture number.
            return decimal.TryParse(Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : decimal.Zero;
        }

        public override string ToString()
        {
            return $"{Value} {Currency}";
        }
    }
}
