/*
 * Immutable per-tenant compliance policy that holds the enforcement mode, labels, data residency,
 * permissions for recording, transcription and export, portal host limits and retention periods,
 * each with a default used when it is not set.
 */
namespace LormeVio.Domain.Models;

public sealed record TenantComplianceSettings
{
    public Guid TenantId { get; init; }

    public string TenantIdentifier { get; init; } = string.Empty;

    public string EnforcementMode { get; init; } = "observe";

    /// <summary>
    /// An initializer replaces this four-label default as a whole rather than adding to it.
    /// </summary>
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

    public bool MinimizePersonalData { get; init; }

    public bool RestrictPortalBaseUrlToAllowedHosts { get; init; }

    /// <summary>
    /// This list is empty by default.
    /// </summary>
    public IReadOnlyCollection<string> AllowedPortalHosts { get; init; } = [];

    /// <summary>
    /// Both retention periods default to 30 days.
    /// </summary>
    public int RecordingRetentionDays { get; init; } = 30;

    public int TranscriptArtifactRetentionDays { get; init; } = 30;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
