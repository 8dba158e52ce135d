/*
 * Turns a payment record returned by the Mollie API into at most two readable lines, "Paid with"
 * and "Payer account", for an order note and into a single log line. GetData copies the status,
 * method and detail fields into a flat PaymentData object. FormatPaidWith and FormatPayerAccount
 * each use UsesCard to choose a card path or a method path. Along the way, codes are turned into
 * names through case-insensitive lookup tables, with title-casing as the fallback. GetValues keeps
 * only the non-blank results, and FormatOrderNote writes them under a heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelveVo.Plugin.Payments.MolliePayment.Domain.Api;
using MelveVo.Plugin.Payments.MolliePayment.Services;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.MolliePayment.Helpers
{
    public static class PaymentDetailsHelper
    {
        public const string PaidWithName = "Paid with";
        public const string PayerAccountName = "Payer account";
        public const string OrderNoteTitle = "Mollie payment details";

        /// <summary>
        /// Holds the two labels GetValues can emit, in the same order GetValues adds them: "Paid
        /// with" first, then "Payer account".
        /// </summary>
        public static readonly string[] AllNames = new[]
        {
            PaidWithName,
            PayerAccountName
        };

        /// <summary>
        /// Keys are matched ignoring case, so "IDEAL" and "ideal" both find "iDEAL". Codes missing
        /// from this table are not dropped: Translate falls back to ToTitle, so "newmethod" is
        /// shown as "Newmethod".
        /// </summary>
        private static readonly Dictionary<string, string> MethodNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["creditcard"] = "Credit card",
            ["applepay"] = "Apple Pay",
            ["paypal"] = "PayPal",
            ["bancontact"] = "Bancontact",
            ["banktransfer"] = "Bank transfer",
            ["belfius"] = "Belfius",
            ["in3"] = "in3",
            ["kbc"] = "KBC/CBC",
            ["directdebit"] = "SEPA Direct Debit",
            ["swish"] = "Swish",
            ["revolut"] = "Revolut",
            ["klarna"] = "Klarna",
            ["klarnapaylater"] = "Klarna Pay Later",
            ["klarnapaynow"] = "Klarna Pay Now",
            ["klarnasliceit"] = "Klarna Slice It",
            ["billie"] = "Billie",
            ["riverty"] = "Riverty",
            ["ideal"] = "iDEAL",
            ["mybank"] = "MyBank",
            ["sofort"] = "Sofort",
            ["eps"] = "EPS",
            ["giropay"] = "Giropay",
            ["przelewy24"] = "Przelewy24",
            ["twint"] = "TWINT",
            ["multibanco"] = "Multibanco",
            ["trustly"] = "Trustly",
            ["mbway"] = "MB WAY",
            ["bizum"] = "Bizum",
            ["satispay"] = "Satispay",
            ["paybybank"] = "Pay by Bank",
            ["blik"] = "BLIK",
            ["almaPayLater"] = "Alma - Pay Later",
            ["alma3x"] = "Alma - Pay in 3",
            ["alma4x"] = "Alma - Pay in 4",
            ["voucher"] = "Voucher",
            ["giftcard"] = "Gift card"
        };

        /// <summary>
        /// Used both for the wallet detail and for the Apple Pay and PayPal method ids. The
        /// comparer ignores case, so the differently cased keys still match "applepay" or "paypal".
        /// </summary>
        private static readonly Dictionary<string, string> WalletNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["applepay"] = "Apple Pay",
            ["PayPal"] = "PayPal"
        };

        /// <summary>
        /// These names are lower case because they appear inside the bracketed card qualifier, as
        /// in "(debit card consumer secured)". The value "unknown" becomes plain "card".
        /// </summary>
        private static readonly Dictionary<string, string> FundingSourceNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["credit"] = "credit card",
            ["debit"] = "debit card",
            ["prepaid"] = "prepaid card",
            ["unknown"] = "card"
        };

        /// <summary>
        /// A flat copy of the fields the formatters read. Any property may be null, and the
        /// formatters treat null, empty and whitespace alike.
        /// </summary>
        public class PaymentData
        {
            public string PaymentId { get; set; }
            public string Status { get; set; }
            public string Method { get; set; }

            public string Wallet { get; set; }
            public string CardLabel { get; set; }
            public string CardNumber { get; set; }
            public string CardHolder { get; set; }
            public string CardAudience { get; set; }
            public string CardFunding { get; set; }
            public string CardSecurity { get; set; }
            public string ConsumerName { get; set; }
            public string ConsumerAccount { get; set; }
            public string ConsumerBic { get; set; }
            public string PayPalPayerId { get; set; }
            public string VoucherIssuer { get; set; }
            public string GiftCardIssuer { get; set; }
            public string RemainderMethod { get; set; }
        }

        /// <summary>
        /// Returns null for a null payment. Each formatter accepts null, returning null, or an
        /// empty list from GetValues, so the result can be passed on without a check.
        /// </summary>
        public static PaymentData GetData(Domain.Api.MolliePayment payment)
        {
            if (payment == null)
            {
                return null;
            }

            return new PaymentData
            {
                PaymentId = payment.Id,
                Status = payment.Status,
                Method = payment.Method,
                Wallet = payment.GetDetail("wallet"),
                CardLabel = payment.GetDetail("cardLabel"),
                CardNumber = payment.GetDetail("cardNumber"),
                CardHolder = payment.GetDetail("cardHolder"),
                CardAudience = payment.GetDetail("cardAudience"),
                CardFunding = payment.GetDetail("cardFunding"),
                CardSecurity = payment.GetDetail("cardSecurity"),
                ConsumerName = payment.GetDetail("consumerName"),
                ConsumerAccount = payment.GetDetail("consumerAccount"),
                ConsumerBic = payment.GetDetail("consumerBic"),
                PayPalPayerId = payment.GetDetail("paypalPayerId"),
                VoucherIssuer = payment.GetDetail("issuer"),
                GiftCardIssuer = GetGiftCardIssuer(payment.Details),
                RemainderMethod = payment.GetDetail("remainderMethod")
            };
        }

        /// <summary>
        /// Only the first entry of the giftCards array is read. The result is null when details is
        /// null, giftCards is not an array or is empty, the first entry is not an object, or its
        /// issuer is not a JSON string.
        /// </summary>
        private static string GetGiftCardIssuer(JObject details)
        {
            var giftCards = details?["giftCards"] as JArray;
            if (giftCards == null)
            {
                return null;
            }

            var firstGiftCard = giftCards.FirstOrDefault() as JObject;
            var issuer = firstGiftCard?["issuer"];

            if (issuer == null || issuer.Type != JTokenType.String)
            {
                return null;
            }

            return issuer.Value<string>();
        }

        /// <summary>
        /// Lower-cases before title-casing because TextInfo.ToTitleCase leaves all-upper-case words
        /// unchanged. Example: " bank_transfer-x " becomes "bank transfer x" and then "Bank
        /// Transfer X".
        /// </summary>
        private static string ToTitle(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalizedValue = value.Trim()
                .Replace('_', ' ')
                .Replace('-', ' ')
                .ToLowerInvariant();

            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalizedValue);
        }

        /// <summary>
        /// The trimmed value is used for the lookup. On a miss, the untrimmed value goes to
        /// ToTitle, which trims it itself, so the outcome is the same. Blank input gives null,
        /// never a title-cased empty string.
        /// </summary>
        private static string Translate(Dictionary<string, string> map, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return map.TryGetValue(value.Trim(), out var name)
                ? name
                : ToTitle(value);
        }

        public static string GetMethodName(string method)
        {
            return Translate(MethodNames, method);
        }

        /// <summary>
        /// Example: "some_issuer" becomes "Some Issuer", while "ABC Cards" is kept as is because it
        /// differs from its lower-case form.
        /// </summary>
        private static string NormalizeIssuer(string issuer)
        {
            if (string.IsNullOrWhiteSpace(issuer))
            {
                return null;
            }

            issuer = issuer.Trim();

            // Issuers that already contain upper case letters are kept as they are.
            if (issuer != issuer.ToLowerInvariant())
            {
                return issuer;
            }

            return ToTitle(issuer);
        }

        /// <summary>
        /// A null method trims to null, and string.Equals(null, target) is false for any non-null
        /// target, so a missing method never matches.
        /// </summary>
        private static bool IsMethod(string method, string target)
        {
            return string.Equals(method?.Trim(), target, StringComparison.OrdinalIgnoreCase);
        }

        private static string CollapseText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Strips every non-digit first, so "**** **** **** 1234" gives "1234". Inputs with four or
        /// fewer digits are returned whole, and inputs with no digits at all give null.
        /// </summary>
        private static string GetLastDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var digits = new string(value.Where(char.IsDigit).ToArray());

            if (digits.Length == 0)
            {
                return null;
            }

            return digits.Length <= 4
                ? digits
                : digits.Substring(digits.Length - 4);
        }

        /// <summary>
        /// Removes spaces and punctuation and upper-cases the rest before masking. A value that
        /// already contains "*" skips this step and is returned only trimmed.
        /// </summary>
        public static string MaskAccount(string account)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return null;
            }

            // Already masked by Mollie - use as is.
            if (account.Contains("*"))
            {
                return account.Trim();
            }

            var normalized = new string(account.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

            if (normalized.Length == 0)
            {
                return null;
            }

            // Despite its name, this holds the last four characters of the normalized value, and
            // they may include letters.
            var lastDigits = normalized.Length > 4
                ? normalized.Substring(normalized.Length - 4)
                : normalized;

            // IBAN (2 letters country code plus 2 check digits).
            if (normalized.Length >= 8
                && char.IsLetter(normalized[0])
                && char.IsLetter(normalized[1])
                && char.IsDigit(normalized[2])
                && char.IsDigit(normalized[3]))
            {
                return "**" + lastDigits;
            }

            // Any other account number keeps its first two and last four characters.
            return normalized.Substring(0, 2) + "**" + lastDigits;
        }

        /// <summary>
        /// Takes the card path for the credit-card method id. It also does so when the method is
        /// blank but a card label or number is present, so card details without a method still read
        /// as a card.
        /// </summary>
        private static bool UsesCard(PaymentData data)
        {
            return IsMethod(data.Method, MollieMethodId.CreditCard)
                || (string.IsNullOrWhiteSpace(data.Method)
                    && (!string.IsNullOrWhiteSpace(data.CardLabel) || !string.IsNullOrWhiteSpace(data.CardNumber)));
        }

        /// <summary>
        /// A wallet detail takes priority over the method. The method is only used here for the
        /// Apple Pay and PayPal ids. A null result makes FormatPaidWith fall back to "Card".
        /// </summary>
        private static string GetPaidWithBase(PaymentData data)
        {
            if (!string.IsNullOrWhiteSpace(data.Wallet))
            {
                return Translate(WalletNames, data.Wallet);
            }

            if (IsMethod(data.Method, MollieMethodId.ApplePay) || IsMethod(data.Method, MollieMethodId.PayPal))
            {
                return Translate(WalletNames, data.Method);
            }

            return null;
        }

        /// <summary>
        /// Builds a text such as "Label ···· 1234 (debit card consumer secured)". Label and last
        /// digits come first, then the qualifiers in brackets. When only qualifiers exist, they are
        /// joined without brackets, and when neither part has anything the result is null.
        /// </summary>
        private static string GetCardPart(PaymentData data, bool hasWallet)
        {
            var firstPart = new List<string>();

            var label = CollapseText(data.CardLabel);
            if (!string.IsNullOrEmpty(label))
            {
                firstPart.Add(label);
            }

            var number = GetLastDigits(data.CardNumber);
            if (!string.IsNullOrEmpty(number))
            {
                firstPart.Add("···· " + number);
            }

            var secondPart = new List<string>();

            var funding = Translate(FundingSourceNames, data.CardFunding);
            if (!string.IsNullOrEmpty(funding))
            {
                secondPart.Add(funding);
            }

            // Only the "consumer" audience is mentioned. Any other audience value adds nothing.
            if (IsMethod(data.CardAudience, "consumer"))
            {
                secondPart.Add("consumer");
            }

            // "3dsecure" gives "secured". "normal" gives "unsecured" only without a wallet, so a
            // wallet payment is never labelled unsecured. Any other value adds nothing.
            if (IsMethod(data.CardSecurity, "3dsecure"))
            {
                secondPart.Add("secured");
            }
            else if (IsMethod(data.CardSecurity, "normal") && !hasWallet)
            {
                secondPart.Add("unsecured");
            }

            if (!firstPart.Any() && !secondPart.Any())
            {
                return null;
            }

            var cardPart = string.Join(" ", firstPart);

            if (secondPart.Any())
            {
                cardPart = string.IsNullOrEmpty(cardPart)
                    ? string.Join(" ", secondPart)
                    : cardPart + " (" + string.Join(" ", secondPart) + ")";
            }

            return cardPart;
        }

        /// <summary>
        /// Card path example: wallet "applepay", number ending 4242, funding "credit" and security
        /// "normal" give "Apple Pay ···· 4242 (credit card)". On the method path, a blank or
        /// missing method returns null at once, so no remainder is appended.
        /// </summary>
        public static string FormatPaidWith(PaymentData data)
        {
            if (data == null)
            {
                return null;
            }

            string result;

            if (UsesCard(data))
            {
                var walletName = GetPaidWithBase(data);
                var cardPart = GetCardPart(data, !string.IsNullOrEmpty(walletName));

                var baseName = walletName ?? "Card";

                result = string.IsNullOrEmpty(cardPart)
                    ? baseName
                    : baseName + " " + cardPart;
            }
            else
            {
                result = GetMethodName(data.Method);

                if (string.IsNullOrEmpty(result))
                {
                    return null;
                }

                if (IsMethod(data.Method, MollieMethodId.CreditCard))
                {
                    var last4 = GetLastDigits(data.CardNumber);
                    if (!string.IsNullOrEmpty(last4))
                    {
                        result = result + " ···· " + last4;
                    }
                }
                else if (IsMethod(data.Method, MollieMethodId.Voucher))
                {
                    var issuer = NormalizeIssuer(data.VoucherIssuer);
                    if (!string.IsNullOrEmpty(issuer))
                    {
                        result = result + " " + issuer;
                    }
                }
                else if (IsMethod(data.Method, MollieMethodId.GiftCard))
                {
                    var issuer = NormalizeIssuer(data.GiftCardIssuer);
                    if (!string.IsNullOrEmpty(issuer))
                    {
                        result = result + " " + issuer;
                    }
                }
            }

            // Applied on both paths. A remainder method adds a suffix, for example "Gift card Some
            // Issuer (+ Credit card)".
            var remainderName = GetMethodName(data.RemainderMethod);
            if (!string.IsNullOrEmpty(remainderName))
            {
                result = result + " (+ " + remainderName + ")";
            }

            return result;
        }

        /// <summary>
        /// Card payments report only the cardholder name with a "(cardholder)" suffix and ignore
        /// the consumer fields. Other payments list the consumer name and the masked account, then
        /// either the PayPal payer ID or the BIC, one per line, separated by "\n".
        /// </summary>
        public static string FormatPayerAccount(PaymentData data)
        {
            if (data == null)
            {
                return null;
            }

            if (UsesCard(data))
            {
                var cardHolder = CollapseText(data.CardHolder);
                return string.IsNullOrEmpty(cardHolder) ? null : cardHolder + " (cardholder)";
            }

            var lines = new List<string>();

            var holder = CollapseText(data.ConsumerName);
            if (!string.IsNullOrEmpty(holder))
            {
                lines.Add(holder);
            }

            var account = MaskAccount(data.ConsumerAccount);
            if (!string.IsNullOrEmpty(account))
            {
                lines.Add(account);
            }

            // PayPal returns early, so a BIC is never added for PayPal payments.
            if (IsMethod(data.Method, MollieMethodId.PayPal))
            {
                var payerId = CollapseText(data.PayPalPayerId);
                if (string.IsNullOrEmpty(payerId))
                {
                    return lines.Any() ? string.Join("\n", lines) : null;
                }

                // The "(buyer)" tag is added only when the payer ID follows other lines. On its
                // own it reads just "PayPal Payer ID: ...".
                return lines.Any()
                    ? string.Join("\n", lines) + "\nPayPal Payer ID: " + payerId + " (buyer)"
                    : "PayPal Payer ID: " + payerId;
            }

            var bic = CollapseText(data.ConsumerBic);
            if (!string.IsNullOrEmpty(bic))
            {
                lines.Add("BIC: " + bic);
            }

            return lines.Any() ? string.Join("\n", lines) : null;
        }

        /// <summary>
        /// Returns zero to two pairs, "Paid with" before "Payer account". Formatted values that are
        /// null or whitespace are skipped, so callers never receive blank entries.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetValues(PaymentData data)
        {
            var values = new List<KeyValuePair<string, string>>();

            // This local function closes over values, so every accepted pair goes into the list
            // that is returned.
            void Add(string name, string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values.Add(new KeyValuePair<string, string>(name, value));
                }
            }

            if (data == null)
            {
                return values;
            }

            Add(PaidWithName, FormatPaidWith(data));
            Add(PayerAccountName, FormatPayerAccount(data));

            return values;
        }

        /// <summary>
        /// Returns null for a null or empty list, so a note never consists of the heading alone.
        /// AppendLine ends every line with Environment.NewLine, while a payer account value may
        /// itself contain "\n" and span several lines.
        /// </summary>
        public static string FormatOrderNote(List<KeyValuePair<string, string>> values)
        {
            if (values == null || !values.Any())
            {
                return null;
            }

            var sb = new StringBuilder();
            sb.AppendLine(OrderNoteTitle);

            foreach (var item in values)
            {
                sb.AppendLine($"{item.Key}: {item.Value}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Safe with null data, since every field then prints empty. It writes status, method and
        /// card descriptors, but not the card number, cardholder, consumer name, account or BIC.
        /// </summary>
        public static string FormatLogDetails(PaymentData data)
        {
            return $"paymentId={data?.PaymentId}, status={data?.Status}, method={data?.Method}, " +
                   $"wallet={data?.Wallet}, cardLabel={data?.CardLabel}, cardSecurity={data?.CardSecurity}, " +
                   $"cardAudience={data?.CardAudience}, cardFunding={data?.CardFunding}, remainderMethod={data?.RemainderMethod}";
        }
    }
}
