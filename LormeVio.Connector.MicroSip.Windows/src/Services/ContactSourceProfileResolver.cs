/*
 * Produces the ordered list of contact source profiles, reading settings fresh on every call. If
 * any profiles are stored, they win. Otherwise profiles are built from the legacy comma-separated
 * source list or, failing that, the single legacy directory source, with options and sync defaults
 * copied from the flat settings. GetByIdAsync runs the same resolution, so ids of generated
 * profiles depend on their position in the legacy list.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Kompatibilitätsschicht: leitet aus bestehenden Legacy-Feldern effektive Profile ab.
/// </summary>
public sealed class ContactSourceProfileResolver : IContactSourceProfileResolver
{
    private readonly IConnectorSettingsStore _settingsStore;

    public ContactSourceProfileResolver(IConnectorSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public async Task<IReadOnlyList<ContactSourceProfile>> GetEffectiveProfilesAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var persisted = settings.ContactSourceProfiles;
        // Once any profile is stored, the legacy fields are never consulted. This holds even if
        // every stored entry is dropped for a blank SourceType, which yields an empty list.
        if (persisted is not null && persisted.Count > 0)
        {
            // OrderBy is stable, so equal Priority values keep their stored order. Enabled is not
            // checked here.
            return persisted
                .Where(p => !string.IsNullOrWhiteSpace(p.SourceType))
                .OrderBy(p => p.Priority)
                .ToArray();
        }

        // An empty list falls back to the single legacy source. A blank value or "auto" (any
        // casing) there produces no profiles at all.
        var activeSources = SplitCsv(settings.ActiveContactSourceProfiles);
        if (activeSources.Count == 0)
        {
            var fallback = NormalizeSourceType(settings.ContactSyncDirectorySource);
            activeSources = string.IsNullOrWhiteSpace(fallback) || string.Equals(fallback, "auto", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<string>()
                : new[] { fallback };
        }

        // The index sets the priority (100 + index) and any generic "source-{index}" id. Example:
        // "portal,google" yields portal-default at 100 and google-default at 101.
        return activeSources
            .Select((id, index) => BuildAutoProfile(id, settings, index))
            .ToArray();
    }

    public async Task<ContactSourceProfile?> GetByIdAsync(string profileId, CancellationToken cancellationToken)
    {
        var profiles = await GetEffectiveProfilesAsync(cancellationToken);
        // Matches ids case-insensitively and returns null when none matches. Each call reloads
        // settings and rebuilds the list.
        return profiles.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
    }

    private static ContactSourceProfile BuildAutoProfile(string sourceType, ConnectorSettings settings, int index)
    {
        var normalized = NormalizeSourceType(sourceType);
        // Known types get fixed ids, and SplitCsv removes duplicates, so each known type appears
        // once. Unknown types use their normalized name as the display name.
        var (profileId, displayName) = normalized switch
        {
            "portal" => ("portal-default", "GALSAZA Portal"),
            "outlook" => ("outlook-default", "Outlook (Cloud-Verzeichnis)"),
            "google" => ("google-default", "Google Kontakte"),
            "act-sdk" => ("act-sdk-default", "ACT! Framework (lokal)"),
            "act-webapi" => ("act-webapi-default", "ACT! Web API"),
            _ => ($"source-{index}", normalized)
        };

        // Option keys are case-insensitive. ACT field lists are added only when non-blank, whereas
        // Outlook and Google always get all three keys, with empty strings for missing values and
        // booleans written as "true"/"false".
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (normalized is "act-sdk" or "act-webapi")
        {
            if (!string.IsNullOrWhiteSpace(settings.ActContactPhoneFields))
            {
                options["actContactFields"] = settings.ActContactPhoneFields;
            }

            if (!string.IsNullOrWhiteSpace(settings.ActCompanyPhoneFields))
            {
                options["actCompanyFields"] = settings.ActCompanyPhoneFields;
            }
        }

        if (normalized == "outlook")
        {
            options["endpointPath"] = settings.OutlookDirectoryEndpointPath ?? string.Empty;
            options["sourceToken"] = settings.OutlookDirectorySourceToken ?? string.Empty;
            options["usePortalFallback"] = settings.OutlookDirectoryUsePortalFallback ? "true" : "false";
        }

        if (normalized == "google")
        {
            options["endpointPath"] = settings.GoogleDirectoryEndpointPath ?? string.Empty;
            options["sourceToken"] = settings.GoogleDirectorySourceToken ?? string.Empty;
            options["usePortalFallback"] = settings.GoogleDirectoryUsePortalFallback ? "true" : "false";
        }

        // Generated profiles are always enabled. Non-positive limits fall back to defaults: an
        // interval of 0 becomes 30 minutes and max items of -5 becomes 250, while 15 stays 15.
        return new ContactSourceProfile
        {
            Id = profileId,
            SourceType = normalized,
            DisplayName = displayName,
            Enabled = true,
            Priority = 100 + index,
            SyncIntervalMinutes = settings.ContactSyncIntervalMinutes <= 0 ? 30 : settings.ContactSyncIntervalMinutes,
            MaxItems = settings.ContactSyncMaxItems <= 0 ? 250 : settings.ContactSyncMaxItems,
            Query = settings.ContactSyncQuery ?? string.Empty,
            PhoneFormatProfile = settings.PhoneNumberFormatProfile ?? string.Empty,
            DefaultCountryCode = settings.PhoneDefaultCountryCode ?? string.Empty,
            Options = options
        };
    }

    private static string NormalizeSourceType(string? value)
        => ContactDirectorySourceModes.NormalizeSourceType(value);

    private static IReadOnlyList<string> SplitCsv(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        // Empty segments and surrounding whitespace are removed before normalizing. Entries that
        // normalize to blank are dropped, and duplicates are compared case-insensitively, so a
        // repeated source appears once, at its first position.
        return value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeSourceType)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
