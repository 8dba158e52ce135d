using System.Linq;

namespace MelveVo.Plugin.Payments.MolliePayment.Helpers;

/// <summary>
/// Maps nopCommerce language culture codes to Mollie SDK locale strings.
/// Mollie locales use the Language_COUNTRY format.
/// </summary>
public static class MollieLocaleHelper
{
    /// <summary>
    /// Locales supported by Mollie's Hosted Payment Page.
    /// </summary>
    public static readonly string[] SupportedLocales =
    [
        "ar_AE", "ar_EG", "ar_SA", "bg_BG", "cs_CZ", "da_DK", "de_AT", "de_CH", "de_DE",
        "el_GR", "en_AU", "en_GB", "en_NZ", "en_US", "es_ES", "es_CO", "es_MX", "et_EE",
        "fi_FI", "fr_BE", "fr_FR", "hr_HR", "hu_HU", "is_IS", "it_IT", "ja_JP", "kn_IN",
        "lt_LT", "nb_NO", "nl_BE", "nl_NL", "pl_PL", "sv_SE"
    ];

    /// <summary>
    /// Maps a nopCommerce language culture (e.g. "en-US", "fr-FR") to a Mollie SDK locale.
    /// Falls back to a language-only match, or null when nothing matches.
    /// </summary>
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
            return null;

        // Normalize: "en-US" → "en_US", "fr-FR" → "fr_FR"
        var normalized = languageCulture.Trim().Replace('-', '_');

        // Exact match (case-insensitive)
        var exact = SupportedLocales.FirstOrDefault(l => l.Equals(normalized, System.StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;

        // Language-only match: extract "en" from "en_US"
        var language = normalized.Split('_')[0].ToLowerInvariant();

        // Language aliases: Norwegian → Norwegian Bokmål
        if (language is "no" or "nob")
            language = "nb";

        // Try common country defaults first (e.g. "fr" → "fr_FR", "de" → "de_DE")
        var preferred = $"{language}_{language.ToUpperInvariant()}";
        var defaultMatch = SupportedLocales.FirstOrDefault(l => l.Equals(preferred, System.StringComparison.OrdinalIgnoreCase));
        if (defaultMatch != null)
            return defaultMatch;

        // Portuguese falls back to Brazilian Portuguese
        if (language == "pt")
            return "pt_BR";

        // Fall back to first locale starting with the language code
        return SupportedLocales.FirstOrDefault(l => l.StartsWith(language + '_', System.StringComparison.OrdinalIgnoreCase));
    }
}
