/*
 * Immutable record holding the resolved compliance policy: its source, whether it is enforced, and
 * the permissions and retention periods it sets.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Record equality compares ComplianceLabels by reference, so two instances with identical label
/// contents in different collections are unequal.
/// </summary>
public sealed record ResolvedComplianceSettings(
    string Source,
    string EnforcementMode,
    bool Enforced,
    bool EndpointAvailable,
    IReadOnlyCollection<string> ComplianceLabels,
    string? DataResidencyRegion,
    bool PortalBaseUrlAllowed,
    bool AllowCallRecording,
    bool RequireRecordingConsent,
    bool AllowPortalRecordingUpload,
    bool AllowAiTranscription,
    bool AllowActHistoryExport,
    bool AllowActTranscriptHistoryExport,
    bool MinimizePersonalData,
    int RecordingRetentionDays,
    int TranscriptArtifactRetentionDays,
    string Summary);
