using System.Text.RegularExpressions;
using LormeVio.Contracts.Contacts;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Sucht anhand einer Telefonnummer nach Kontakten im lokalen und privaten Verzeichnis.
///
/// Matching erfolgt anhand normalisierter Nummern (nur Ziffern und '+').
/// Es werden mehrere Varianten geprüft:
///   1. Exakter Treffer: Anrufnummer == Kontakt-Nummer
///   2. Anrufnummer beginnt mit der Kontakt-Nummer (höchstens 6 Stellen länger)
///   3. Kontakt-Nummer beginnt mit der Anrufnummer (höchstens 6 Stellen länger)
///   4. Eine Nummer endet mit der anderen (Variante mit/ohne Ländervorwahl)
/// </summary>
public sealed class PhoneNumberLookupService
{
    private readonly ILocalContactDirectoryStore _localContactDirectoryStore;
    private readonly IPrivateContactStore _privateContactStore;
    private readonly IConnectorSettingsStore _settingsStore;

    public PhoneNumberLookupService(ILocalContactDirectoryStore localContactDirectoryStore, IConnectorSettingsStore settingsStore, IPrivateContactStore? privateContactStore = null)
    {
        _localContactDirectoryStore = localContactDirectoryStore;
        // The private store is optional and may stay null. LookupAsync checks for that before
        // reading it.
        _privateContactStore = privateContactStore!;
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Sucht Kontakte per Telefonnummer und gibt gefundene Treffer zurück.
    /// Ordnung: nach Score absteigend, dann nach Name.
    /// </summary>
    public async Task<IReadOnlyCollection<PhoneNumberMatch>> LookupAsync(string phoneNumber, CancellationToken cancellationToken, int maxResults = 10)
    {
        var normalized = Normalize(phoneNumber);
        // Numbers with fewer than 3 digits or '+' characters return no matches. Contact numbers
        // below that length are skipped the same way further down.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length < 3)
        {
            return [];
        }

        var searchVariants = BuildSearchVariants(normalized);
        var cachedEntries = await _localContactDirectoryStore.GetAsync(cancellationToken);
        var privateEntries = _privateContactStore != null ? await _privateContactStore.GetAllAsync(cancellationToken) : [];
        // Private contacts come first. Because the ordering below is stable, a private entry stays
        // ahead of a local one with the same score and name.
        var combinedEntries = privateEntries.Concat(cachedEntries);

        var matches = new List<PhoneNumberMatch>();

        foreach (var contact in combinedEntries)
        {
            // Each of the three number fields is checked on its own, so one contact can produce up
            // to three matches.
            var numbersToCheck = new[] { contact.Number, contact.Phone, contact.Mobile }
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => (Raw: n!, Normalized: Normalize(n!)))
                .Where(n => n.Normalized.Length >= 3)
                .ToArray();

            foreach (var (raw, normalizedContact) in numbersToCheck)
            {
                // Mehrere Suchvarianten prüfen (mit/ohne Ländervorwahl)
                var bestMatchType = MatchType.None;
                foreach (var variant in searchVariants)
                {
                    var matchType = GetMatchType(variant, normalizedContact);
                    // This keeps the strongest match across all variants. A lower non-None enum
                    // value means a higher score, so an Exact match wins over a PrefixMatch.
                    if (matchType != MatchType.None && (bestMatchType == MatchType.None || matchType < bestMatchType)) bestMatchType = matchType;
                }

                if (bestMatchType == MatchType.None)
                {
                    continue;
                }

                // The score follows the chosen match type: Exact 100, call-starts-with-contact 85,
                // contact-starts-with-call 75, ends-with in either direction 60.
                var score = bestMatchType switch
                {
                    MatchType.Exact => 100,
                    MatchType.SuffixCallMatchesContact => 85,
                    MatchType.SuffixContactMatchesCall => 75,
                    MatchType.PrefixMatch => 60,
                    _ => 0
                };

                matches.Add(new PhoneNumberMatch(
                    Name: contact.Name,
                    MatchedPhone: raw,
                    MatchType: bestMatchType.ToString(),
                    Score: score,
                    CompanyName: contact.Info?.Split('|').FirstOrDefault()?.Trim(),
                    Email: contact.Email,
                    ExternalId: contact.ExternalId));
            }
        }

        return matches
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Name)
            .Take(maxResults)
            .ToArray();
    }

    private static MatchType GetMatchType(string callNormalized, string contactNormalized)
    {
        // Exakter Treffer
        if (string.Equals(callNormalized, contactNormalized, StringComparison.Ordinal))
        {
            return MatchType.Exact;
        }

        // Anrufnummer beginnt mit der Kontaktnummer (höchstens 6 Stellen länger)
        if (callNormalized.StartsWith(contactNormalized, StringComparison.Ordinal)
            && (callNormalized.Length - contactNormalized.Length) <= 6)
        {
            return MatchType.SuffixCallMatchesContact;
        }

        // Kontaktnummer beginnt mit der Anrufnummer (höchstens 6 Stellen länger)
        if (contactNormalized.StartsWith(callNormalized, StringComparison.Ordinal)
            && (contactNormalized.Length - callNormalized.Length) <= 6)
        {
            return MatchType.SuffixContactMatchesCall;
        }

        // Anrufnummer endet mit der Kontaktnummer
        if (callNormalized.EndsWith(contactNormalized, StringComparison.Ordinal)
            && callNormalized.Length > contactNormalized.Length)
        {
            return MatchType.PrefixMatch;
        }

        // Kontaktnummer endet mit Anrufnummer
        if (contactNormalized.EndsWith(callNormalized, StringComparison.Ordinal)
            && contactNormalized.Length > callNormalized.Length)
        {
            return MatchType.PrefixMatch;
        }

        return MatchType.None;
    }

    /// <summary>
    /// This keeps only digits and '+'. A '+' anywhere in the string survives, not just a leading
    /// one.
    /// </summary>
    internal static string Normalize(string phoneNumber)
        => Regex.Replace(phoneNumber.Trim(), @"[^\d+]", "");

    private enum MatchType
    {
        None = 0,
        Exact = 1,
        SuffixCallMatchesContact = 2,
        SuffixContactMatchesCall = 3,
        PrefixMatch = 4
    }

    /// <summary>
    /// Erzeugt verschiedene Suchvarianten einer normalisierten Nummer.
    /// z.B.: "+4930123" → ["+4930123", "4930123", "030123"]
    /// </summary>
    private string[] BuildSearchVariants(string normalized)
    {
        // The set removes duplicate variants, and the original normalized number is always
        // included.
        var variants = new HashSet<string>(StringComparer.Ordinal) { normalized };

        if (normalized.StartsWith("+"))
        {
            // +49 30... → 49 30..., 030...
            variants.Add(normalized.TrimStart('+'));
            // For example, "+4930123" yields "4930123" and "030123".
            if (normalized.StartsWith("+49")) variants.Add("0" + normalized[3..]);
            if (normalized.StartsWith("+41")) variants.Add("0" + normalized[3..]);
            if (normalized.StartsWith("+43")) variants.Add("0" + normalized[3..]);
            // For '+39' the rest is kept without adding a 0, so "+39061234" yields "061234".
            if (normalized.StartsWith("+39")) variants.Add(normalized[3..]); // IT ohne 0
        }
        else if (normalized.StartsWith("0") && normalized.Length >= 6)
        {
            // 0301234567 → +4930123... (mit Standard-Ländercode aus Settings)
            var cc = GetDefaultCountryCode();
            // For example, "0301234567" with "49" adds "+49301234567", "49301234567" and
            // "301234567".
            variants.Add("+" + cc + normalized.TrimStart('0'));
            variants.Add(cc + normalized.TrimStart('0'));
            variants.Add(normalized.TrimStart('0'));
        }
        else if (normalized.Length >= 6)
        {
            // Lokale Nummer ohne 0 → auch mit 0 prüfen
            var cc = GetDefaultCountryCode();
            // For example, "301234567" adds "+49301234567" and "0301234567".
            variants.Add("+" + cc + normalized);
            variants.Add("0" + normalized);
        }

        return variants.ToArray();
    }

    private string GetDefaultCountryCode()
    {
        try
        {
            var settings = _settingsStore.GetAsync(CancellationToken.None).GetAwaiter().GetResult();
            var cc = settings.PhoneDefaultCountryCode?.TrimStart('+');
            return !string.IsNullOrWhiteSpace(cc) ? cc : "49";
        }
        catch
        {
            return "49";
        }
    }
}

/// <summary>
/// Ein einzelner Treffer bei der Kontakt-Suche per Telefonnummer.
/// </summary>
/// <param name="Name">Anzeigename des Kontakts</param>
/// <param name="MatchedPhone">Phone-Nummer vom Kontakt (die mit dem Treffer matcht)</param>
/// <param name="MatchType">Wie die Nummer gefunden wurde (Exact, SuffixCallMatchesContact, …)</param>
/// <param name="Score">Relevanz-Wert (100=exakt, 85=Suffix, 75=umgekehrter Suffix, 60=Prefix)</param>
/// <param name="CompanyName">Firma (erster Teil des Info-Felds des Kontakts)</param>
/// <param name="Email">E-Mail aus dem Kontakt</param>
/// <param name="ExternalId">Externe Kontakt-ID</param>
public sealed record PhoneNumberMatch(
    string Name,
    string MatchedPhone,
    string MatchType,
    int Score,
    string? CompanyName,
    string? Email,
    string? ExternalId);
