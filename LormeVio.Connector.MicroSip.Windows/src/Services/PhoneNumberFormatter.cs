/*
 * Turns a raw phone number into the dialing form chosen by a profile id. Format reads the profile
 * and default country from the settings store, while FormatWithProfile takes them as arguments.
 * Both feed ApplyProfile, which trims the input, passes short extensions and keepAsIs through
 * untouched, strips everything except digits and '+', rewrites a leading "00" as "+", and then
 * dispatches to ToE164 or ToNational. GetProfiles lists an id, label, description and sample
 * input/output for each of the five profiles.
 */
using System.Text.RegularExpressions;
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Anpassbare Telefonnummer-Formatierung. Profil-basiert —  der Anwender
/// kann in den Settings wählen, welches Format verwendet wird:
///   • <c>e164</c>: +49301234567                 — international mit führendem '+'
///   • <c>germanNational</c>: 301234567          — national, ohne führende 0
///   • <c>germanNationalWithPrefix0</c> (Default): 0301234567 — kompakt, mit führender 0
///   • <c>microsipDirect</c>: nur Bereinigung auf Ziffern und '+'
///   • <c>keepAsIs</c>: gar nicht anfassen.
/// </summary>
public sealed class PhoneNumberFormatter : IPhoneNumberFormatter
{
    /// <summary>
    /// The switch in ApplyProfile matches these ids case-sensitively, so an id such as "E164" falls
    /// through to the national-with-zero default; only keepAsIs is compared ignoring case.
    /// </summary>
    public const string ProfileE164 = "e164";
    public const string ProfileGermanNational = "germanNational";
    public const string ProfileGermanNationalWith0 = "germanNationalWithPrefix0";
    public const string ProfileMicroSipDirect = "microsipDirect";
    public const string ProfileKeepAsIs = "keepAsIs";

    private readonly IConnectorSettingsStore _settingsStore;

    public PhoneNumberFormatter(IConnectorSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public IReadOnlyList<PhoneNumberFormatProfileInfo> GetProfiles()
        => [
            new(ProfileE164, "E.164 (international)",
                "Internationales Format mit führendem '+'. Empfehlung für Portal/Cloud.",
                "030 1234-567", "+49301234567"),
            new(ProfileGermanNational, "Deutsches Nationalformat (ohne 0)",
                "Vorwahl + Anschluss zusammengeschrieben, ohne führende 0. Für interne SIP-Anlagen.",
                "+49 30 1234-567", "301234567"),
            new(ProfileGermanNationalWith0, "Deutsches Nationalformat (mit 0)",
                "Klassisch DE: 0 + Vorwahl + Anschluss, kompakt. Empfehlung für die meisten MicroSIP-Wahlen.",
                "+49 30 1234-567", "0301234567"),
            new(ProfileMicroSipDirect, "MicroSIP direkt (nur Ziffern und +)",
                "Eingabe wird auf Ziffern und '+' reduziert; sonst keine Logik. Sicher für jede SIP-Trunk.",
                "030 / 1234-567", "0301234567"),
            new(ProfileKeepAsIs, "Original belassen",
                "Keine Veränderung — der Quelltext landet 1:1 in MicroSIP.",
                "030 / 1234-567", "030 / 1234-567"),
        ];

    public string Format(string input, string? sourceId = null)
    {
        // Settings are fetched again on every call by blocking on the async store, so a changed
        // profile or country applies from the next call on.
        var settings = _settingsStore.GetAsync(CancellationToken.None).GetAwaiter().GetResult();
        var profileId = string.IsNullOrWhiteSpace(settings.PhoneNumberFormatProfile)
            ? ProfileGermanNationalWith0
            : settings.PhoneNumberFormatProfile;
        // The stored country code may carry a leading '+' or not; ApplyProfile strips it before
        // use.
        var country = string.IsNullOrWhiteSpace(settings.PhoneDefaultCountryCode) ? "+49" : settings.PhoneDefaultCountryCode;
        return ApplyProfile(input, profileId, country);
    }

    public string FormatWithProfile(string input, string profileId, string? defaultCountryCode = null)
        => ApplyProfile(input, profileId, string.IsNullOrWhiteSpace(defaultCountryCode) ? "+49" : defaultCountryCode);

    private static string ApplyProfile(string input, string profileId, string country)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var trimmed = input.Trim();

        // Nebenstelle (höchstens 4 Ziffern, ohne '+'): als Sonderfall IMMER 1:1 lassen.
        // Jedes Profil muss die Nebenstelle unangetastet weiterreichen.
        var digitCount = trimmed.Count(char.IsDigit);
        if (digitCount > 0 && digitCount <= 4 && !trimmed.Contains('+'))
        {
            return trimmed;
        }

        if (string.Equals(profileId, ProfileKeepAsIs, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        // Eingabe reduziert auf [0-9+] — , . - / Leerzeichen, Klammern fliegen.
        var cleaned = CleaningRegex.Replace(trimmed, string.Empty);
        if (string.IsNullOrEmpty(cleaned))
        {
            return string.Empty;
        }

        // Alt-Dialekt: 00 → + (vor jedem Profil). Benutzer, die im alten Format eingeben,
        // bekommen ihre Nummer also ohnehin normalisiert.
        if (cleaned.StartsWith("00", StringComparison.Ordinal))
        {
            // Only the first two zeros are replaced: "0043123456" becomes "+43123456".
            cleaned = "+" + cleaned[2..];
        }

        // TrimStart removes every leading '+', so "+49" and "49" both yield "49".
        var ccDigits = country.TrimStart('+');
        switch (profileId)
        {
            case ProfileE164:
                return ToE164(cleaned, ccDigits);
            case ProfileGermanNational:
                return ToNational(cleaned, ccDigits, withLeadingZero: false);
            case ProfileGermanNationalWith0:
                return ToNational(cleaned, ccDigits, withLeadingZero: true);
            case ProfileMicroSipDirect:
                return cleaned;
            default:
                return ToNational(cleaned, ccDigits, withLeadingZero: true);
        }
    }

    /// <summary>
    /// Existing international numbers are returned unchanged. Otherwise the default country code is
    /// prefixed: "0301234567" with "49" gives "+49301234567", and "301234567" gives the same
    /// result.
    /// </summary>
    private static string ToE164(string cleaned, string ccDigits)
    {
        if (cleaned.StartsWith("+", StringComparison.Ordinal))
        {
            return cleaned;
        }

        if (cleaned.StartsWith("0", StringComparison.Ordinal))
        {
            // Every leading zero is removed, not just one, so "00301" would become "+49301". A
            // leading "00" has already been turned into '+' before this point.
            return "+" + ccDigits + cleaned.TrimStart('0');
        }

        return "+" + ccDigits + cleaned;
    }

    /// <summary>
    /// National numbers lose all leading zeros and get exactly one back when withLeadingZero is
    /// set, so "0301234567" and "301234567" both become "0301234567".
    /// </summary>
    private static string ToNational(string cleaned, string ccDigits, bool withLeadingZero)
    {
        string national;
        if (cleaned.StartsWith("+", StringComparison.Ordinal))
        {
            var stripped = cleaned[1..];
            // The country code is removed only when it equals the default. "+49301234567" gives
            // "301234567", while a foreign "+43123456" stays international as it is.
            if (!stripped.StartsWith(ccDigits, StringComparison.Ordinal))
            {
                // A foreign number keeps its '+' and country code under both national profiles,
                // whatever withLeadingZero says.
                return cleaned;
            }

            // "+49301234567" with "49" gives "301234567".
            national = stripped[ccDigits.Length..];
        }
        else if (cleaned.StartsWith("0", StringComparison.Ordinal))
        {
            national = cleaned.TrimStart('0');
        }
        else
        {
            national = cleaned;
        }

        // For example, "301234567" becomes "0301234567".
        return withLeadingZero ? "0" + national : national;
    }

    /// <summary>
    /// A '+' anywhere in the input survives cleaning, not only a leading one: "030+1" stays
    /// "030+1".
    /// </summary>
    private static readonly Regex CleaningRegex = new(@"[^\d+]", RegexOptions.Compiled);
}
