/*
 * Two immutable records: a result pairing a list of directory paths with a list of recording
 * entries.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Only Direction is nullable; duration is stored as whole seconds.
/// </summary>
public sealed record UnassignedRecordingInfo(
    string FilePath,
    string FileName,
    string PhoneNumber,
    string? Direction,
    DateTimeOffset StartedAt,
    int DurationSeconds);

public sealed record UnassignedRecordingsResult(
    IReadOnlyList<string> Directories,
    IReadOnlyList<UnassignedRecordingInfo> Recordings);
