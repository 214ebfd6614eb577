/*
 * Returns a tenant's stored compliance settings: the upsert request's fields plus the tenant's id,
 * identifier and last-update time.
 */
namespace LormeVio.Contracts.Compliance;

public sealed record TenantComplianceSettingsResponse(
    Guid TenantId,
    string TenantIdentifier,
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
