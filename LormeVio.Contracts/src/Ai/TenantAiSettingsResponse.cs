/*
 * Carries one tenant's recording-transcription switch, Mistral connection and model settings,
 * daily minute allowances, and its current transcription usage status in a single immutable
 * response.
 */
namespace LormeVio.Contracts.Ai;

/// <summary>
/// Positional record: each constructor parameter becomes an init-only property, and equality
/// compares all fields by value.
/// </summary>
public sealed record TenantAiSettingsResponse(
    Guid TenantId,
    string TenantIdentifier,
    bool EnableRecordingTranscription,
    string MistralBaseUrl,
    string? MistralApiKey,
    bool HasApiKey,
    DateTimeOffset? MistralApiKeyExpiresAt,
    int TranscriptionIncludedMinutesPerDay,
    int TranscriptionExtraMinutesPerDay,
    string? MistralTranscriptionModel,
    string? MistralTextModel,
    string? MistralLanguage,
    bool MistralCreateSummary,
    bool MistralSmoothTranscript,
    DateTimeOffset UpdatedAt,
    TranscriptionUsageStatusResponse Usage);
