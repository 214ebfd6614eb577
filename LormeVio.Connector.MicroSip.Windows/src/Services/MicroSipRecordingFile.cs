/*
 * Carries one call recording's file location, phone number, direction, timing and external
 * identifiers as an immutable value.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// As a positional record, equality compares all nine fields, and a changed copy needs a with
/// expression.
/// </summary>
public sealed record MicroSipRecordingFile(
    string FilePath,
    string FileName,
    string PhoneNumber,
    string Direction,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int DurationSeconds,
    string ExternalRecordingId,
    string ExternalCallId);
