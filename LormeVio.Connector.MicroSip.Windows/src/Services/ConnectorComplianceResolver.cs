/*
 * Merges the connector's local feature switches with tenant compliance settings fetched from the
 * portal into one ResolvedComplianceSettings record. GetResolvedSettingsAsync makes one portal
 * fetch per call and caches nothing. On success it combines each switch with the portal value, and
 * the portal can tighten a switch only when its mode is "enforce". It also checks the configured
 * portal URL host against the portal's allow list. On failure it logs and returns the local
 * switches unchanged with Source "local", while static helpers normalize the mode, check the host
 * and build the " | "-joined summary text.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ConnectorComplianceResolver : IConnectorComplianceResolver
{
    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly ILogger<ConnectorComplianceResolver> _logger;

    public ConnectorComplianceResolver(
        IPortalEventPublisher portalEventPublisher,
        ILogger<ConnectorComplianceResolver> logger)
    {
        _portalEventPublisher = portalEventPublisher;
        _logger = logger;
    }

    public async Task<ResolvedComplianceSettings> GetResolvedSettingsAsync(
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        var portalResult = await _portalEventPublisher.FetchTenantComplianceSettingsAsync(cancellationToken);
        // Success with null Data is handled like a failure and yields the local result below.
        if (portalResult.Success && portalResult.Data is not null)
        {
            // The comparison ignores case, so "Enforce" also enforces; any other value, including
            // null, means observe mode, where portal flags do not change the local switches.
            var enforced = string.Equals(portalResult.Data.EnforcementMode, "enforce", StringComparison.OrdinalIgnoreCase);
            // The host check runs in observe mode too, but there it only feeds
            // PortalBaseUrlAllowed and the summary, not forwarding.
            var portalBaseUrlAllowed = IsPortalBaseUrlAllowed(
                settings.PortalBaseUrl,
                portalResult.Data.RestrictPortalBaseUrlToAllowedHosts,
                portalResult.Data.AllowedPortalHosts);

            // When enforced, permissions are AND-ed, so the portal can switch a feature off but
            // never on: local recording true with portal AllowCallRecording false gives false.
            var effectiveRecording = enforced
                ? settings.EnableCallRecording && portalResult.Data.AllowCallRecording
                : settings.EnableCallRecording;

            // Consent is OR-ed instead, because requiring consent is the stricter direction: the
            // portal can add a consent check the local settings lack but cannot remove one.
            var effectiveConsent = enforced
                ? settings.EnableRecordingConsentCheck || portalResult.Data.RequireRecordingConsent
                : settings.EnableRecordingConsentCheck;

            // Forwarding also needs the host check: with both switches true but restriction on and
            // the URL host not listed, forwarding resolves to false.
            var effectiveForwarding = enforced
                ? settings.ForwardCallRecordingsToPortal && portalResult.Data.AllowPortalRecordingUpload && portalBaseUrlAllowed
                : settings.ForwardCallRecordingsToPortal;

            var effectiveTranscription = enforced
                ? settings.EnableRecordingTranscription && portalResult.Data.AllowAiTranscription
                : settings.EnableRecordingTranscription;

            var effectiveHistory = enforced
                ? settings.CreateActHistoryEntries && portalResult.Data.AllowActHistoryExport
                : settings.CreateActHistoryEntries;

            // Uses the already resolved effectiveTranscription, so a portal that denies
            // transcription also denies transcript export; the observe branch mirrors the local
            // fallback formula.
            var effectiveTranscriptExport = enforced
                ? settings.CreateActHistoryEntries && portalResult.Data.AllowActTranscriptHistoryExport && effectiveTranscription
                : settings.CreateActHistoryEntries && settings.EnableRecordingTranscription;

            // Data minimization and retention apply only when enforced; retention days are clamped
            // to 0..3650, so 5000 becomes 3650 and -1 becomes 0, while observe mode reports 0.
            return new ResolvedComplianceSettings(
                Source: "portal",
                EnforcementMode: NormalizeEnforcementMode(portalResult.Data.EnforcementMode),
                Enforced: enforced,
                EndpointAvailable: true,
                ComplianceLabels: portalResult.Data.ComplianceLabels,
                DataResidencyRegion: portalResult.Data.DataResidencyRegion,
                PortalBaseUrlAllowed: portalBaseUrlAllowed,
                AllowCallRecording: effectiveRecording,
                RequireRecordingConsent: effectiveConsent,
                AllowPortalRecordingUpload: effectiveForwarding,
                AllowAiTranscription: effectiveTranscription,
                AllowActHistoryExport: effectiveHistory,
                AllowActTranscriptHistoryExport: effectiveTranscriptExport,
                MinimizePersonalData: enforced && portalResult.Data.MinimizePersonalData,
                RecordingRetentionDays: enforced ? Math.Clamp(portalResult.Data.RecordingRetentionDays, 0, 3650) : 0,
                TranscriptArtifactRetentionDays: enforced ? Math.Clamp(portalResult.Data.TranscriptArtifactRetentionDays, 0, 3650) : 0,
                Summary: BuildPortalSummary(portalResult.Data, enforced, portalBaseUrlAllowed));
        }

        // The log level depends on the cause: an unavailable endpoint logs at debug, any other
        // failure at warning with the portal message; success with null Data on an available
        // endpoint logs nothing.
        if (!portalResult.EndpointAvailable)
        {
            _logger.LogDebug("Portal compliance settings endpoint unavailable. Falling back to local settings.");
        }
        else if (!portalResult.Success)
        {
            _logger.LogWarning(
                "Portal compliance settings could not be resolved. Falling back to local settings. {Message}",
                portalResult.Message);
        }

        // The fallback reports no enforcement, no labels, no retention and a passing host check;
        // EndpointAvailable is passed through so callers can tell a missing endpoint from a failed
        // fetch.
        return new ResolvedComplianceSettings(
            Source: "local",
            EnforcementMode: "local",
            Enforced: false,
            EndpointAvailable: portalResult.EndpointAvailable,
            ComplianceLabels: [],
            DataResidencyRegion: string.Empty,
            PortalBaseUrlAllowed: true,
            AllowCallRecording: settings.EnableCallRecording,
            RequireRecordingConsent: settings.EnableRecordingConsentCheck,
            AllowPortalRecordingUpload: settings.ForwardCallRecordingsToPortal,
            AllowAiTranscription: settings.EnableRecordingTranscription,
            AllowActHistoryExport: settings.CreateActHistoryEntries,
            AllowActTranscriptHistoryExport: settings.CreateActHistoryEntries && settings.EnableRecordingTranscription,
            MinimizePersonalData: false,
            RecordingRetentionDays: 0,
            TranscriptArtifactRetentionDays: 0,
            Summary: "Lokale Konfiguration ohne zentrale Portal-Compliance.");
    }

    /// <summary>
    /// Collapses every non-"enforce" value to "observe", matching how Enforced is decided.
    /// </summary>
    private static string NormalizeEnforcementMode(string value)
    {
        return string.Equals(value, "enforce", StringComparison.OrdinalIgnoreCase)
            ? "enforce"
            : "observe";
    }

    /// <summary>
    /// Mode and region segments are always present, and the others are appended in order: enforced,
    /// region "EU", consent required and a blocked host give "Portal-Regeln erzwungen | Region EU |
    /// Consent Pflicht | Portal-Host blockiert".
    /// </summary>
    private static string BuildPortalSummary(PortalComplianceSettingsSnapshot settings, bool enforced, bool portalBaseUrlAllowed)
    {
        var segments = new List<string>
        {
            enforced ? "Portal-Regeln erzwungen" : "Portal-Regeln beobachtend",
            string.IsNullOrWhiteSpace(settings.DataResidencyRegion)
                ? "Region offen"
                : $"Region {settings.DataResidencyRegion}"
        };

        // Takes the portal's raw consent flag in both modes, unlike the minimization segment,
        // which needs enforced.
        if (settings.RequireRecordingConsent)
        {
            segments.Add("Consent Pflicht");
        }

        if (settings.MinimizePersonalData && enforced)
        {
            segments.Add("Datenminimierung aktiv");
        }

        // The host segment appears only when the portal restricts hosts.
        if (settings.RestrictPortalBaseUrlToAllowedHosts)
        {
            segments.Add(portalBaseUrlAllowed ? "Portal-Host erlaubt" : "Portal-Host blockiert");
        }

        return string.Join(" | ", segments);
    }

    /// <summary>
    /// Returns true when no restriction applies; otherwise false for a null or empty list, a
    /// relative or unparseable URL, or an empty host. Only the host is compared, ignoring case and
    /// without regard to scheme, port or path. The match must be exact, so an allowed
    /// "app.example.com" does not admit "eu.app.example.com".
    /// </summary>
    private static bool IsPortalBaseUrlAllowed(
        string portalBaseUrl,
        bool restrictToAllowedHosts,
        IReadOnlyCollection<string> allowedHosts)
    {
        if (!restrictToAllowedHosts)
        {
            return true;
        }

        if (allowedHosts is null || allowedHosts.Count == 0)
        {
            return false;
        }

        if (!Uri.TryCreate(portalBaseUrl, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        return allowedHosts.Any(host => string.Equals(host, uri.Host, StringComparison.OrdinalIgnoreCase));
    }
}
