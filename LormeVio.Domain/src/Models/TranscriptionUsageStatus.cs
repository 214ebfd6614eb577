/*
 * Daily transcription usage snapshot. Its defaults describe an unused day: 60 included and total
 * minutes, no extra minutes, and 3600 remaining seconds, which is 60 minutes times 60.
 */
namespace LormeVio.Domain.Models;

public sealed record TranscriptionUsageStatus
{
    public string DateKey { get; init; } = string.Empty;
    public int IncludedMinutesPerDay { get; init; } = 60;
    public int ExtraMinutesPerDay { get; init; }
    public int TotalMinutesPerDay { get; init; } = 60;
    public int UsedSeconds { get; init; }
    public int RemainingSeconds { get; init; } = 3600;
    public int ProcessedRecordingsCount { get; init; }
    public bool LimitReached { get; init; }
    public DateTimeOffset? LastProcessedAt { get; init; }
}
