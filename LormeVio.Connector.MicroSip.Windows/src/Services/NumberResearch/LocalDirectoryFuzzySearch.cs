/*
 * Finds contacts whose phone numbers share the country and area prefix of a decomposed number,
 * searching the local directory and, if one is supplied, the private contact store. It returns at
 * most one hint per contact. Each number field is reduced to its digits and filtered. Entries
 * equal to the queried number are skipped, and the rest are matched against both prefix forms and
 * deduplicated before a hint with its reason text is built.
 */
using System.Text.RegularExpressions;
using LormeVio.Contracts.Contacts;

namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

public sealed class LocalDirectoryFuzzySearch
{
    /// <summary>
    /// Strips every non-digit character so differently formatted numbers compare as plain digit
    /// strings.
    /// </summary>
    private static readonly Regex NonDigit = new("[^\\d]", RegexOptions.Compiled);
    private readonly ILocalContactDirectoryStore _localContacts;
    private readonly IPrivateContactStore? _privateContacts;

    public LocalDirectoryFuzzySearch(ILocalContactDirectoryStore localContacts, IPrivateContactStore? privateContacts = null)
    {
        _localContacts = localContacts;
        _privateContacts = privateContacts;
    }

    public async Task<IReadOnlyList<RegionalContactHint>> FindAsync(
        NumberDecomposition decomposition,
        CancellationToken cancellationToken,
        int maxResults = 8)
    {
        // Without both a country prefix and an area code there is nothing to match on, so an empty
        // list is returned.
        if (string.IsNullOrWhiteSpace(decomposition.CountryDialPrefix) ||
            string.IsNullOrWhiteSpace(decomposition.AreaCode))
        {
            return Array.Empty<RegionalContactHint>();
        }

        var cc = decomposition.CountryDialPrefix.TrimStart('+');
        var areaMarker = cc + decomposition.AreaCode;        // z.B. 4989
        var areaMarkerZero = "0" + decomposition.AreaCode;   // z.B. 089
        var selfDigits = NonDigit.Replace(decomposition.Normalized, string.Empty);

        var local = await _localContacts.GetAsync(cancellationToken).ConfigureAwait(false);
        var privateList = _privateContacts is not null
            ? await _privateContacts.GetAllAsync(cancellationToken).ConfigureAwait(false)
            : Array.Empty<ContactDirectoryEntryResponse>();

        var hits = new List<RegionalContactHint>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Local entries come before private ones, so they fill the cap first; checking the cap per
        // contact is enough because each contact adds at most one hit.
        foreach (var contact in local.Concat(privateList))
        {
            if (hits.Count >= maxResults) break;

            // Number, Phone and Mobile are tried in that order, and values with fewer than six
            // digits are dropped.
            var candidates = new[] { contact.Number, contact.Phone, contact.Mobile }
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => (Raw: n!, Digits: NonDigit.Replace(n!, string.Empty)))
                .Where(n => n.Digits.Length >= 6)
                .ToArray();

            foreach (var (raw, digits) in candidates)
            {
                if (string.Equals(digits, selfDigits, StringComparison.Ordinal))
                {
                    continue;
                }

                // With the markers 4989 and 089, a stored 4989123456 matches the first and
                // 089123456 matches the second.
                var sameArea = digits.StartsWith(areaMarker, StringComparison.Ordinal) ||
                               digits.StartsWith(areaMarkerZero, StringComparison.Ordinal);
                if (!sameArea)
                {
                    continue;
                }

                // Without an external ID, name plus raw number identifies the entry; keys compare
                // case-insensitively, so a repeat of the same entry is skipped.
                var dedupeKey = contact.ExternalId ?? $"{contact.Name}|{raw}";
                if (!seenKeys.Add(dedupeKey))
                {
                    continue;
                }

                var reason = decomposition.IsMobile
                    ? $"Gleicher Mobilfunk-Prefix +{cc} {decomposition.AreaCode}"
                    : $"Gleiche Vorwahl +{cc} {decomposition.AreaCode} ({decomposition.RegionName})";
                hits.Add(new RegionalContactHint(
                    contact.Name ?? string.Empty,
                    raw,
                    contact.Info?.Split('|').FirstOrDefault()?.Trim(),
                    contact.Email,
                    contact.ExternalId,
                    reason));
                // Only the first matching number of a contact becomes a hint.
                break;
            }
        }

        return hits;
    }
}
