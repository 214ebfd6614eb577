/*
 * Turns a decomposed phone number into an ordered list of reverse-lookup links for the number's
 * country. Build chooses the number to search for (the normalized form, or the raw input if that
 * is blank). It derives a national form with a leading zero from the dial prefix. It then
 * dispatches on the upper-cased ISO code to one per-country helper, which appends to a shared
 * list. For any non-blank number, a Google search link is appended after the country links.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

/// <summary>
/// Builds Reverse-Lookup deeplinks per country framework.
/// </summary>
public sealed class DirectoryDeeplinkBuilder
{
    public IReadOnlyList<DirectoryDeeplink> Build(NumberDecomposition decomposition)
    {
        // When Normalized is blank the raw input is used as-is, so e164 is not guaranteed to be in
        // E.164 form.
        var e164 = string.IsNullOrWhiteSpace(decomposition.Normalized)
            ? decomposition.Input
            : decomposition.Normalized;

        if (string.IsNullOrWhiteSpace(e164))
        {
            // Returning here skips the Google fallback too, so a blank number yields no links at
            // all.
            return Array.Empty<DirectoryDeeplink>();
        }

        var national = BuildNationalWithLeadingZero(decomposition, e164);
        // A blank ISO code is treated as Germany, and any other code is upper-cased, so "at"
        // matches the "AT" case.
        var country = string.IsNullOrWhiteSpace(decomposition.CountryIso)
            ? "DE"
            : decomposition.CountryIso.ToUpperInvariant();
        var deeplinks = new List<DirectoryDeeplink>();

        switch (country)
        {
            case "DE":
                AddDeDeeplinks(deeplinks, e164, national);
                break;
            case "AT":
                AddAtDeeplinks(deeplinks, e164, national);
                break;
            case "CH":
                AddChDeeplinks(deeplinks, e164, national);
                break;
            case "IT":
                AddItDeeplinks(deeplinks, e164, national);
                break;
            default:
                // Codes other than DE, AT, CH and IT get only the international link, built from
                // e164 because the national form is not used there.
                AddGenericDeeplinks(deeplinks, e164);
                break;
        }

        // Generic fallback: Google search with quoted E.164
        deeplinks.Add(new DirectoryDeeplink(
            "google",
            "Google",
            "https://www.google.com/search?q=" + Uri.EscapeDataString("\"" + e164 + "\""),
            country));

        // The list holds the country links first, in helper order, then the Google entry.
        return deeplinks;
    }

    /// <summary>
    /// With prefix "+49" and e164 "+4930123456" the result is "030123456". If the prefix is empty
    /// or does not match the start of e164 (ordinal comparison), only leading plus signs are
    /// stripped, giving "4930123456".
    /// </summary>
    private static string BuildNationalWithLeadingZero(NumberDecomposition decomposition, string e164)
    {
        if (string.IsNullOrEmpty(decomposition.CountryDialPrefix))
        {
            return e164.TrimStart('+');
        }

        if (!e164.StartsWith(decomposition.CountryDialPrefix, StringComparison.Ordinal))
        {
            return e164.TrimStart('+');
        }

        // Replace +CC with 0
        return "0" + e164[decomposition.CountryDialPrefix.Length..];
    }

    /// <summary>
    /// All four German directories are queried with the national form; each value is escaped with
    /// Uri.EscapeDataString before being appended to its URL.
    /// </summary>
    private static void AddDeDeeplinks(List<DirectoryDeeplink> deeplinks, string e164, string national)
    {
        // Tellows: Nummer national mit führender 0 (free)
        deeplinks.Add(new DirectoryDeeplink(
            "tellows",
            "Tellows (Bewertungen)",
            "https://www.tellows.de/num/" + Uri.EscapeDataString(national),
            "DE"));
        // Das Örtliche: free Rückwärtssuche (national format)
        deeplinks.Add(new DirectoryDeeplink(
            "dasoertliche",
            "Das Örtliche (Rückwärtssuche)",
            "https://www.dasoertliche.de/?form_name=search_inv&ph=" + Uri.EscapeDataString(national),
            "DE"));
        // Das Telefonbuch: free Rückwärtssuche
        deeplinks.Add(new DirectoryDeeplink(
            "dastelefonbuch",
            "Das Telefonbuch (Rückwärtssuche)",
            "https://www.dastelefonbuch.de/Rückwärts-Suche/" + Uri.EscapeDataString(national),
            "DE"));
        // 11880: free Rückwärtssuche
        deeplinks.Add(new DirectoryDeeplink(
            "11880",
            "11880 (Rückwärtssuche)",
            "https://www.11880.com/suche/" + Uri.EscapeDataString(national) + "/deutschland",
            "DE"));
    }

    /// <summary>
    /// Both Austrian links use the national form; the Herold URL is closed with a trailing slash
    /// after the number.
    /// </summary>
    private static void AddAtDeeplinks(List<DirectoryDeeplink> deeplinks, string e164, string national)
    {
        deeplinks.Add(new DirectoryDeeplink(
            "tellows-at",
            "Tellows AT",
            "https://www.tellows.at/num/" + Uri.EscapeDataString(national),
            "AT"));
        // Herold.at: free Rückwärtssuche
        deeplinks.Add(new DirectoryDeeplink(
            "herold",
            "Herold.at",
            "https://www.herold.at/telefonbuch/_/was/" + Uri.EscapeDataString(national) + "/",
            "AT"));
    }

    /// <summary>
    /// local.ch receives the full e164 string, while Tellows CH receives the national form.
    /// </summary>
    private static void AddChDeeplinks(List<DirectoryDeeplink> deeplinks, string e164, string national)
    {
        deeplinks.Add(new DirectoryDeeplink(
            "local-ch",
            "local.ch",
            "https://www.local.ch/de/q?what=" + Uri.EscapeDataString(e164),
            "CH"));
        deeplinks.Add(new DirectoryDeeplink(
            "tellows-ch",
            "Tellows CH",
            "https://www.tellows.ch/num/" + Uri.EscapeDataString(national),
            "CH"));
    }

    /// <summary>
    /// Tellows IT uses the national form, while Pagine Bianche is queried with e164.
    /// </summary>
    private static void AddItDeeplinks(List<DirectoryDeeplink> deeplinks, string e164, string national)
    {
        deeplinks.Add(new DirectoryDeeplink(
            "tellows-it",
            "Tellows IT",
            "https://www.tellows.it/num/" + Uri.EscapeDataString(national),
            "IT"));
        deeplinks.Add(new DirectoryDeeplink(
            "paginebianche",
            "Pagine Bianche",
            "https://www.paginebianche.it/ricerca?qs=" + Uri.EscapeDataString(e164),
            "IT"));
    }

    /// <summary>
    /// The entry's country is an empty string, unlike the Google entry, which carries the resolved
    /// code.
    /// </summary>
    private static void AddGenericDeeplinks(List<DirectoryDeeplink> deeplinks, string e164)
    {
        deeplinks.Add(new DirectoryDeeplink(
            "tellows-com",
            "Tellows International",
            "https://www.tellows.com/num/" + Uri.EscapeDataString(e164),
            string.Empty));
    }
}
