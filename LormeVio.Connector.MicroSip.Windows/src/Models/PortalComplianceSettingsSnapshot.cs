/*
 * Holds one immutable set of portal compliance settings: enforcement mode, labels, residency
 * region, and the permissions for recording, transcription and export. It also lists the allowed
 * portal hosts, gives retention periods in days, and records when the settings were updated.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalComplianceSettingsSnapshot(
    string EnforcementMode,
    IReadOnlyCollection<string> ComplianceLabels,
    string DataResidencyRegion,
    bool AllowCallRecording,
    bool RequireRecordingConsent,
    bool AllowPortalRecordingUpload,
    bool AllowAiTranscription,
    bool AllowActHistoryExport,
    bool AllowActTranscriptHistoryExport,
    bool MinimizePersonalData,
    bool RestrictPortalBaseUrlToAllowedHosts,
    IReadOnlyCollection<string> AllowedPortalHosts,
    int RecordingRetentionDays,
    int TranscriptArtifactRetentionDays,
    DateTimeOffset UpdatedAt);
