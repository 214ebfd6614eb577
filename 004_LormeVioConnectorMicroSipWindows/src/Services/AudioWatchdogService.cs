using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Serilog;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed record AudioCleanupRunResult(
    bool Enabled,
    int RetentionDays,
    int DeletedMeetingFiles,
    int RescuedTranscripts,
    int DeletedCallRecordings);

public sealed class AudioCleanupMarker
{
    public int RetentionDays { get; set; }

    public List<AudioCleanupDeletedFile> DeletedFiles { get; set; } = [];
}

public sealed record AudioCleanupDeletedFile(
    string FileName,
    long SizeKb,
    DateTime RecordedAtUtc,
    DateTime DeletedAtUtc,
    bool TranscriptSaved);

/// <summary>
/// Логирование audio-watchdog отдельным сплит-логом: %LOCALAPPDATA%\LormeVio Bridge\logs\audio-watchdog-YYYYMMDD.log.
/// </summary>
public static class AudioWatchdogLogPaths
{
    public const string FileNamePrefix = "audio-watchdog-";
    /// <summary>
    /// Must equal the watchdog's full type name so log filtering by source context sends its events
    /// to this file.
    /// </summary>
    public const string SourceContext = "LormeVio.Connector.MicroSip.Windows.Services.AudioWatchdogService";

    public static string ResolveDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LormeVio Bridge",
            "logs");

    /// <summary>
    /// Базовый путь для роллинг-лога: дату к имени файла добавляет сам Serilog.
    /// </summary>
    public static string ResolveRollingPath() =>
        Path.Combine(ResolveDirectory(), FileNamePrefix + ".log");

    /// <summary>
    /// Имя дневного файла за текущую дату в локальной таймзоне.
    /// </summary>
    public static string ResolveCurrentPath() =>
        Path.Combine(ResolveDirectory(), $"{FileNamePrefix}{DateTime.Now:yyyyMMdd}.log");
}
