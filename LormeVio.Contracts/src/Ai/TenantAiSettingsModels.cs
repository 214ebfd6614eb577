/*
 * Contracts for per-tenant AI settings: a response reporting one day's transcription usage against
 * a minute quota, and an update request for transcription and text-model options. Any field the
 * request omits takes the initializer default.
 */
namespace LormeVio.Contracts.Ai;

/// <summary>
/// Quotas are given in minutes but usage and remaining time in seconds.
/// </summary>
public sealed record TranscriptionUsageStatusResponse(
    string DateKey,
    int IncludedMinutesPerDay,
    int ExtraMinutesPerDay,
    int TotalMinutesPerDay,
    int UsedSeconds,
    int RemainingSeconds,
    int ProcessedRecordingsCount,
    bool LimitReached,
    DateTimeOffset? LastProcessedAt);

public sealed class UpsertTenantAiSettingsRequest
{
    public bool EnableRecordingTranscription { get; init; }

    public string MistralBaseUrl { get; init; } = "https://api.mistral.ai";

    public string? MistralApiKey { get; init; }

    public bool ClearMistralApiKey { get; init; }

    /// <summary>
    /// Nullable with no default, unlike the minutes field, whose default 1440 equals 24 hours.
    /// </summary>
    public int? MistralApiKeyLifetimeHours { get; init; }

    public int MistralApiKeyLifetimeMinutes { get; init; } = 1440;

    public int TranscriptionIncludedMinutesPerDay { get; init; } = 60;

    public int TranscriptionExtraMinutesPerDay { get; init; }

    public string MistralTranscriptionModel { get; init; } = "voxtral-mini-latest";

    public string MistralTextModel { get; init; } = "mistral-small-latest";

    /// <summary>
    /// Defaults to "de" but may be set to null explicitly.
    /// </summary>
    public string? MistralLanguage { get; init; } = "de";

    public bool MistralCreateSummary { get; init; }

    public bool MistralSmoothTranscript { get; init; } = true;
}
