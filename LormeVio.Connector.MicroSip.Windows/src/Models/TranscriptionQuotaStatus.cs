/*
 * Plain init-only snapshot of transcription usage across day, week and all-time scopes; no
 * property is computed, so totals and flags hold whatever the creator sets.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class TranscriptionQuotaStatus
{
    public int IncludedMinutesPerDay { get; init; }

    public int ExtraMinutesPerDay { get; init; }

    /// <summary>
    /// Not derived from included plus extra minutes; whoever builds the status must keep them
    /// consistent.
    /// </summary>
    public int TotalMinutesPerDay { get; init; }

    public string DateKey { get; init; } = string.Empty;

    public int UsedSeconds { get; init; }

    public int RemainingSeconds { get; init; }

    public int ProcessedRecordingsCount { get; init; }

    public bool LimitReached { get; init; }

    public DateTimeOffset? LastProcessedAt { get; init; }

    public int WeekUsedSeconds { get; init; }

    public int WeekProcessedRecordingsCount { get; init; }

    public long AllTimeUsedSeconds { get; init; }

    public long AllTimeProcessedRecordingsCount { get; init; }

    public DateTimeOffset? FirstProcessedAt { get; init; }
}
