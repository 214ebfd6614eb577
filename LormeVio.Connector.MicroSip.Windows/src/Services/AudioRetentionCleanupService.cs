/*
 * Computes a cutoff from the configured retention days and sweeps two roots: the meeting folder
 * recursively and the call folder at top level only. CleanDirectoryAsync collects the expired
 * audio files and handles them one folder at a time. For each file it may first write a cached
 * transcript next to it, then deletes the file and appends the deleted entries to that folder's
 * marker file. RunAsync adds up the counts from both roots.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Löscht Audiodateien (mp3/wav), die älter als AudioRetentionDays sind: Meeting-Aufnahmen im
/// MeetingRecordingDirectory (mit Unterordnern je Sitzung) und Anrufaufnahmen im Aufnahmeordner
/// (CallRecordingDirectory oder "Recordings" im gemeinsamen Stammordner). Liegt für eine Datei ein
/// Transkript im Transkript-Cache, wird es vorher als .txt daneben gesichert. Jeder Ordner mit
/// gelöschten Dateien bekommt eine Markierungsdatei mit der Liste. 0 Tage schaltet die Bereinigung ab.
/// </summary>
public sealed class AudioRetentionCleanupService(
    IConnectorSettingsStore settingsStore,
    ITranscriptionCacheStore transcriptionCache,
    ILogger<AudioRetentionCleanupService> logger) : IAudioRetentionCleanupService
{
    public const string MarkerFileName = "audio-cleanup.json";

    /// <summary>
    /// Compared ignoring case, so ".WAV" files are included too.
    /// </summary>
    private static readonly string[] AudioExtensions = [".mp3", ".wav"];
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public async Task<AudioCleanupRunResult> RunAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var retentionDays = settings.AudioRetentionDays;
        // Zero or negative values disable the run, and no directory is touched.
        if (retentionDays <= 0)
        {
            return new AudioCleanupRunResult(false, retentionDays, 0, 0, 0);
        }

        // Example: with 30 days, a file last written 31 days ago is older than the cutoff and gets
        // deleted.
        var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
        // Meeting cleanup is skipped entirely when no folder is configured, whereas call
        // recordings fall back to the shared root.
        var meeting = string.IsNullOrWhiteSpace(settings.MeetingRecordingDirectory)
            ? (Deleted: 0, Rescued: 0)
            : await CleanDirectoryAsync(
                ConnectorStoragePaths.ResolveConfiguredPath(settings.MeetingRecordingDirectory),
                SearchOption.AllDirectories,
                cutoffUtc,
                retentionDays,
                cancellationToken);
        var calls = await CleanDirectoryAsync(
            string.IsNullOrWhiteSpace(settings.CallRecordingDirectory)
                ? ConnectorStoragePaths.ResolveSharedRecordingsRootPath()
                : ConnectorStoragePaths.ResolveConfiguredPath(settings.CallRecordingDirectory),
            SearchOption.TopDirectoryOnly,
            cutoffUtc,
            retentionDays,
            cancellationToken);

        if (meeting.Deleted + calls.Deleted > 0)
        {
            logger.LogInformation(
                "Audio-Aufbewahrung ({RetentionDays} Tage): {MeetingFiles} Meeting-Dateien und {CallFiles} Anrufaufnahmen gelöscht, {Rescued} Transkripte gesichert.",
                retentionDays,
                meeting.Deleted,
                calls.Deleted,
                meeting.Rescued + calls.Rescued);
        }

        // The argument order is enabled, days, meeting deletions, rescued transcripts across both
        // roots, and call deletions.
        return new AudioCleanupRunResult(true, retentionDays, meeting.Deleted, meeting.Rescued + calls.Rescued, calls.Deleted);
    }

    private async Task<(int Deleted, int Rescued)> CleanDirectoryAsync(
        string rootDirectory,
        SearchOption searchOption,
        DateTime cutoffUtc,
        int retentionDays,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return (0, 0);
        }

        // The list is built in full before anything is deleted, so the directory is not changed
        // while it is being enumerated.
        var expired = Directory.EnumerateFiles(rootDirectory, "*", searchOption)
            .Where(path => AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .Select(path => new FileInfo(path))
            .Where(file => file.LastWriteTimeUtc < cutoffUtc)
            .ToList();

        var deleted = 0;
        var rescued = 0;
        // Grouping by folder gives each folder one marker update per run.
        foreach (var folder in expired.GroupBy(file => file.DirectoryName!))
        {
            var deletedFiles = new List<AudioCleanupDeletedFile>();
            foreach (var file in folder)
            {
                // Cancellation throws here, before the current folder's marker is written.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var transcriptPath = Path.ChangeExtension(file.FullName, ".txt");
                    // A transcript is rescued only when no .txt file exists yet, so existing
                    // transcripts are never overwritten.
                    if (!File.Exists(transcriptPath) && await TryRescueTranscriptAsync(file.FullName, transcriptPath, cancellationToken))
                    {
                        rescued++;
                    }

                    // Size and time are read before the delete; the size is in whole KB, so 1536
                    // bytes gives 1 and anything under 1024 gives 0.
                    var (sizeKb, recordedAtUtc) = (file.Length / 1024, file.LastWriteTimeUtc);
                    file.Delete();
                    deletedFiles.Add(new AudioCleanupDeletedFile(
                        file.Name,
                        sizeKb,
                        recordedAtUtc,
                        DateTime.UtcNow,
                        File.Exists(transcriptPath)));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be deleted is neither counted nor listed and is tried
                    // again next run, though a transcript rescued for it still counts.
                    logger.LogDebug(exception, "Audiodatei {File} konnte nicht gelöscht werden.", file.FullName);
                }
            }

            if (deletedFiles.Count > 0)
            {
                deleted += deletedFiles.Count;
                await AppendMarkerAsync(folder.Key, retentionDays, deletedFiles, cancellationToken);
            }
        }

        return (deleted, rescued);
    }

    private async Task<bool> TryRescueTranscriptAsync(string audioPath, string transcriptPath, CancellationToken cancellationToken)
    {
        var hash = await transcriptionCache.ComputeHashAsync(audioPath, cancellationToken);
        // TTL 0: an entry counts however old it is, because the audio goes now.
        var entry = await transcriptionCache.TryGetAsync(hash, 0, cancellationToken);
        // A missing entry, or one with only whitespace, writes no file.
        if (string.IsNullOrWhiteSpace(entry?.TranscriptText))
        {
            return false;
        }

        await File.WriteAllTextAsync(transcriptPath, entry.TranscriptText, cancellationToken);
        return true;
    }

    private async Task AppendMarkerAsync(
        string directory,
        int retentionDays,
        List<AudioCleanupDeletedFile> deletedFiles,
        CancellationToken cancellationToken)
    {
        var markerPath = Path.Combine(directory, MarkerFileName);
        AudioCleanupMarker? marker = null;
        try
        {
            if (File.Exists(markerPath))
            {
                await using var stream = File.OpenRead(markerPath);
                marker = await JsonSerializer.DeserializeAsync<AudioCleanupMarker>(stream, SerializerOptions, cancellationToken);
            }
        }
        catch (JsonException exception)
        {
            // An unreadable marker is replaced by one holding only this run's entries.
            logger.LogWarning(exception, "Markierungsdatei {Path} unleserlich — wird neu angelegt.", markerPath);
        }

        marker ??= new AudioCleanupMarker();
        // The stored days value is overwritten by the current setting, while file entries
        // accumulate across runs.
        marker.RetentionDays = retentionDays;
        marker.DeletedFiles.AddRange(deletedFiles);
        await File.WriteAllTextAsync(markerPath, JsonSerializer.Serialize(marker, SerializerOptions), cancellationToken);
    }
}
