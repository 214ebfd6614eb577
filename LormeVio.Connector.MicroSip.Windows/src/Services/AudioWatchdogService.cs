/*
 * Holds result and marker records for audio cleanup, path helpers for the watchdog's separate
 * daily log, and a hosted background service that polls audio devices. The service loop rereads
 * settings on every pass, runs Check while the watchdog is enabled, then waits the configured
 * interval. Check compares current default devices and the presence of chosen devices against the
 * previous snapshot in the volatile _status field, logs only the differences, and swaps in a new
 * snapshot. GetStatusAsync returns whatever snapshot is current. Off Windows the loop exits at
 * once and the status keeps its initial message.
 */
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed record AudioCleanupRunResult(
    bool Enabled,
    int RetentionDays,
    int DeletedMeetingFiles,
    int RescuedTranscripts,
    int DeletedCallRecordings);

/// <summary>
/// DeletedFiles starts as an empty list, so a new marker can be appended to without a null check.
/// </summary>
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
    /// <summary>
    /// Both path helpers share this prefix, so the rolling base "audio-watchdog-.log", once dated,
    /// names the same file that ResolveCurrentPath builds.
    /// </summary>
    public const string FileNamePrefix = "audio-watchdog-";
    /// <summary>
    /// Matches the full type name that ILogger&lt;AudioWatchdogService&gt; uses as its category, so
    /// a filter on this value can route the service's entries into the split log.
    /// </summary>
    public const string SourceContext = "LormeVio.Connector.MicroSip.Windows.Services.AudioWatchdogService";

    /// <summary>
    /// LocalApplicationData resolves per user, so each Windows user gets their own log folder.
    /// </summary>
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

/// <summary>
/// Audio watchdog: while EnableAudioWatchdog is on, checks every AudioWatchdogPollIntervalSeconds
/// the default and communication devices and the devices chosen in the settings, and logs changes
/// and missing devices to its own log (AudioWatchdogLogPaths). Core Audio, so Windows only.
/// </summary>
public sealed class AudioWatchdogService(
    IConnectorSettingsStore settingsStore,
    IAudioDeviceCatalogService audioDeviceCatalog,
    ILogger<AudioWatchdogService> logger) : BackgroundService, IAudioWatchdogService
{
    /// <summary>
    /// Written by the background loop and read by GetStatusAsync on other threads; each update
    /// replaces the whole snapshot rather than mutating it.
    /// </summary>
    private volatile AudioWatchdogStatusSnapshot _status = new()
    {
        Message = OperatingSystem.IsWindows() ? "Noch keine Prüfung." : "Der Audio-Watchdog ist nur unter Windows verfügbar.",
    };

    public Task<AudioWatchdogStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken) => Task.FromResult(_status);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Rereading settings on every pass lets changes to the enable flag or the interval
                // take effect on the next iteration.
                var settings = await settingsStore.GetAsync(stoppingToken);
                try
                {
                    if (settings.EnableAudioWatchdog)
                    {
                        Check(settings);
                    }
                    else
                    {
                        // This replaces the snapshot built by Check, so its DefaultDevices and
                        // MissingDevices are not carried into the first check after the watchdog
                        // is turned back on.
                        _status = new AudioWatchdogStatusSnapshot { Available = true, Message = "Der Audio-Watchdog ist ausgeschaltet." };
                    }
                }
                catch (Exception exception)
                {
                    // A failing check is logged and the loop still reaches the delay, so the
                    // service keeps running and _status keeps its last value.
                    logger.LogWarning(exception, "Audio-Watchdog-Prüfung fehlgeschlagen.");
                }

                // Math.Max clamps zero or negative intervals to one second (0 becomes 1 s), which
                // prevents a tight loop; cancellation during the wait ends the loop through the
                // catch below.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, settings.AudioWatchdogPollIntervalSeconds)), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }

    /// <summary>
    /// One check against the device catalog. A chosen device counts as missing when no active
    /// endpoint has its id; what differs from the previous check is logged.
    /// </summary>
    internal AudioWatchdogStatusSnapshot Check(ConnectorSettings settings)
    {
        var devices = audioDeviceCatalog.GetDevices();
        // Takes the first device in that direction carrying the requested flag, or "" when none
        // does, so a machine without a default microphone reports "" for "Aufnahme".
        string DefaultName(string direction, bool communications) => devices
            .FirstOrDefault(device => device.Direction == direction && (communications ? device.IsDefaultCommunications : device.IsDefault))
            ?.DisplayName ?? string.Empty;
        var defaults = new Dictionary<string, string>
        {
            ["Wiedergabe"] = DefaultName("render", communications: false),
            ["Aufnahme"] = DefaultName("capture", communications: false),
            ["Kommunikation Wiedergabe"] = DefaultName("render", communications: true),
            ["Kommunikation Aufnahme"] = DefaultName("capture", communications: true),
        };
        (string Setting, string? Id)[] chosen =
        [
            (nameof(settings.MicroSipAudioRingDeviceId), settings.MicroSipAudioRingDeviceId),
            (nameof(settings.MicroSipAudioOutputDeviceId), settings.MicroSipAudioOutputDeviceId),
            (nameof(settings.MicroSipAudioInputDeviceId), settings.MicroSipAudioInputDeviceId),
            (nameof(settings.CustomRingingSignalDeviceId), settings.CustomRingingSignalDeviceId),
            (nameof(settings.MicrophoneBridgeInputDeviceId), settings.MicrophoneBridgeInputDeviceId),
            (nameof(settings.MicrophoneBridgeOutputDeviceId), settings.MicrophoneBridgeOutputDeviceId),
        ];
        // Blank ids are skipped; the rest are trimmed and matched case-insensitively, and each
        // miss is formatted as "Setting: id" for comparison across checks.
        var missing = chosen
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Id)
                            && !devices.Any(device => string.Equals(device.Id, entry.Id.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(entry => $"{entry.Setting}: {entry.Id!.Trim()}")
            .ToArray();

        var previous = _status;
        // GetValueOrDefault yields null for a role absent from the previous map, while name is
        // never null, so such a role is always logged as changed, shown as "-" -> name.
        foreach (var (role, name) in defaults.Where(entry => previous.DefaultDevices.GetValueOrDefault(entry.Key) != entry.Value))
        {
            logger.LogInformation("Standardgerät {Role}: {Previous} -> {Current}", role, previous.DefaultDevices.GetValueOrDefault(role) ?? "-", name);
        }

        // Except compares with ordinal string equality, so a device is warned about once when it
        // goes missing rather than on every poll.
        foreach (var entry in missing.Except(previous.MissingDevices))
        {
            logger.LogWarning("Gewähltes Audiogerät fehlt: {Device}", entry);
        }

        // The reverse difference logs chosen devices that were missing last time and are present
        // now.
        foreach (var entry in previous.MissingDevices.Except(missing))
        {
            logger.LogInformation("Gewähltes Audiogerät ist wieder da: {Device}", entry);
        }

        // Assigning and returning together makes the new snapshot both the baseline for the next
        // comparison and the value callers of Check receive.
        return _status = new AudioWatchdogStatusSnapshot
        {
            Enabled = true,
            Available = true,
            Message = missing.Length == 0 ? "Alle gewählten Audiogeräte sind vorhanden." : $"Gewählte Audiogeräte fehlen: {missing.Length}.",
            LastCheckAt = DateTimeOffset.Now,
            DefaultDevices = defaults,
            MissingDevices = missing,
        };
    }
}
