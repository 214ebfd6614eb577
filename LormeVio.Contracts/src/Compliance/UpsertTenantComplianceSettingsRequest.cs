/*
 * Carries compliance settings to store for a tenant; any property left unset at initialisation
 * keeps its default here, giving observe mode, four labels, region eu-de, every Allow and consent
 * flag on, and 30-day retention.
 */
namespace LormeVio.Contracts.Compliance;

public sealed class UpsertTenantComplianceSettingsRequest
{
    public string EnforcementMode { get; init; } = "observe";

    public IReadOnlyCollection<string> ComplianceLabels { get; init; } =
    [
        "c5",
        "iso27001",
        "gdpr",
        "nis2"
    ];

    public string DataResidencyRegion { get; init; } = "eu-de";

    public bool AllowCallRecording { get; init; } = true;

    public bool RequireRecordingConsent { get; init; } = true;

    public bool AllowPortalRecordingUpload { get; init; } = true;

    public bool AllowAiTranscription { get; init; } = true;

    public bool AllowActHistoryExport { get; init; } = true;

    public bool AllowActTranscriptHistoryExport { get; init; } = true;

    /// <summary>
    /// Off by default, like the host restriction below.
    /// </summary>
    public bool MinimizePersonalData { get; init; }

    public bool RestrictPortalBaseUrlToAllowedHosts { get; init; }

    /// <summary>
    /// Defaults to an empty collection, so turning on the restriction lists no hosts unless the
    /// caller supplies some.
    /// </summary>
    public IReadOnlyCollection<string> AllowedPortalHosts { get; init; } = Array.Empty<string>();

    public int RecordingRetentionDays { get; init; } = 30;

    public int TranscriptArtifactRetentionDays { get; init; } = 30;
}
