using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Intelligente Normalisierung von Telefonnummern auf E.164-Format.
/// Erkennt Ländervorwahl aus Kontakt-Metadaten (Firma, Stadt, E-Mail-Domain),
/// behandelt italienische Sonderformate und DACH-Spezialfälle korrekt.
/// </summary>
public sealed class SmartPhoneNormalizer
{
    private readonly ILogger<SmartPhoneNormalizer> _logger;

    public SmartPhoneNormalizer(ILogger<SmartPhoneNormalizer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Normalisiert eine Telefonnummer auf E.164-Format unter Berücksichtigung des Kontexts.
    /// </summary>
    public NormalizationResult Normalize(
        string? phoneNumber,
        NormalizationContext? context = null,
        string defaultCountry = "DE")
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return NormalizationResult.Empty();
        }

        // Schritt 1: Bereinigung — alles außer Ziffern und "+" entfernen
        string cleaned = NonDigitOrPlus.Replace(phoneNumber.Trim(), "");
        // A trunk zero in brackets after a country code, as in "+49 (0)30", is not dialled; Italian
        // numbers keep their zero.
        if (Regex.IsMatch(cleaned, @"^(\+|00)(?!39)"))
            cleaned = NonDigitOrPlus.Replace(phoneNumber.Trim().Replace("(0)", ""), "");

        // Schritt 2: 00-Präfix → +
        if (cleaned.StartsWith("00"))
        {
            // Only the first two characters are replaced, so "0049891234" becomes "+49891234"; a
            // single leading zero is left for the national branch below.
            cleaned = "+" + cleaned[2..];
        }

        // Schritt 3: Bereits E.164 (beginnt mit + und hat genug Stellen)
        if (cleaned.StartsWith('+') && cleaned.Length >= 8)
        {
            // Prüfe ob es ein bekanntes Land ist
            var knownRule = CountryRules.FirstOrDefault(r => cleaned.StartsWith(r.DialPrefix.Replace("+", "+")));
            // Any "+" number of 8 or more characters is returned unchanged at confidence 100; the
            // context is not consulted, and the country stays "?" when no rule prefix matches.
            return new NormalizationResult
            {
                Original = phoneNumber.Trim(),
                Normalized = cleaned,
                E164 = cleaned,
                DetectedCountry = knownRule?.CountryCode ?? "?",
                Method = "Bereits E.164",
                Confidence = 100
            };
        }

        // Schritt 4: Ländererkennung aus Kontext
        var (detectedCountry, method, confidence) = DetectCountry(context, defaultCountry);

        // Schritt 5: Ländervorwahl aus Regeln holen
        var rule = CountryRules.FirstOrDefault(r => r.CountryCode == detectedCountry)
                   ?? CountryRules.First(r => r.CountryCode == defaultCountry);

        // The "+" is stripped so that each branch below can add exactly one; for IT, "+39" becomes
        // "39".
        string prefix = rule.DialPrefix.TrimStart('+');

        // Schritt 6: Nummer zusammenbauen
        string normalized;
        // A number of 8 or more characters that starts with "+" never reaches this point, so only
        // short "+" numbers and national forms are handled here.
        if (cleaned.StartsWith("0"))
        {
            // National mit führender 0
            if (rule.KeepLeadingZero)
            {
                // Italienische Nummern: 0 bleibt
                normalized = $"+{prefix}{cleaned}";
            }
            else
            {
                // Deutsche/Schweizer/Österreichische: 0 entfernen
                normalized = $"+{prefix}{cleaned.TrimStart('0')}";
            }
        }
        else if (cleaned.StartsWith("+"))
        {
            // Hat bereits + aber zu wenige Stellen
            normalized = cleaned;
        }
        else
        {
            // National ohne 0 (z.B. "89123456" statt "089123456")
            normalized = $"+{prefix}{cleaned}";
        }

        // E164 and Normalized always hold the same string; no length or validity check is made on
        // the result.
        return new NormalizationResult
        {
            Original = phoneNumber.Trim(),
            Normalized = normalized,
            E164 = normalized,
            DetectedCountry = rule.CountryCode,
            CountryDialPrefix = rule.DialPrefix,
            Method = method,
            Confidence = confidence,
            KeepLeadingZero = rule.KeepLeadingZero
        };
    }

    /// <summary>
    /// Normalisiert alle Nummern einer Kontaktliste mit automatischer Ländererkennung.
    /// </summary>
    public IReadOnlyList<ContactNormalizationResult> NormalizeBatch(
        IEnumerable<ContactNormalizationInput> contacts,
        string defaultCountry = "DE")
    {
        // The projection is materialised with ToList, so Normalize runs once per number at call
        // time rather than on every enumeration.
        return contacts.Select(c =>
        {
            var context = new NormalizationContext
            {
                CompanyName = c.CompanyName,
                Email = c.Email,
                ContactName = c.ContactName
            };

            // Blank entries are dropped here but kept in OriginalNumbers, so the two arrays can
            // differ in length and their indexes do not line up.
            var normalizedNumbers = c.PhoneNumbers
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => Normalize(n, context, defaultCountry))
                .ToArray();

            return new ContactNormalizationResult
            {
                ContactName = c.ContactName ?? "",
                CompanyName = c.CompanyName ?? "",
                OriginalNumbers = c.PhoneNumbers.ToArray(),
                NormalizedResults = normalizedNumbers
            };
        }).ToList();
    }

    // ========== Interne Logik ==========

    private static (string Country, string Method, int Confidence) DetectCountry(
        NormalizationContext? ctx, string defaultCountry)
    {
        // With no context at all, the default country is used at confidence 30, the same as when
        // no clue matches.
        if (ctx == null)
            return (defaultCountry, $"Standard ({defaultCountry})", 30);

        // Priorität 1: Stadtnamen im Firmennamen (höchste Konfidenz)
        if (!string.IsNullOrWhiteSpace(ctx.CompanyName))
        {
            // Dictionary enumeration order decides which city wins when a company name contains
            // several; a city only matches as a whole word.
            foreach (var (city, country) in CityToCountry)
            {
                if (Regex.IsMatch(ctx.CompanyName, $@"(?<!\w){Regex.Escape(city)}(?!\w)", RegexOptions.IgnoreCase))
                    return (country, $"Stadt im Firmennamen ({city})", 90);
            }
        }

        // Priorität 2: TLD in E-Mail-Domain
        if (!string.IsNullOrWhiteSpace(ctx.Email))
        {
            // For a value without "@", Split returns the whole string, so the entire text is
            // treated as the domain.
            string domain = ctx.Email.Split('@').LastOrDefault()?.ToLowerInvariant() ?? "";
            foreach (var rule in CountryRules)
            {
                foreach (var tld in rule.EmailTlds)
                {
                    // The leading dot stops "xde" from matching "de"; "co.uk" needs no separate
                    // entry, since "uk" already matches it.
                    if (domain.EndsWith("." + tld))
                        return (rule.CountryCode, $"E-Mail-Domain (.{tld})", 85);
                }
            }
        }

        // Priorität 3: Firmenform-Suffix (AG, GmbH etc.)
        if (!string.IsNullOrWhiteSpace(ctx.CompanyName))
        {
            foreach (var (suffix, country) in CompanySuffixes)
            {
                // The leading space in each suffix stops it matching inside a word, but the match
                // still finds a suffix in the middle of the name. The first entry in array order
                // wins, so " AG" is checked before " GmbH".
                if (Regex.IsMatch(ctx.CompanyName, Regex.Escape(suffix) + @"(?!\w)", RegexOptions.IgnoreCase))
                    return (country, $"Firmenform ({suffix.Trim()})", 60);
            }
        }

        // Priorität 4: Fallback
        return (defaultCountry, $"Standard ({defaultCountry})", 30);
    }

    // ========== Ländervorwahlen ==========

    private static readonly Regex NonDigitOrPlus = new(@"[^\d+]", RegexOptions.Compiled);

    /// <summary>
    /// DialPrefix includes the "+". KeepLeadingZero decides whether the national trunk zero
    /// survives when the country prefix is added.
    /// </summary>
    private sealed record CountryDialRule(
        string CountryCode,
        string DialPrefix,
        bool KeepLeadingZero,
        string[] EmailTlds);

    /// <summary>
    /// Normalize falls back to the entry for defaultCountry with First, so a defaultCountry that
    /// has no entry here throws InvalidOperationException.
    /// </summary>
    private static readonly CountryDialRule[] CountryRules =
    [
        new("DE", "+49", KeepLeadingZero: false, ["de"]),
        new("CH", "+41", KeepLeadingZero: false, ["ch"]),
        new("AT", "+43", KeepLeadingZero: false, ["at"]),
        new("IT", "+39", KeepLeadingZero: true,  ["it"]),  // WICHTIG: IT behält die 0!
        new("FR", "+33", KeepLeadingZero: false, ["fr"]),
        new("NL", "+31", KeepLeadingZero: false, ["nl"]),
        new("BE", "+32", KeepLeadingZero: false, ["be"]),
        new("UK", "+44", KeepLeadingZero: false, ["uk", "co.uk"]),
        new("ES", "+34", KeepLeadingZero: false, ["es"]),
        new("PT", "+351", KeepLeadingZero: false, ["pt"]),
        new("PL", "+48", KeepLeadingZero: false, ["pl"]),
        new("LU", "+352", KeepLeadingZero: false, ["lu"]),
        new("LI", "+423", KeepLeadingZero: false, ["li"]),
        new("US", "+1",  KeepLeadingZero: false, ["us"]),
    ];

    // ========== Stadt → Land ==========

    private static readonly Dictionary<string, string> CityToCountry = new(StringComparer.OrdinalIgnoreCase)
    {
        // Deutschland
        ["München"] = "DE", ["Berlin"] = "DE", ["Hamburg"] = "DE", ["Köln"] = "DE",
        ["Frankfurt"] = "DE", ["Stuttgart"] = "DE", ["Düsseldorf"] = "DE", ["Dortmund"] = "DE",
        ["Essen"] = "DE", ["Leipzig"] = "DE", ["Bremen"] = "DE", ["Dresden"] = "DE",
        ["Hannover"] = "DE", ["Nürnberg"] = "DE", ["Duisburg"] = "DE", ["Bochum"] = "DE",
        ["Wuppertal"] = "DE", ["Bielefeld"] = "DE", ["Bonn"] = "DE", ["Mannheim"] = "DE",
        ["Karlsruhe"] = "DE", ["Augsburg"] = "DE", ["Wiesbaden"] = "DE", ["Münster"] = "DE",
        ["Gelsenkirchen"] = "DE", ["Aachen"] = "DE", ["Kiel"] = "DE", ["Freiburg"] = "DE",
        ["Tegernsee"] = "DE", ["Bad Tölz"] = "DE", ["Grassau"] = "DE", ["Everswinkel"] = "DE",
        ["Langensendelbach"] = "DE", ["Wohltorf"] = "DE", ["Lich"] = "DE", ["Rosenheim"] = "DE",
        ["Regensburg"] = "DE", ["Würzburg"] = "DE", ["Ulm"] = "DE", ["Potsdam"] = "DE",
        ["Lübeck"] = "DE", ["Erfurt"] = "DE", ["Mainz"] = "DE", ["Saarbrücken"] = "DE",
        ["Kassel"] = "DE", ["Oberhausen"] = "DE", ["Hagen"] = "DE",

        // Schweiz
        ["Zürich"] = "CH", ["Zurich"] = "CH", ["Bern"] = "CH", ["Basel"] = "CH",
        ["Luzern"] = "CH", ["Baar"] = "CH", ["Zug"] = "CH", ["Genf"] = "CH",
        ["Lausanne"] = "CH", ["Winterthur"] = "CH", ["St. Gallen"] = "CH", ["Biel"] = "CH",
        ["Thun"] = "CH", ["Aarau"] = "CH", ["Chur"] = "CH", ["Schaffhausen"] = "CH",
        ["Frauenfeld"] = "CH", ["Olten"] = "CH", ["Solothurn"] = "CH", ["Baden"] = "CH",
        ["Wil"] = "CH", ["Rapperswil"] = "CH", ["Sursee"] = "CH", ["Emmen"] = "CH",
        ["Kriens"] = "CH", ["Horw"] = "CH", ["Dietikon"] = "CH", ["Uster"] = "CH",
        ["Dübendorf"] = "CH", ["Wetzikon"] = "CH", ["Eglisau"] = "CH",

        // Österreich
        ["Wien"] = "AT", ["Graz"] = "AT", ["Linz"] = "AT", ["Salzburg"] = "AT",
        ["Innsbruck"] = "AT", ["Klagenfurt"] = "AT", ["Villach"] = "AT", ["Wels"] = "AT",
        ["Dornbirn"] = "AT", ["Bregenz"] = "AT",

        // Italien
        ["Milano"] = "IT", ["Roma"] = "IT", ["Torino"] = "IT", ["Firenze"] = "IT",
        ["Napoli"] = "IT", ["Mailand"] = "IT", ["Rom"] = "IT", ["Turin"] = "IT",
        ["Florenz"] = "IT", ["Venedig"] = "IT", ["Venezia"] = "IT", ["Bologna"] = "IT",
        ["Bozen"] = "IT", ["Meran"] = "IT", ["Südtirol"] = "IT", ["Trento"] = "IT",

        // Frankreich
        ["Paris"] = "FR", ["Lyon"] = "FR", ["Marseille"] = "FR", ["Strasbourg"] = "FR",
        ["Straßburg"] = "FR", ["Bordeaux"] = "FR", ["Toulouse"] = "FR", ["Nizza"] = "FR",

        // Benelux
        ["Amsterdam"] = "NL", ["Rotterdam"] = "NL", ["Den Haag"] = "NL", ["Utrecht"] = "NL",
        ["Brüssel"] = "BE", ["Bruxelles"] = "BE", ["Antwerpen"] = "BE", ["Gent"] = "BE",
        ["Luxemburg"] = "LU", ["Luxembourg"] = "LU",

        // Liechtenstein
        ["Vaduz"] = "LI", ["Schaan"] = "LI",
    };

    // ========== Firmenform-Suffixe ==========

    private static readonly (string Suffix, string Country)[] CompanySuffixes =
    [
        (" AG", "CH"),
        (" GmbH", "DE"), (" e.K.", "DE"), (" KG", "DE"), (" OHG", "DE"),
        (" S.r.l.", "IT"), (" S.p.A.", "IT"),
        (" S.A.", "CH"),
        (" B.V.", "NL"), (" N.V.", "NL"),
        (" BVBA", "BE"), (" SPRL", "BE"),
        (" SAS", "FR"), (" SARL", "FR"),
        (" Ltd", "UK"), (" PLC", "UK"),
        (" Ges.m.b.H.", "AT"), (" Ges.m.b.H", "AT"),
    ];
}

/// <summary>Ergebnis einer Nummernnormalisierung.</summary>
public sealed class NormalizationResult
{
    /// <summary>Originalnummer.</summary>
    public string Original { get; init; } = "";

    /// <summary>Normalisierte Nummer (wie gewünscht ausgegeben).</summary>
    public string Normalized { get; init; } = "";

    /// <summary>E.164-Format (international canonical).</summary>
    public string E164 { get; init; } = "";

    /// <summary>Erkanntes Ländercode (ISO 3166-1 alpha-2).</summary>
    public string DetectedCountry { get; init; } = "";

    /// <summary>Ländervorwahl.</summary>
    public string CountryDialPrefix { get; init; } = "";

    /// <summary>Erkennungsmethode (z.B. "Stadt im Firmennamen (Langensendelbach)").</summary>
    public string Method { get; init; } = "";

    /// <summary>Konfidenz 0–100.</summary>
    public int Confidence { get; init; }

    /// <summary>Bei italienischen Nummern bleibt die führende 0 erhalten.</summary>
    public bool KeepLeadingZero { get; init; }

    /// <summary>
    /// The "Leer" method marks a blank input; every string field stays empty and Confidence is 0.
    /// </summary>
    public static NormalizationResult Empty() => new() { Method = "Leer" };
}

/// <summary>Kontext für die Ländererkennung bei der Normalisierung.</summary>
public sealed class NormalizationContext
{
    public string? CompanyName { get; init; }
    public string? Email { get; init; }
    public string? ContactName { get; init; }
}

/// <summary>Eingabe für einen Kontakt bei der Batch-Normalisierung.</summary>
public sealed class ContactNormalizationInput
{
    public string? ContactName { get; init; }
    public string? CompanyName { get; init; }
    public string? Email { get; init; }
    public IReadOnlyCollection<string> PhoneNumbers { get; init; } = Array.Empty<string>();
}

/// <summary>Ergebnis der Kontakt-Batch-Normalisierung.</summary>
public sealed class ContactNormalizationResult
{
    public string ContactName { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string[] OriginalNumbers { get; init; } = Array.Empty<string>();
    public NormalizationResult[] NormalizedResults { get; init; } = Array.Empty<NormalizationResult>();
}
