/*
 * Describes one journal entry, pairing the call's timing and identifiers with a summary and its
 * recordings.
 */
namespace LormeVio.Contracts.Calls;

public sealed record CallJournalResponse(Guid Id, string Source, string Direction, string PhoneNumber, DateTimeOffset StartedAt, DateTimeOffset? AnsweredAt, DateTimeOffset? EndedAt, int DurationSeconds, string? ExternalCallId, string? ClientId, string Summary, IReadOnlyCollection<CallRecordingResponse> Recordings);
