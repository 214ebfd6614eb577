/*
 * Splits a raw phone number into country dial prefix, area code and subscriber part, and adds a
 * country name, region label, mobile flag and line type. The async entry reads the connector
 * settings, maps the configured default dial code to a country code and calls the synchronous
 * path. That path normalizes through the injected normalizer, or strips everything except digits
 * and '+' if the normalizer gives no E.164 value. It then matches the country in the static prefix
 * table, cuts that prefix off, drops leading zeros and passes the rest to a per-country splitter.
 * Germany, Austria, Switzerland and Italy have their own rules and lookup tables, and any other
 * country gets a generic cut.
 */
using System.Text.RegularExpressions;
using LormeVio.Connector.MicroSip.Windows.Services.NumberResearch.AreaCodes;

namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

/// <summary>
/// Zerlegt eine Telefonnummer in Ländervorwahl, Ortsvorwahl und Teilnehmernummer.
/// Unterstützt die wichtigsten europäischen Länder (DE, AT, CH, IT, FR, NL, …).
/// </summary>
public sealed class PhoneNumberDecomposer
{
    private readonly SmartPhoneNormalizer _normalizer;
    private readonly IConnectorSettingsStore _settingsStore;

    public PhoneNumberDecomposer(
        SmartPhoneNormalizer normalizer,
        IConnectorSettingsStore settingsStore)
    {
        _normalizer    = normalizer;
        _settingsStore = settingsStore;
    }

    /// <summary>Zerlegt eine Rohnummer in ihre Bestandteile.</summary>
    public async Task<NumberDecomposition> DecomposeAsync(
        string rawPhone,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        // The settings are read on each async call, and only their dial code is used here, to
        // choose the fallback country.
        return Decompose(rawPhone, ResolveDefaultCountryIso(settings));
    }

    /// <summary>Synchrone Version – ermittelt das Land selbst.</summary>
    public NumberDecomposition Decompose(string rawPhone, string defaultCountryIso)
    {
        // A null or all-whitespace input yields the empty result; its Input holds the trimmed
        // text ("" for null) and its LineType is "unknown".
        var input = rawPhone?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input))
            return Empty(input);

        // A new context is made for each call and is dropped after normalizing.
        var context    = new NormalizationContext();
        var normResult = _normalizer.Normalize(input, context, defaultCountryIso);

        // E.164 mit möglichem '+'-Prefix
        var e164 = string.IsNullOrWhiteSpace(normResult.E164)
            ? NonDigitOrPlus.Replace(input, string.Empty)
            : normResult.E164;

        // The shown prefix table wins over the normalizer's country. The normalizer's country,
        // then the default, is used only when no prefix matches.
        var (detectedCountryIso, dialingCode, countryName)
            = ResolveCountry(e164, normResult.DetectedCountry ?? defaultCountryIso);

        // Nationale Nummer ohne Ländervorwahl: +49301234567 → 301234567
        var nationalDigits = !string.IsNullOrEmpty(dialingCode) && e164.StartsWith(dialingCode, StringComparison.Ordinal)
            ? e164[dialingCode.Length..]
            : e164.TrimStart('+');

        // Example: "+49301234567" matches "+49", so the national digits are "301234567", and
        // SplitGerman then tries the prefixes "30123", "3012", "301" and "30" against the German
        // table.
        var (areaCode, area, isMobile, numberType)
            = SplitAreaCode(detectedCountryIso, nationalDigits);

        var subscriber = !string.IsNullOrEmpty(areaCode)
            ? nationalDigits[areaCode.Length..]
            : nationalDigits;

        return new NumberDecomposition(
            Input:             input,
            Normalized:        e164,
            CountryDialPrefix: dialingCode,
            CountryName:       countryName,
            CountryIso:        detectedCountryIso,
            AreaCode:          areaCode,
            RegionName:        area,
            SubscriberNumber:  subscriber,
            IsMobile:          isMobile,
            LineType:          numberType);
    }

    // ────────────────────────────────────────────────────────────────────────
    // Interne Logik
    // ────────────────────────────────────────────────────────────────────────

    private static NumberDecomposition Empty(string input)
        => new(input, string.Empty, string.Empty, string.Empty, string.Empty,
               string.Empty, string.Empty, string.Empty, false, "unknown");

    /// <summary>
    /// A leading '+' is removed, so "+41" and "41" both map to CH. A missing code becomes "49", and
    /// an unlisted code also falls back to DE.
    /// </summary>
    private static string ResolveDefaultCountryIso(Models.ConnectorSettings settings)
    {
        // Aus der bereits konfigurierten Landesvorwahl ableiten
        var dialing = settings.PhoneDefaultCountryCode?.TrimStart('+') ?? "49";
        return dialing switch
        {
            "49"  => "DE",
            "41"  => "CH",
            "43"  => "AT",
            "39"  => "IT",
            "33"  => "FR",
            "31"  => "NL",
            "44"  => "UK",
            "32"  => "BE",
            "34"  => "ES",
            "351" => "PT",
            "48"  => "PL",
            "352" => "LU",
            "423" => "LI",
            "1"   => "US",
            _     => "DE",
        };
    }

    private static (string isoCode, string dialingCode, string countryName) ResolveCountry(
        string e164, string fallbackIso)
    {
        // The first match in list order wins, so three-digit prefixes are listed first. Because
        // every prefix includes '+', a number without a leading '+' never matches here.
        foreach (var (iso, prefix, name) in CountryPrefixes)
        {
            if (!string.IsNullOrEmpty(prefix) && e164.StartsWith(prefix, StringComparison.Ordinal))
                return (iso, prefix, name);
        }

        // Fallback auf Land aus Einstellungen
        var isoCode = string.IsNullOrWhiteSpace(fallbackIso) ? "DE" : fallbackIso.ToUpperInvariant();
        // If no entry has this ISO code, FirstOrDefault returns a tuple of nulls. The dial prefix
        // then becomes empty and the name becomes the ISO code, so a fallback of "se" gives ("SE",
        // "", "SE").
        var match = CountryPrefixes.FirstOrDefault(entry => string.Equals(entry.iso, isoCode, StringComparison.OrdinalIgnoreCase));
        return (isoCode, match.prefix ?? string.Empty, match.name ?? isoCode);
    }

    private static (string areaCode, string area, bool isMobile, string numberType) SplitAreaCode(
        string countryIso, string nationalNumber)
    {
        // Trunk zeros are removed before splitting, so "0301234567" becomes "301234567". A number
        // made only of zeros ends as the "unknown" result.
        var digits = nationalNumber.TrimStart('0');
        if (string.IsNullOrEmpty(digits))
            return (string.Empty, string.Empty, false, "unknown");

        // For countries without their own splitter, a number longer than six digits gets its first
        // three digits as the area code. A shorter number is used whole as the area code.
        return countryIso.ToUpperInvariant() switch
        {
            "DE" => SplitGerman(digits),
            "AT" => SplitAustrian(digits),
            "CH" => SplitSwiss(digits),
            "IT" => SplitItalian(digits),
            _    => (digits.Length > 6 ? digits[..3] : digits, "Unbekannte Region", false, "festnetz"),
        };
    }

    // ── DE ──────────────────────────────────────────────────────────────────

    private static (string, string, bool, string) SplitGerman(string digits)
    {
        // Sonderregeln vor generischem Split
        if (digits.Length >= 3 && (digits.StartsWith("15") || digits.StartsWith("16") || digits.StartsWith("17")))
        {
            // German mobile numbers starting with 15, 16 or 17 take three digits as the area code,
            // so "1701234567" gives "170". This check runs before the service and landline checks.
            var mobilePrefix = digits[..3];
            return (mobilePrefix, "Mobilfunk Deutschland", true, "mobil");
        }

        // The service prefixes 800, 180 and 900 are checked before the table lookup, so the table
        // can't turn them into landline area codes.
        if (digits.StartsWith("800"))
            return ("800", "Kostenlose Servicenummer", false, "service");

        if (digits.StartsWith("180"))
            return ("180", "Geteilte Kosten (0180)", false, "service");

        if (digits.StartsWith("900"))
            return ("900", "Premium-Dienste (0900)", false, "premium");

        // Longer candidates are tried first, so a five-digit code wins over a shorter code that is
        // its prefix. The length check leaves at least one digit after the code.
        foreach (var len in new[] { 5, 4, 3, 2 })
        {
            if (digits.Length <= len)
                continue;

            var code = digits[..len];
            if (GermanAreaCodeData.Codes.TryGetValue(code, out var area))
                return (code, area, false, "festnetz");
        }

        // If nothing in the table matches, the first four digits are used when the number has more
        // than four, so "987654" gives "9876".
        var fallback = digits.Length > 4 ? digits[..4] : digits;
        return (fallback, "Unbekannter Ortsnetzbereich", false, "festnetz");
    }

    // ── AT ──────────────────────────────────────────────────────────────────

    private static (string, string, bool, string) SplitAustrian(string digits)
    {
        // Austrian numbers starting with 65 to 69 count as mobile and take three digits, so
        // "6641234567" gives "664".
        if (digits.Length >= 3 && (digits.StartsWith("65") || digits.StartsWith("66")
            || digits.StartsWith("67") || digits.StartsWith("68") || digits.StartsWith("69")))
            return (digits[..3], "Mobilfunk Österreich", true, "mobil");

        // Candidates go from four digits down to one, so "1234567" tries "1234", "123", "12" and
        // "1" in that order.
        foreach (var len in new[] { 4, 3, 2, 1 })
        {
            if (digits.Length <= len) continue;
            var code = digits[..len];
            if (AustrianAreaCodeData.Codes.TryGetValue(code, out var area))
                return (code, area, false, "festnetz");
        }

        // An unmatched Austrian number takes two digits when it is longer than three digits.
        // Otherwise the whole number is used.
        return (digits.Length > 3 ? digits[..2] : digits, "Unbekannte Region Österreich", false, "festnetz");
    }

    // ── CH ──────────────────────────────────────────────────────────────────

    private static (string, string, bool, string) SplitSwiss(string digits)
    {
        // Swiss numbers starting with 74 to 79 count as mobile with a two-digit code, so
        // "791234567" gives "79".
        if (digits.Length >= 2 && (digits.StartsWith("74") || digits.StartsWith("75")
            || digits.StartsWith("76") || digits.StartsWith("77")
            || digits.StartsWith("78") || digits.StartsWith("79")))
            return (digits[..2], "Mobilfunk Schweiz", true, "mobil");

        // Only three-digit and then two-digit Swiss codes are looked up.
        foreach (var len in new[] { 3, 2 })
        {
            if (digits.Length <= len) continue;
            var code = digits[..len];
            if (SwissAreaCodeData.Codes.TryGetValue(code, out var area))
                return (code, area, false, "festnetz");
        }

        return (digits.Length > 3 ? digits[..2] : digits, "Unbekannte Region Schweiz", false, "festnetz");
    }

    // ── IT ──────────────────────────────────────────────────────────────────

    private static (string, string, bool, string) SplitItalian(string digits)
    {
        // Any remaining number that starts with 3 counts as an Italian mobile, with three digits
        // as its code.
        if (digits.StartsWith("3") && digits.Length >= 3)
            return (digits[..3], "Mobilfunk Italien", true, "mobil");

        // Example: the national digits "0612345678" lose the zero to become "612345678". "6123",
        // "612" and "61" then miss the table, and "6" matches Rome.
        foreach (var len in new[] { 4, 3, 2, 1 })
        {
            if (digits.Length <= len) continue;
            var code = digits[..len];
            if (ItalianAreaCodes.TryGetValue(code, out var area))
                return (code, area, false, "festnetz");
        }

        return (digits.Length > 3 ? digits[..2] : digits, "Unbekannte Region Italien", false, "festnetz");
    }

    // ── Regex & Daten ────────────────────────────────────────────────────────

    private static readonly Regex NonDigitOrPlus = new(@"[^\d+]", RegexOptions.Compiled);

    /// <summary>Länderkürzel, Ländervorwahl (mit +), Ländername.</summary>
    private static readonly (string iso, string prefix, string name)[] CountryPrefixes =
    [
        ("LI",  "+423",  "Liechtenstein"),
        ("PT",  "+351",  "Portugal"),
        ("LU",  "+352",  "Luxemburg"),
        ("DE",  "+49",   "Deutschland"),
        ("AT",  "+43",   "Österreich"),
        ("CH",  "+41",   "Schweiz"),
        ("IT",  "+39",   "Italien"),
        ("FR",  "+33",   "Frankreich"),
        ("NL",  "+31",   "Niederlande"),
        ("BE",  "+32",   "Belgien"),
        ("UK",  "+44",   "Vereinigtes Königreich"),
        ("ES",  "+34",   "Spanien"),
        ("PL",  "+48",   "Polen"),
        ("US",  "+1",    "USA / Kanada"),
    ];

    /// <summary>
    /// The keys have no leading zero because SplitAreaCode strips zeros before any lookup. Lookups
    /// are ordinal and exact.
    /// </summary>
    private static readonly Dictionary<string, string> ItalianAreaCodes = new(StringComparer.Ordinal)
    {
        ["2"]   = "Mailand",   ["6"]  = "Rom",    ["11"] = "Turin",
        ["41"]  = "Venedig",   ["51"] = "Bologna", ["55"] = "Florenz",
        ["70"]  = "Cagliari",  ["71"] = "Ancona",  ["75"] = "Perugia",
        ["80"]  = "Bari",      ["81"] = "Neapel",  ["90"] = "Messina",
        ["91"]  = "Palermo",   ["95"] = "Catania",
    };
}
