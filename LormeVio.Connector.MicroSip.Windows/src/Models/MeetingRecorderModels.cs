namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// The details of one meeting session, kept as "session.json" in its folder
/// (MeetingSessionInfoRequest without the folder name).
/// </summary>
public sealed class MeetingSessionInfo
{
    public string Subject { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerExternalId { get; init; } = string.Empty;
    public IReadOnlyList<string> Participants { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One session folder under the meeting folder; DirectoryName is the folder's name, which the
/// meeting routes take as "dir".
/// </summary>
public sealed record MeetingRecordingSession(
    string DirectoryName,
    DateTimeOffset CreatedAt,
    int AudioFiles,
    long SizeKb,
    string Subject);

/// <summary>
/// The transcript of one audio file of the current session.
/// </summary>
public sealed record MeetingTranscriptEntry(string FileName, string Text);

/// <summary>
/// Supported is false off Windows, where nothing can be recorded; DirectoryName names the current
/// session (the one recorded, transcribed or saved last).
/// </summary>
public sealed record MeetingRecorderStatus(
    bool Supported,
    bool IsRecording,
    string? DirectoryName,
    DateTimeOffset? StartedAt,
    string BaseDirectory,
    string Message);
