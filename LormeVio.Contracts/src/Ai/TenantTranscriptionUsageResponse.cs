/*
 * Per-tenant transcription settings and usage, pairing API key presence and expiry flags with the
 * current usage status.
 */
namespace LormeVio.Contracts.Ai;

public sealed record TenantTranscriptionUsageResponse(
    Guid TenantId,
    string TenantIdentifier,
    string TenantName,
    string TimeZoneId,
    bool EnableRecordingTranscription,
    bool HasApiKey,
    DateTimeOffset? MistralApiKeyExpiresAt,
    bool MistralApiKeyExpired,
    TranscriptionUsageStatusResponse Usage);
