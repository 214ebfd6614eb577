using System.Runtime.Versioning;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Meeting-Recorder: nimmt Systemton (WASAPI-Loopback) und Mikrofon als zwei WAV-Dateien in einen
/// neuen Sitzungsordner (yyyyMMdd_HHmmss) unter MeetingRecordingDirectory auf, sonst unter
/// "Meetings" im gemeinsamen Stammordner. Aufnehmen geht nur unter Windows; Sitzungen,
/// Sitzungsdaten (session.json), Transkripte (.txt neben der Audiodatei), Sprechertext
/// (speakers.txt) und Löschen arbeiten überall auf den Dateien.
/// </summary>
public sealed class MeetingRecorderService(
    IConnectorSettingsStore settingsStore,
    IAudioDeviceCatalogService deviceCatalog,
    IMistralAudioProcessingService mistral,
    IConnectorAiSettingsResolver aiSettingsResolver,
    ILogger<MeetingRecorderService> logger) : IDisposable
{
    private const string SessionInfoFileName = "session.json";
    private const string SpeakerTextFileName = "speakers.txt";
    private static readonly string[] AudioExtensions = [".mp3", ".wav"];
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly object _gate = new();
    private (List<IDisposable> Tracks, string Directory, DateTimeOffset StartedAt)? _recording;
    private string? _currentDirectory;

    public IReadOnlyList<MeetingTranscriptEntry> Transcript => _currentDirectory is null || !Directory.Exists(_currentDirectory)
        ? Array.Empty<MeetingTranscriptEntry>()
        : AudioFiles(_currentDirectory)
            .Where(file => File.Exists(Path.ChangeExtension(file, ".txt")))
            .Select(file => new MeetingTranscriptEntry(Path.GetFileName(file), File.ReadAllText(Path.ChangeExtension(file, ".txt"))))
            .ToArray();

    public MeetingRecorderStatus GetStatus()
    {
        var recording = _recording;
        return new MeetingRecorderStatus(
            OperatingSystem.IsWindows(),
            recording is not null,
            _currentDirectory is null ? null : Path.GetFileName(_currentDirectory),
            recording?.StartedAt,
            GetBaseDirectory(),
            !OperatingSystem.IsWindows() ? "Die Meeting-Aufnahme ist nur unter Windows verfügbar."
                : recording is not null ? "Meeting-Aufnahme läuft." : "Bereit.");
    }

    public IReadOnlyCollection<AudioDeviceDescriptor> GetAudioDevices() =>
        OperatingSystem.IsWindows() ? deviceCatalog.GetDevices() : Array.Empty<AudioDeviceDescriptor>();

    /// <summary>
    /// A blank device id falls back to the one in the settings, then to the default communications
    /// device (playback for the system sound, recording for the microphone).
    /// </summary>
    public async Task<ConnectorActionResult> StartAsync(string? loopbackDeviceId, string? microphoneDeviceId, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return ConnectorActionResult.Fail("Die Meeting-Aufnahme ist nur unter Windows verfügbar.");
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        lock (_gate)
        {
            if (_recording is not null)
            {
                return ConnectorActionResult.Fail("Es läuft bereits eine Meeting-Aufnahme.");
            }

            var directory = Path.Combine(ResolveBaseDirectory(settings), DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var tracks = new List<IDisposable>();
            try
            {
                Directory.CreateDirectory(directory);
                using var enumerator = new MMDeviceEnumerator();
                var loopback = ResolveDevice(enumerator, loopbackDeviceId, settings.MeetingRecorderLoopbackDeviceId, DataFlow.Render);
                tracks.Add(new CaptureTrack(new WasapiLoopbackCapture(loopback), Path.Combine(directory, "system.wav")));
                var microphone = ResolveDevice(enumerator, microphoneDeviceId, settings.MeetingRecorderMicrophoneDeviceId, DataFlow.Capture);
                tracks.Add(new CaptureTrack(new WasapiCapture(microphone), Path.Combine(directory, "mikrofon.wav")));
            }
            catch (Exception ex)
            {
                tracks.ForEach(track => track.Dispose());
                logger.LogWarning(ex, "Meeting-Aufnahme konnte nicht gestartet werden.");
                return ConnectorActionResult.Fail("Meeting-Aufnahme konnte nicht gestartet werden: " + ex.Message);
            }

            (_recording, _currentDirectory) = ((tracks, directory, DateTimeOffset.Now), directory);
            return ConnectorActionResult.Ok("Meeting-Aufnahme gestartet.", Metadata(directory));
        }
    }

    public async Task<ConnectorActionResult> StopAsync()
    {
        (List<IDisposable> Tracks, string Directory, DateTimeOffset StartedAt)? recording;
        lock (_gate)
        {
            (recording, _recording) = (_recording, null);
        }

        if (recording is not { } stopped || !OperatingSystem.IsWindows())
        {
            return ConnectorActionResult.Fail("Es läuft keine Meeting-Aufnahme.");
        }

        await Task.WhenAll(stopped.Tracks.Cast<CaptureTrack>().Select(track => track.StopAsync()));
        stopped.Tracks.ForEach(track => track.Dispose());
        return ConnectorActionResult.Ok("Meeting-Aufnahme gespeichert.", Metadata(stopped.Directory));
    }

    public IReadOnlyList<MeetingRecordingSession> GetRecordingSessions()
    {
        var baseDirectory = GetBaseDirectory();
        if (!Directory.Exists(baseDirectory))
        {
            return Array.Empty<MeetingRecordingSession>();
        }

        return Directory.GetDirectories(baseDirectory)
            .Select(directory =>
            {
                var audio = AudioFiles(directory);
                return new MeetingRecordingSession(
                    Path.GetFileName(directory),
                    Directory.GetCreationTime(directory),
                    audio.Length,
                    audio.Sum(file => new FileInfo(file).Length) / 1024,
                    ReadSessionInfo(directory).Subject);
            })
            .OrderByDescending(session => session.DirectoryName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public MeetingSessionInfo GetSessionInfo(string dir) =>
        ResolveSessionDirectory(dir) is { } directory ? ReadSessionInfo(directory) : new MeetingSessionInfo();

    /// <summary>
    /// Without a folder name the current session is meant.
    /// </summary>
    public ConnectorActionResult SaveSessionInfo(string? dir, MeetingSessionInfo info)
    {
        if (ResolveSessionDirectory(dir) is not { } directory)
        {
            return ConnectorActionResult.Fail("Meeting-Sitzung nicht gefunden.");
        }

        WriteSessionInfo(directory, info);
        _currentDirectory = directory;
        return ConnectorActionResult.Ok("Sitzungsdaten gespeichert.", Metadata(directory));
    }

    /// <summary>
    /// Asks the AI text model for the names in the current session's transcript and adds them to
    /// the session's participants.
    /// </summary>
    public async Task<ConnectorActionResult> DetectParticipantsAsync(CancellationToken cancellationToken)
    {
        var (directory, answer) = await AskAboutTranscriptAsync(
            "Nenne alle Personen, die in diesem Meeting-Transkript sprechen oder namentlich genannt werden. Antworte nur mit den Namen, ein Name pro Zeile, ohne Erklärungen.",
            cancellationToken);
        if (!answer.Success)
        {
            return ConnectorActionResult.Fail(answer.Message);
        }

        var info = ReadSessionInfo(directory!);
        var names = answer.OutputText.Split('\n')
            .Select(line => line.Trim().TrimStart('-', '*', ' ').Trim())
            .Where(name => name.Length > 0);
        var participants = info.Participants.Concat(names).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        WriteSessionInfo(directory!, new MeetingSessionInfo
        {
            Subject = info.Subject,
            CustomerName = info.CustomerName,
            CustomerExternalId = info.CustomerExternalId,
            Participants = participants
        });
        return ConnectorActionResult.Ok($"{participants.Length} Teilnehmer erkannt.", new Dictionary<string, string>
        {
            ["directoryName"] = Path.GetFileName(directory!),
            ["participants"] = string.Join(", ", participants)
        });
    }

    /// <summary>
    /// Has the AI text model arrange the current session's transcript by speaker and keeps the
    /// result as the session's speaker text.
    /// </summary>
    public async Task<ConnectorActionResult> StructureSpeakersAsync(CancellationToken cancellationToken)
    {
        var participants = _currentDirectory is null ? [] : ReadSessionInfo(_currentDirectory).Participants;
        var (directory, answer) = await AskAboutTranscriptAsync(
            "Gliedere das folgende Meeting-Transkript nach Sprechern. Beginne jeden Redebeitrag mit dem Namen des Sprechers und einem Doppelpunkt. "
            + "system.wav enthält den Systemton (die Gesprächspartner), mikrofon.wav das eigene Mikrofon. "
            + (participants.Count > 0 ? $"Teilnehmer: {string.Join(", ", participants)}. " : string.Empty)
            + "Ändere keine Inhalte und erfinde nichts.",
            cancellationToken);
        if (!answer.Success)
        {
            return ConnectorActionResult.Fail(answer.Message);
        }

        await File.WriteAllTextAsync(Path.Combine(directory!, SpeakerTextFileName), answer.OutputText.Trim(), cancellationToken);
        return ConnectorActionResult.Ok("Sprechertext erstellt.", Metadata(directory!));
    }

    public string GetSpeakerText(string dir) =>
        ResolveSessionDirectory(dir) is { } directory && File.Exists(Path.Combine(directory, SpeakerTextFileName))
            ? File.ReadAllText(Path.Combine(directory, SpeakerTextFileName))
            : string.Empty;

    /// <summary>
    /// Transcribes one audio file through the AI service within the transcription quota and keeps
    /// the transcript as a .txt beside it; its folder becomes the current session.
    /// </summary>
    public async Task<MistralRecordingProcessingResult> TranscribeFileAsync(string filePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return MistralRecordingProcessingResult.Fail("Die Audio-Datei wurde nicht gefunden.");
        }

        var recordingId = "meeting:" + Path.GetRelativePath(GetBaseDirectory(), filePath).Replace('\\', '/');
        var durationSeconds = ReadDurationSeconds(filePath);
        var quota = await aiSettingsResolver.CanProcessAsync(recordingId, durationSeconds, cancellationToken);
        if (!quota.Allowed)
        {
            return MistralRecordingProcessingResult.Fail("KI-Kontingent erreicht: " + quota.Message);
        }

        var result = await mistral.ProcessRecordingAsync(
            filePath,
            new CallRecordingUploadRequest
            {
                FilePath = filePath,
                ExternalRecordingId = recordingId,
                Direction = "Meeting",
                StartedAt = File.GetCreationTime(filePath),
                DurationSeconds = durationSeconds
            },
            cancellationToken,
            allowWhenDisabled: true);
        if (!result.Success)
        {
            return result;
        }

        await aiSettingsResolver.RegisterProcessedAsync(recordingId, durationSeconds, cancellationToken);
        await File.WriteAllTextAsync(Path.ChangeExtension(filePath, ".txt"), result.TranscriptText, cancellationToken);
        _currentDirectory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        return result;
    }

    public string GetBaseDirectory() => ResolveBaseDirectory(settingsStore.GetAsync(CancellationToken.None).GetAwaiter().GetResult());

    /// <summary>
    /// Deletes a session folder (or a file) given by its path below the meeting folder.
    /// </summary>
    public ConnectorActionResult DeleteRecording(string path)
    {
        var baseDirectory = Path.GetFullPath(GetBaseDirectory());
        var target = Path.GetFullPath(Path.Combine(baseDirectory, path));
        if (!target.StartsWith(Path.TrimEndingDirectorySeparator(baseDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return ConnectorActionResult.Fail("Ungültiger Pfad.");
        }

        try
        {
            if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
            else
            {
                return ConnectorActionResult.Fail("Aufnahme nicht gefunden.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ConnectorActionResult.Fail("Aufnahme konnte nicht gelöscht werden: " + ex.Message);
        }

        if (string.Equals(_currentDirectory, target, StringComparison.OrdinalIgnoreCase))
        {
            _currentDirectory = null;
        }

        return ConnectorActionResult.Ok("Aufnahme gelöscht.");
    }

    public void Dispose()
    {
        _recording?.Tracks.ForEach(track => track.Dispose());
    }

    private async Task<(string? Directory, MistralTextGenerationResult Answer)> AskAboutTranscriptAsync(string instruction, CancellationToken cancellationToken)
    {
        var directory = _currentDirectory;
        var transcript = string.Join("\n\n", Transcript.Select(entry => $"[{entry.FileName}]\n{entry.Text}"));
        if (transcript.Length == 0)
        {
            return (directory, MistralTextGenerationResult.Fail("Für die aktuelle Meeting-Sitzung liegt noch kein Transkript vor."));
        }

        var ai = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        return (directory, await mistral.GenerateTextAsync(instruction + "\n\nTranskript:\n" + transcript, ai.MistralTextModel, cancellationToken));
    }

    private static string ResolveBaseDirectory(ConnectorSettings settings) =>
        string.IsNullOrWhiteSpace(settings.MeetingRecordingDirectory)
            ? Path.Combine(ConnectorStoragePaths.ResolveSharedRoot(), "Meetings")
            : ConnectorStoragePaths.ResolveConfiguredPath(settings.MeetingRecordingDirectory);

    /// <summary>
    /// A session folder directly below the meeting folder; a blank name means the current session.
    /// </summary>
    private string? ResolveSessionDirectory(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
        {
            return _currentDirectory;
        }

        var baseDirectory = Path.GetFullPath(GetBaseDirectory());
        var directory = Path.GetFullPath(Path.Combine(baseDirectory, dir));
        return string.Equals(Path.GetDirectoryName(directory), Path.TrimEndingDirectorySeparator(baseDirectory), StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(directory) ? directory : null;
    }

    private static MeetingSessionInfo ReadSessionInfo(string directory)
    {
        var path = Path.Combine(directory, SessionInfoFileName);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<MeetingSessionInfo>(File.ReadAllText(path), SerializerOptions) ?? new MeetingSessionInfo()
            : new MeetingSessionInfo();
    }

    private static void WriteSessionInfo(string directory, MeetingSessionInfo info) =>
        File.WriteAllText(Path.Combine(directory, SessionInfoFileName), JsonSerializer.Serialize(info, SerializerOptions));

    private static string[] AudioFiles(string directory) => Directory.GetFiles(directory)
        .Where(file => AudioExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// The length of a WAV file; other formats count as 0 seconds.
    /// </summary>
    private static int ReadDurationSeconds(string filePath)
    {
        if (!string.Equals(Path.GetExtension(filePath), ".wav", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        using var reader = new WaveFileReader(filePath);
        return (int)Math.Ceiling(reader.TotalTime.TotalSeconds);
    }

    private static Dictionary<string, string> Metadata(string directory) => new() { ["directoryName"] = Path.GetFileName(directory) };

    [SupportedOSPlatform("windows")]
    private static MMDevice ResolveDevice(MMDeviceEnumerator enumerator, string? requestedId, string configuredId, DataFlow flow)
    {
        var id = string.IsNullOrWhiteSpace(requestedId) ? configuredId : requestedId;
        return string.IsNullOrWhiteSpace(id)
            ? enumerator.GetDefaultAudioEndpoint(flow, Role.Communications)
            : enumerator.GetDevice(id.Trim());
    }

    /// <summary>
    /// One capture written to one WAV file; the file is complete once the capture has stopped.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class CaptureTrack : IDisposable
    {
        private readonly WasapiCapture _capture;
        private readonly WaveFileWriter _writer;
        private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public CaptureTrack(WasapiCapture capture, string filePath)
        {
            _capture = capture;
            _writer = new WaveFileWriter(filePath, capture.WaveFormat);
            capture.DataAvailable += (_, e) => _writer.Write(e.Buffer, 0, e.BytesRecorded);
            capture.RecordingStopped += (_, _) =>
            {
                _writer.Dispose();
                _stopped.TrySetResult();
            };
            capture.StartRecording();
        }

        public Task StopAsync()
        {
            _capture.StopRecording();
            return _stopped.Task;
        }

        public void Dispose()
        {
            _capture.Dispose();
            _writer.Dispose();
        }
    }
}
