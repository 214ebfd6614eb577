/*
 * Finds MicroSIP's recording files in the configured folder, keeps a record per recording of what
 * has been done with it, and pushes the open ones through transcription, consent check, ACT!
 * history and portal upload. ForwardPendingRecordingsAsync drives a pass under a one-at-a-time
 * gate and hands each recording to ForwardAsync. TranscribeAsync supplies the texts, taking them
 * from the stored AI result, the transcript cache or a fresh transcription, in that order. Each
 * step returns a new UploadState, and the state is written back after every recording, so a later
 * pass resumes where this one stopped. The queue view, preview and delete actions share the same
 * folder scan and state file.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Leitet MicroSIPs Anrufaufnahmen an das Portal weiter. Sie liegen im Aufnahmeordner
/// (CallRecordingDirectory oder "Recordings" im gemeinsamen Stammordner) und heißen
/// yyyyMMdd_HHmmss_&lt;in|out&gt;_&lt;Nummer&gt;.&lt;wav|mp3&gt; (lokale Startzeit, Richtung, Gegenstelle).
/// Vor dem Upload wird, wo erlaubt, transkribiert (Mistral oder Server-Upload, je nach
/// RecordingTranscriptionMode, mit Kontingent), die Zustimmung geprüft und das Transkript als
/// ACT!-Historie geschrieben. Der Stand je Aufnahme liegt in recording-upload-state.json, die
/// KI-Ergebnisse in recording-ai\&lt;Aufnahme&gt;.json und im Transkript-Cache. Erledigt ist eine
/// Aufnahme, sobald das Portal sie angenommen hat; sonst bleibt sie offen mit der letzten Meldung.
/// </summary>
public sealed class CallRecordingForwarder(
    IConnectorSettingsStore settingsStore,
    IPortalEventPublisher portalEventPublisher,
    IMistralAudioProcessingService mistralAudioProcessingService,
    IExternalRecordingTranscriptionService externalTranscriptionService,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IConnectorAiSettingsResolver aiSettingsResolver,
    IConnectorComplianceResolver complianceResolver,
    ITranscriptionCacheStore transcriptionCache,
    ILogger<CallRecordingForwarder> logger) : ICallRecordingForwarder
{
    /// <summary>
    /// Only these extensions are scanned, and the check ignores case, so ".WAV" counts too.
    /// </summary>
    private static readonly string[] AudioExtensions = [".mp3", ".wav"];
    /// <summary>
    /// Group 1 is the start time, group 2 the direction and group 3 everything after it, so a
    /// number that itself contains underscores stays whole; names that do not match are not
    /// recordings.
    /// </summary>
    private static readonly Regex RecordingName = new(@"^(\d{8}_\d{6})_(in|out)_(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for the AI artefacts;
    /// indentation keeps them readable on disk.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ILogger<CallRecordingForwarder> _logger = logger;
    /// <summary>
    /// Holds one UploadState per recording id; every read and write of recording state goes through
    /// this file.
    /// </summary>
    private readonly LocalJsonListFile<UploadState> _stateFile = new(ConnectorStoragePaths.ResolveRecordingUploadStateFilePath(), logger);
    /// <summary>
    /// Folder of the AI artefacts, one file per recording named by ArtifactPath as the recording id
    /// plus ".json".
    /// </summary>
    private readonly string _artifactRoot = ConnectorStoragePaths.ResolveRecordingAiArtifactRootPath();
    /// <summary>The worker and the forward action may run at once; one run at a time uploads.</summary>
    private readonly SemaphoreSlim _forwardGate = new(1, 1);

    /// <summary>
    /// Lists every parsed recording with its stored state, newest first; a recording with no state
    /// or no upload time counts as open. With 3 files of which one was uploaded, the message reads
    /// "3 Aufnahmen, davon 2 offen."
    /// </summary>
    public async Task<RecordingQueueSnapshot> GetQueueAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var directory = ResolveRecordingDirectory(settings);
        var states = await ReadStatesAsync(cancellationToken);
        var items = ScanRecordings(directory).Select(file => ToEntry(file, states.GetValueOrDefault(file.ExternalRecordingId))).ToList();
        var pending = items.Count(item => item.PortalUploadedAt is null);
        return new RecordingQueueSnapshot
        {
            Result = ConnectorActionResult.Ok($"{items.Count} Aufnahmen, davon {pending} offen."),
            RecordingDirectory = directory,
            Items = items
        };
    }

    /// <summary>
    /// Transcribes one recording on request and stores the outcome in its state, with no consent
    /// check, history or upload; preview mode lets the Mistral path run even where transcription is
    /// switched off and asks it for smoothing and summary.
    /// </summary>
    public async Task<RecordingAiPreviewResult> PreviewProcessingAsync(RecordingAiPreviewRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var file = FindRecording(settings, request.RecordingId);
        if (file is null)
        {
            return new RecordingAiPreviewResult { Result = ConnectorActionResult.Fail($"Aufnahme {request.RecordingId} wurde nicht gefunden.") };
        }

        // A recording never seen before starts from an empty state, so the save below creates its
        // entry.
        var state = (await ReadStatesAsync(cancellationToken)).GetValueOrDefault(file.ExternalRecordingId) ?? new UploadState(file.ExternalRecordingId);
        // As for the call protocol: only an enforced portal ban stops a transcription asked for by hand.
        var compliance = await complianceResolver.GetResolvedSettingsAsync(settings, cancellationToken);
        if (compliance.Enforced && !compliance.AllowAiTranscription)
        {
            return new RecordingAiPreviewResult
            {
                Result = ConnectorActionResult.Fail("Die Portal-Compliance erlaubt für diesen Tenant keine AI-Transkription."),
                Entry = ToEntry(file, state)
            };
        }

        // A preview result goes into the cache and the artefact like any other, so a later forward
        // pass reuses it instead of transcribing again.
        var result = await TranscribeAsync(file, settings, preview: true, cancellationToken);
        state = ApplyTranscript(state, result);
        await SaveStateAsync(state, cancellationToken);
        // On failure the raw transcript is left out, while corrected and summary texts are passed
        // on as the result holds them.
        return new RecordingAiPreviewResult
        {
            Result = result.Success ? ConnectorActionResult.Ok(result.Message, result.Metadata) : ConnectorActionResult.Fail(result.Message, result.Metadata),
            Entry = ToEntry(file, state),
            TranscriptText = result.Success ? result.TranscriptText : null,
            CorrectedText = result.SmoothedText,
            SummaryText = result.SummaryText
        };
    }

    /// <summary>
    /// Removes the audio file, its AI artefact and its state entry; the id is matched after
    /// trimming and ignoring case.
    /// </summary>
    public async Task<ConnectorActionResult> DeleteRecordingAsync(DeleteRecordingRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var file = FindRecording(settings, request.RecordingId);
        if (file is null)
        {
            return ConnectorActionResult.Fail($"Aufnahme {request.RecordingId} wurde nicht gefunden.");
        }

        var failures = await DeleteFilesAsync([file], cancellationToken);
        return failures.Count == 0
            ? ConnectorActionResult.Ok($"Aufnahme {file.FileName} gelöscht.")
            : ConnectorActionResult.Fail(failures[0]);
    }

    /// <summary>
    /// Deletes every recording the scan finds. With 5 files of which 1 is locked, the message reads
    /// "4 Aufnahmen gelöscht. 1 nicht löschbar:" followed by that file's reason.
    /// </summary>
    public async Task<ConnectorActionResult> DeleteAllRecordingsAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var files = ScanRecordings(ResolveRecordingDirectory(settings));
        var failures = await DeleteFilesAsync(files, cancellationToken);
        var message = $"{files.Count - failures.Count} Aufnahmen gelöscht.";
        return failures.Count == 0
            ? ConnectorActionResult.Ok(message)
            : ConnectorActionResult.Fail($"{message} {failures.Count} nicht löschbar: {string.Join(" ", failures)}");
    }

    /// <summary>
    /// One forwarding pass over all open recordings; a second caller waits on the gate until the
    /// running pass ends.
    /// </summary>
    public async Task<ConnectorActionResult> ForwardPendingRecordingsAsync(CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the try, so the gate is not released for a slot that was
        // never taken.
        await _forwardGate.WaitAsync(cancellationToken);
        try
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            var compliance = await complianceResolver.GetResolvedSettingsAsync(settings, cancellationToken);
            // Local forwarding switch, and under enforcement the portal's permission and allowed host.
            if (!compliance.AllowPortalRecordingUpload)
            {
                return ConnectorActionResult.Fail(settings.ForwardCallRecordingsToPortal
                    ? $"Die Portal-Compliance erlaubt keine Weiterleitung von Aufnahmen ({compliance.Summary})."
                    : "Die Weiterleitung von Aufnahmen an das Portal ist deaktiviert.");
            }

            var files = ScanRecordings(ResolveRecordingDirectory(settings));
            // The id set ignores case, matching how states are keyed everywhere else.
            var ids = files.Select(file => file.ExternalRecordingId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // States of recordings that are gone (deleted, retention) are dropped.
            await _stateFile.UpdateAsync(items => (items.RemoveAll(item => !ids.Contains(item.RecordingId)) > 0, 0), cancellationToken);
            // Read after the cleanup, so only recordings still on disk have states here.
            var states = await ReadStatesAsync(cancellationToken);
            int uploaded = 0, failed = 0, withheld = 0;
            // Only recordings the portal has taken are skipped; everything else, including those
            // held back for consent in an earlier pass, is tried again.
            foreach (var file in files.Where(file => states.GetValueOrDefault(file.ExternalRecordingId)?.PortalUploadedAt is null))
            {
                var state = states.GetValueOrDefault(file.ExternalRecordingId) ?? new UploadState(file.ExternalRecordingId);
                try
                {
                    // Read and access errors on one file are recorded on its state and the loop
                    // goes on; any other exception ends the pass.
                    state = await ForwardAsync(file, state, settings, compliance, cancellationToken);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    state = state with { PortalOutcome = $"Aufnahme {file.FileName} ist nicht lesbar: {exception.Message}" };
                }

                // Saved after each recording, so its progress survives a failure or cancellation
                // later in the same pass.
                await SaveStateAsync(state, cancellationToken);
                // Not uploaded counts as withheld only when consent is required and not granted;
                // every other not-uploaded recording counts as failed.
                if (state.PortalUploadedAt is not null)
                {
                    uploaded++;
                }
                else if (compliance.RequireRecordingConsent && state.ConsentGranted != true)
                {
                    withheld++;
                }
                else
                {
                    failed++;
                }
            }

            var message = $"Aufnahmen: {uploaded} an das Portal übertragen, {failed} fehlgeschlagen, {withheld} ohne Zustimmung zurückgehalten.";
            var metadata = new Dictionary<string, string>
            {
                ["uploaded"] = uploaded.ToString(CultureInfo.InvariantCulture),
                ["failed"] = failed.ToString(CultureInfo.InvariantCulture),
                ["withheld"] = withheld.ToString(CultureInfo.InvariantCulture)
            };
            // Withheld recordings alone do not fail the pass; only upload failures do.
            return failed == 0 ? ConnectorActionResult.Ok(message, metadata) : ConnectorActionResult.Fail(message, metadata);
        }
        finally
        {
            // Released in finally, so an exception or cancellation inside the pass frees the gate
            // for the next caller.
            _forwardGate.Release();
        }
    }

    /// <summary>
    /// One pending recording: transcript (when allowed), consent (when required), ACT! history of
    /// the transcript (when allowed), then the upload.
    /// </summary>
    private async Task<UploadState> ForwardAsync(
        MicroSipRecordingFile file,
        UploadState state,
        ConnectorSettings settings,
        ResolvedComplianceSettings compliance,
        CancellationToken cancellationToken)
    {
        // Holds the transcript only when it succeeded; a failed transcription leaves it null and
        // the upload still goes ahead without texts.
        MistralRecordingProcessingResult? transcript = null;
        if (compliance.AllowAiTranscription)
        {
            var result = await TranscribeAsync(file, settings, preview: false, cancellationToken);
            state = ApplyTranscript(state, result);
            transcript = result.Success ? result : null;
        }

        // One timestamp serves the consent and history marks of this recording.
        var now = DateTimeOffset.Now;
        if (compliance.RequireRecordingConsent && state.ConsentGranted != true)
        {
            // A consent confirmed in the settings covers every recording and needs no transcript.
            if (settings.RecordingConsentConfirmed)
            {
                state = ApplyConsent(state, RecordingConsentEvaluationResult.Granted("Zustimmung zur Aufzeichnung in den Einstellungen bestätigt.", null), now);
            }
            else if (state.ConsentEvaluatedAt is null && transcript is not null)
            {
                // Runs at most once per recording: any evaluation sets ConsentEvaluatedAt, so a
                // refused recording is not evaluated again and stays withheld unless the setting
                // is confirmed later. Without a transcript nothing is evaluated.
                var consent = await mistralAudioProcessingService.EvaluateRecordingConsentAsync(
                    BuildRequest(file, state, transcript), transcript.TranscriptText, transcript.SmoothedText ?? string.Empty,
                    settings.RecordingConsentPrompt, cancellationToken);
                state = ApplyConsent(state, consent, now);
            }

            // A withheld recording gets neither history nor upload; the outcome names the consent
            // summary or, when there is none, the missing transcript.
            if (state.ConsentGranted != true)
            {
                return state with
                {
                    PortalOutcome = "Nicht übertragen: keine Zustimmung zur Aufzeichnung. "
                        + (state.ConsentSummary ?? "Für die Prüfung der Zustimmung liegt kein Transkript vor.")
                };
            }
        }

        // The history is written once; a failed write leaves TranscriptHistoryWrittenAt empty so
        // the next pass tries again, and the upload below goes ahead regardless.
        if (transcript is not null && compliance.AllowActTranscriptHistoryExport && state.TranscriptHistoryWrittenAt is null)
        {
            var history = await actFrameworkDirectoryClient.CreateCallHistoryAsync(new ActCallHistoryRequest
            {
                HistoryKey = $"recording:{file.ExternalRecordingId}",
                EntryKind = "recording",
                ExternalCallId = file.ExternalCallId,
                PhoneNumber = file.PhoneNumber,
                Direction = file.Direction,
                StartedAt = file.StartedAt,
                EndedAt = file.EndedAt,
                DurationSeconds = file.DurationSeconds,
                Source = "LormeVio Aufnahme",
                ExternalRecordingId = file.ExternalRecordingId,
                Details = BuildHistoryDetails(transcript)
            }, cancellationToken);
            if (history.Success)
            {
                state = state with { TranscriptHistoryWrittenAt = now };
            }
            else
            {
                _logger.LogWarning("ACT!-Historie für Aufnahme {RecordingId} nicht geschrieben: {Message}", file.ExternalRecordingId, history.Message);
            }
        }

        // The request carries the consent fields from the state and texts only when the transcript
        // succeeded.
        var upload = await portalEventPublisher.PublishRecordingAsync(BuildRequest(file, state, transcript), cancellationToken);
        if (!upload.Success)
        {
            _logger.LogWarning("Aufnahme {RecordingId} nicht an das Portal übertragen: {Message}", file.ExternalRecordingId, upload.Message);
        }

        // PortalOutcome keeps the portal's message either way, so a failed upload shows why while
        // the recording stays open.
        return state with { PortalUploadedAt = upload.Success ? DateTimeOffset.Now : null, PortalOutcome = upload.Message };
    }

    /// <summary>
    /// The recording's AI texts: from its artefact, else from the transcript cache, else from the
    /// transcription service chosen in the settings after the quota check. A fresh result is kept
    /// in the cache and as the artefact, and counted against the quota.
    /// </summary>
    private async Task<MistralRecordingProcessingResult> TranscribeAsync(
        MicroSipRecordingFile file,
        ConnectorSettings settings,
        bool preview,
        CancellationToken cancellationToken)
    {
        // A stored artefact that holds a success wins over cache and service; one that holds a
        // failure is ignored.
        var artifactPath = ArtifactPath(file.ExternalRecordingId);
        if (File.Exists(artifactPath))
        {
            try
            {
                // Only malformed JSON is caught here; a read error reaches the caller.
                var saved = JsonSerializer.Deserialize<MistralRecordingProcessingResult>(await File.ReadAllTextAsync(artifactPath, cancellationToken), SerializerOptions);
                if (saved is { Success: true })
                {
                    return saved;
                }
            }
            catch (JsonException exception)
            {
                _logger.LogWarning(exception, "KI-Ergebnis {Path} unleserlich — Aufnahme wird neu transkribiert.", artifactPath);
            }
        }

        // The audio is hashed only with the cache switched on; without a hash there is neither
        // lookup nor store.
        var hash = settings.TranscriptionCacheEnabled ? await transcriptionCache.ComputeHashAsync(file.FilePath, cancellationToken) : null;
        var cached = hash is null ? null : await transcriptionCache.TryGetAsync(hash, settings.TranscriptionCacheTtlDays, cancellationToken);
        MistralRecordingProcessingResult result;
        // A cache hit needs no quota check and is not registered against the quota.
        if (cached is not null)
        {
            // Blank texts come back as null, mirroring the empty strings stored for missing ones.
            result = MistralRecordingProcessingResult.Ok("Transkript aus dem Cache übernommen.", cached.TranscriptText,
                NullIfBlank(cached.SummaryText), NullIfBlank(cached.SmoothedText));
        }
        else
        {
            // Checked by recording id and duration; AlreadyCounted lets a recording counted before
            // pass without a second registration.
            var quota = await aiSettingsResolver.CanProcessAsync(file.ExternalRecordingId, file.DurationSeconds, cancellationToken);
            if (!quota.Allowed)
            {
                return MistralRecordingProcessingResult.Fail(quota.Message ?? "Das Transkriptionskontingent ist ausgeschöpft.");
            }

            // A fresh UploadState means the transcription request carries no consent data.
            var request = BuildRequest(file, new UploadState(file.ExternalRecordingId), null);
            // Only the Mistral path receives the preview flags; the server-upload path gets the
            // settings instead.
            result = RecordingTranscriptionModes.IsServerUpload(settings.RecordingTranscriptionMode)
                ? await externalTranscriptionService.ProcessRecordingAsync(file.FilePath, request, settings, cancellationToken)
                : await mistralAudioProcessingService.ProcessRecordingAsync(file.FilePath, request, cancellationToken,
                    allowWhenDisabled: preview, forceSmoothingAndSummary: preview);
            // A failure is returned without artefact or cache entry, so the next call tries the
            // service again.
            if (!result.Success)
            {
                return result;
            }

            if (!quota.AlreadyCounted)
            {
                await aiSettingsResolver.RegisterProcessedAsync(file.ExternalRecordingId, file.DurationSeconds, cancellationToken);
            }

            if (hash is not null)
            {
                // The entry keeps file name, size and UTC store time with the texts, storing
                // missing summary or smoothed text as an empty string.
                await transcriptionCache.StoreAsync(new TranscriptionCacheEntry(hash, file.FileName, new FileInfo(file.FilePath).Length,
                    result.TranscriptText, result.SummaryText ?? string.Empty, result.SmoothedText ?? string.Empty, DateTimeOffset.UtcNow), cancellationToken);
            }
        }

        // Written for cached and fresh results alike, so the next call is answered from the
        // artefact.
        Directory.CreateDirectory(_artifactRoot);
        await File.WriteAllTextAsync(artifactPath, JsonSerializer.Serialize(result, SerializerOptions), cancellationToken);
        return result;
    }

    /// <summary>
    /// Deletes each recording's audio and artefact, collecting one message per failure instead of
    /// stopping.
    /// </summary>
    private async Task<List<string>> DeleteFilesAsync(IReadOnlyCollection<MicroSipRecordingFile> files, CancellationToken cancellationToken)
    {
        var failures = new List<string>();
        var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            try
            {
                File.Delete(file.FilePath);
                // A missing artefact does not throw, since File.Delete ignores a file that does
                // not exist.
                File.Delete(ArtifactPath(file.ExternalRecordingId));
                // Only recordings whose files are both gone lose their state; one that failed
                // halfway keeps it.
                deleted.Add(file.ExternalRecordingId);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures.Add($"Aufnahme {file.FileName} konnte nicht gelöscht werden: {exception.Message}");
            }
        }

        // One write for the whole batch; the tuple's first part reports whether any entry was
        // removed.
        await _stateFile.UpdateAsync(items => (items.RemoveAll(item => deleted.Contains(item.RecordingId)) > 0, 0), cancellationToken);
        return failures;
    }

    /// <summary>
    /// When the file holds several entries for one id, ignoring case, the last one wins.
    /// </summary>
    private async Task<Dictionary<string, UploadState>> ReadStatesAsync(CancellationToken cancellationToken) =>
        (await _stateFile.ReadAsync(cancellationToken))
            .GroupBy(state => state.RecordingId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every entry with the same id, ignoring case, is replaced by the new state, appended at the
    /// end.
    /// </summary>
    private Task<int> SaveStateAsync(UploadState state, CancellationToken cancellationToken) =>
        _stateFile.UpdateAsync(items =>
        {
            items.RemoveAll(item => string.Equals(item.RecordingId, state.RecordingId, StringComparison.OrdinalIgnoreCase));
            items.Add(state);
            return (true, 0);
        }, cancellationToken);

    private string ArtifactPath(string recordingId) => Path.Combine(_artifactRoot, recordingId + ".json");

    /// <summary>
    /// Later successes keep the first success time; a failure keeps the earlier time but replaces
    /// the outcome message.
    /// </summary>
    private static UploadState ApplyTranscript(UploadState state, MistralRecordingProcessingResult result) => state with
    {
        TranscriptProcessedAt = result.Success ? state.TranscriptProcessedAt ?? DateTimeOffset.Now : state.TranscriptProcessedAt,
        TranscriptOutcome = result.Message
    };

    /// <summary>
    /// All four consent fields are overwritten together, so an earlier decision never mixes with a
    /// new one.
    /// </summary>
    private static UploadState ApplyConsent(UploadState state, RecordingConsentEvaluationResult consent, DateTimeOffset now) => state with
    {
        ConsentEvaluatedAt = now,
        ConsentOutcome = consent.Decision,
        ConsentGranted = consent.ConsentGranted,
        ConsentSummary = consent.Summary
    };

    /// <summary>
    /// Used for the transcription, the consent evaluation and the upload, each time with the state
    /// as it stands at that point.
    /// </summary>
    private static CallRecordingUploadRequest BuildRequest(MicroSipRecordingFile file, UploadState state, MistralRecordingProcessingResult? transcript) => new()
    {
        FilePath = file.FilePath,
        ExternalRecordingId = file.ExternalRecordingId,
        ExternalCallId = file.ExternalCallId,
        Direction = file.Direction,
        PhoneNumber = file.PhoneNumber,
        StartedAt = file.StartedAt,
        EndedAt = file.EndedAt,
        DurationSeconds = file.DurationSeconds,
        ConsentStatus = state.ConsentOutcome,
        ConsentGranted = state.ConsentGranted,
        ConsentSummary = state.ConsentSummary,
        TranscriptText = transcript?.TranscriptText,
        SummaryText = transcript?.SummaryText,
        ProtocolText = transcript?.SmoothedText
    };

    /// <summary>
    /// With summary "Rückruf" and smoothed text "Hallo", the text is "Zusammenfassung:", "Rückruf",
    /// an empty line, "Transkript:", "Hallo"; without smoothed text the raw transcript is used, and
    /// without summary only the transcript part remains.
    /// </summary>
    private static string BuildHistoryDetails(MistralRecordingProcessingResult transcript)
    {
        var details = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(transcript.SummaryText))
        {
            details.AppendLine("Zusammenfassung:").AppendLine(transcript.SummaryText.Trim()).AppendLine();
        }

        return details.AppendLine("Transkript:").Append((transcript.SmoothedText ?? transcript.TranscriptText).Trim()).ToString();
    }

    /// <summary>
    /// Joins the parsed name data, the file's current size and write time and the stored state;
    /// with no state every state field is null, and the artefact path appears only when that file
    /// exists.
    /// </summary>
    private RecordingQueueEntry ToEntry(MicroSipRecordingFile file, UploadState? state)
    {
        var info = new FileInfo(file.FilePath);
        return new RecordingQueueEntry
        {
            RecordingId = file.ExternalRecordingId,
            FilePath = file.FilePath,
            FileName = file.FileName,
            PhoneNumber = file.PhoneNumber,
            Direction = file.Direction,
            SizeBytes = info.Length,
            LastWriteTime = info.LastWriteTime,
            StartedAt = file.StartedAt,
            EndedAt = file.EndedAt,
            DurationSeconds = file.DurationSeconds,
            PortalUploadedAt = state?.PortalUploadedAt,
            TranscriptProcessedAt = state?.TranscriptProcessedAt,
            TranscriptHistoryWrittenAt = state?.TranscriptHistoryWrittenAt,
            ConsentEvaluatedAt = state?.ConsentEvaluatedAt,
            PortalOutcome = state?.PortalOutcome,
            TranscriptOutcome = state?.TranscriptOutcome,
            ConsentOutcome = state?.ConsentOutcome,
            ConsentGranted = state?.ConsentGranted,
            ConsentSummary = state?.ConsentSummary,
            ArtifactPath = File.Exists(ArtifactPath(file.ExternalRecordingId)) ? ArtifactPath(file.ExternalRecordingId) : null
        };
    }

    /// <summary>
    /// Scans the folder afresh and matches the trimmed id ignoring case; a null id matches nothing.
    /// </summary>
    private static MicroSipRecordingFile? FindRecording(ConnectorSettings settings, string? recordingId) =>
        ScanRecordings(ResolveRecordingDirectory(settings))
            .FirstOrDefault(file => string.Equals(file.ExternalRecordingId, recordingId?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A blank setting uses the shared recordings root; anything else goes through
    /// ResolveConfiguredPath.
    /// </summary>
    internal static string ResolveRecordingDirectory(ConnectorSettings settings) =>
        string.IsNullOrWhiteSpace(settings.CallRecordingDirectory)
            ? ConnectorStoragePaths.ResolveSharedRecordingsRootPath()
            : ConnectorStoragePaths.ResolveConfiguredPath(settings.CallRecordingDirectory);

    /// <summary>MicroSIP's recordings in the folder, newest first; files named otherwise are not recordings.</summary>
    internal static List<MicroSipRecordingFile> ScanRecordings(string directory) =>
        !Directory.Exists(directory)
            ? []
            : new DirectoryInfo(directory).EnumerateFiles()
                .Where(info => AudioExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase))
                .Select(ParseRecordingFile)
                .OfType<MicroSipRecordingFile>()
                .OrderByDescending(file => file.StartedAt)
                .ToList();

    /// <summary>
    /// Reads yyyyMMdd_HHmmss_&lt;in|out&gt;_&lt;number&gt; (local start time). The length comes from a WAV
    /// header; an MP3 (or a WAV without a readable header) ends at its last write.
    /// </summary>
    private static MicroSipRecordingFile? ParseRecordingFile(FileInfo info)
    {
        // The name without extension is both the pattern input and the recording id.
        var name = Path.GetFileNameWithoutExtension(info.Name);
        var match = RecordingName.Match(name);
        // A matching name whose time cannot exist, such as month 13, is not a recording either.
        if (!match.Success
            || !DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var started))
        {
            return null;
        }

        // Takes the machine's local offset for that time.
        var startedAt = new DateTimeOffset(started);
        var waveSeconds = ReadWaveDurationSeconds(info);
        // A WAV with 30 s of audio started at 14:00:00 ends at 14:00:30; an MP3 ends at its last
        // write time.
        var endedAt = waveSeconds is { } seconds ? startedAt.AddSeconds(seconds) : new DateTimeOffset(info.LastWriteTime);
        // The pattern allows only "in" or "out", so anything not "in" is Outbound.
        var direction = string.Equals(match.Groups[2].Value, "in", StringComparison.OrdinalIgnoreCase) ? "Inbound" : "Outbound";
        // Without a WAV length the duration is end minus start, rounded and floored at 0: a last
        // write 150.4 s after the start gives 150. The name without extension is passed twice at
        // the end.
        return new MicroSipRecordingFile(info.FullName, info.Name, match.Groups[3].Value, direction, startedAt, endedAt,
            waveSeconds ?? Math.Max(0, (int)Math.Round((endedAt - startedAt).TotalSeconds)), name, name);
    }

    /// <summary>Data bytes over the byte rate of the "fmt " chunk; null for anything but a RIFF/WAVE file.</summary>
    private static int? ReadWaveDurationSeconds(FileInfo info)
    {
        // 12 bytes are the RIFF header read before any chunk; shorter files and other extensions
        // give no length.
        if (!string.Equals(info.Extension, ".wav", StringComparison.OrdinalIgnoreCase) || info.Length < 12)
        {
            return null;
        }

        // MicroSIP may still be writing the file.
        using var reader = new BinaryReader(File.Open(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var riff = Encoding.ASCII.GetString(reader.ReadBytes(4));
        // The RIFF size field is skipped; the chunk walk relies on the real stream length instead.
        reader.ReadUInt32();
        if (riff != "RIFF" || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
        {
            return null;
        }

        // Stays 0 until a fmt chunk is read, so a data chunk ahead of it gives null. At 8 kHz mono
        // 16-bit the byte rate is 16000, and 480000 data bytes give 30 s.
        var byteRate = 0;
        var stream = reader.BaseStream;
        // Each chunk header needs 8 bytes, id and size; a file ending inside a header ends the
        // walk.
        while (stream.Position + 8 <= stream.Length)
        {
            var chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var size = reader.ReadUInt32();
            var start = stream.Position;
            if (chunk == "fmt " && size >= 12)
            {
                // The format tag (2 bytes), channel count (2) and sample rate (4) come first, so
                // the byte rate sits at offset 8.
                stream.Position = start + 8;
                byteRate = reader.ReadInt32();
            }
            else if (chunk == "data")
            {
                // While MicroSIP still writes, the size may not be final: count what is there.
                return byteRate > 0 ? (int)Math.Round(Math.Min(size, stream.Length - start) / (double)byteRate) : null;
            }

            // Chunks are padded to an even size, so an odd size skips one byte more.
            stream.Position = start + size + (size & 1);
        }

        // No data chunk was found before the file ended.
        return null;
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>What the forwarder has done with one recording (recording-upload-state.json).</summary>
    private sealed record UploadState(
        string RecordingId,
        DateTimeOffset? PortalUploadedAt = null,
        string? PortalOutcome = null,
        DateTimeOffset? TranscriptProcessedAt = null,
        string? TranscriptOutcome = null,
        DateTimeOffset? TranscriptHistoryWrittenAt = null,
        DateTimeOffset? ConsentEvaluatedAt = null,
        string? ConsentOutcome = null,
        bool? ConsentGranted = null,
        string? ConsentSummary = null);
}
