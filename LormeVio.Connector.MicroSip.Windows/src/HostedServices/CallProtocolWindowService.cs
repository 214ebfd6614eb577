/*
 * Runs manual transcription of recorded calls, shows the tracked call sessions in a Windows Forms
 * window on a dedicated UI thread, and starts background research for caller numbers. A
 * transcription request passes a chain of settings and session checks, records a running state in
 * the shared _transcriptionStates map, and hands the upload to a background task. That task
 * applies its result to the session on the UI thread, refreshes the window and queues a history
 * export. The window members share _window, _activeSessionId and _sessions, and
 * RefreshWindowContent rebuilds the table and the detail view from them. Number research also
 * works in the background and writes its result back through the UI thread when that thread is
 * alive.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

public sealed partial class CallProtocolWindowService : IHostedService, ICallProtocolPresenter, IDisposable
{
    /// <summary>
    /// Order of checks: terms, session, backfill, session again, audio, consent, compliance,
    /// running job. Only the missing-audio case records a failed state; the other refusals return a
    /// snapshot and leave the stored state unchanged.
    /// </summary>
    private async Task<CallProtocolTranscriptionStatusSnapshot> StartTranscriptionAsync(
        CallProtocolTranscriptionRequest request)
    {
        // Settings are read first so that a missing terms acceptance is reported before any
        // session lookup or file work.
        var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
        if (!settings.TermsAccepted)
        {
            return BuildMissingTranscriptionSnapshot(
                request.SessionId,
                "Transkription nicht möglich: Nutzungsbedingungen wurden noch nicht akzeptiert. Bitte unter Einstellungen → Verbindung akzeptieren.");
        }

        if (!TryResolveSession(request.SessionId, out var session, out var resolutionResult))
        {
            return BuildMissingTranscriptionSnapshot(request.SessionId, resolutionResult.Message);
        }

        // The session is resolved again after this await so that the audio, consent and compliance
        // checks below use the session as it stands after the backfill.
        await BackfillRecordingFilesAsync(_shutdownTokenSource.Token);

        if (!TryResolveSession(request.SessionId, out session, out resolutionResult))
        {
            return BuildMissingTranscriptionSnapshot(request.SessionId, resolutionResult.Message);
        }

        if (!HasAudioFile(session))
        {
            var missingAudioSnapshot = BuildFailedTranscriptionSnapshot(
                session,
                "Für diesen Eintrag liegt keine Audio-Datei vor.");
            SetTranscriptionState(session.SessionId, new CallProtocolTranscriptionJobState
            {
                Status = TranscriptionStatusFailed,
                Message = missingAudioSnapshot.Message,
                StartedAt = DateTimeOffset.Now,
                CompletedAt = DateTimeOffset.Now
            });
            return missingAudioSnapshot;
        }

        // Settings are read a second time so that the consent and compliance checks see values
        // current after the backfill await.
        settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
        var resolvedCompliance = await _complianceResolver.GetResolvedSettingsAsync(settings, _shutdownTokenSource.Token);
        // Either the global consent confirmation or the per-session consent is enough; only when
        // both are missing is the request refused.
        if (!settings.RecordingConsentConfirmed && !session.ConsentGranted)
        {
            return BuildFailedTranscriptionSnapshot(
                session,
                "Für diesen Anruf wurde noch keine Zustimmung zur Aufzeichnung erteilt. Bitte „Zustimmung erteilt“ bestätigen.");
        }

        // Compliance blocks only when it is enforced; a non-enforced result lets transcription
        // proceed whatever AllowAiTranscription says.
        if (resolvedCompliance.Enforced && !resolvedCompliance.AllowAiTranscription)
        {
            return BuildFailedTranscriptionSnapshot(
                session,
                "Die Portal-Compliance erlaubt für diesen Tenant keine AI-Transkription.");
        }

        var startedAt = DateTimeOffset.Now;
        // The running check and the running state are handled under one lock before the background
        // task starts, so a repeated request returns the running job instead of a second upload.
        lock (_transcriptionStateGate)
        {
            if (_transcriptionStates.TryGetValue(session.SessionId, out var existingState)
                && string.Equals(existingState.Status, TranscriptionStatusRunning, StringComparison.OrdinalIgnoreCase))
            {
                return BuildTranscriptionStatusSnapshot(session, existingState);
            }

            _transcriptionStates[session.SessionId] = new CallProtocolTranscriptionJobState
            {
                Status = TranscriptionStatusRunning,
                Message = "Transkription läuft ...",
                StartedAt = startedAt
            };
        }

        // The visible status text is set before the window is shown so that the refreshed window
        // already reads as running.
        session.TranscriptionStatus = "Transkription läuft ...";
        EnsureWindow(session, bringToFront: true);
        var sessionId = session.SessionId;
        // The id and upload request are captured here so that the background task does not read
        // the mutable session object for its input.
        var uploadRequest = BuildRecordingUploadRequest(session);

        // The task is fire-and-forget; if the shutdown token is already cancelled the task never
        // starts, and the running state stays as recorded.
        _ = Task.Run(() => RunTranscriptionAsync(sessionId, uploadRequest),
            _shutdownTokenSource.Token);

        // The returned snapshot uses a new running state with the same values as the stored one,
        // so the caller sees running immediately.
        return BuildTranscriptionStatusSnapshot(
            session,
            new CallProtocolTranscriptionJobState
            {
                Status = TranscriptionStatusRunning,
                Message = "Transkription läuft ...",
                StartedAt = startedAt
            });
    }

    /// <summary>
    /// The second delegate turns an error message into a failed snapshot with empty texts for the
    /// requested session id.
    /// </summary>
    public Task<CallProtocolTranscriptionStatusSnapshot> SmoothTranscriptFromWorkspaceAsync(CallProtocolTranscriptionRequest request, CancellationToken cancellationToken)
    {
        return ExecuteWorkspaceActionAsync(
            () => SmoothTranscriptAsync(request),
            message => BuildMissingTranscriptionSnapshot(request.SessionId, message),
            cancellationToken);
    }

    /// <summary>
    /// Background half of a transcription: process the recording, add a summary when one is
    /// missing, then apply the outcome to the session on the UI thread.
    /// </summary>
    private async Task RunTranscriptionAsync(
        string sessionId,
        CallRecordingUploadRequest uploadRequest)
    {
        MistralRecordingProcessingResult result;
        try
        {
            result = await _mistralAudioProcessingService.ProcessRecordingAsync(
                uploadRequest.FilePath,
                uploadRequest,
                _shutdownTokenSource.Token,
                allowWhenDisabled: true);
        }
        catch (OperationCanceledException) when (_shutdownTokenSource.IsCancellationRequested)
        {
            // A cancellation caused by shutdown ends the job silently with no state update; any
            // other cancellation falls to the general catch below and becomes a failed result.
            return;
        }
        catch (Exception ex)
        {
            result = MistralRecordingProcessingResult.Fail($"Transkription fehlgeschlagen: {ex.Message}", null);
            _logger.LogWarning(ex, "Call protocol transcription failed for session {SessionId}.", sessionId);
        }

        // Shutdown may have been requested while processing finished normally; the result is then
        // dropped rather than marshalled to a closing UI.
        if (_shutdownTokenSource.IsCancellationRequested)
        {
            return;
        }

        // A summary is requested only for a successful result that has a transcript but no
        // summary; a failed or empty summary leaves the transcription itself successful.
        if (result.Success && string.IsNullOrWhiteSpace(result.SummaryText) && !string.IsNullOrWhiteSpace(result.TranscriptText))
        {
            try
            {
                var summaryResult = await _mistralAudioProcessingService.CreateSummaryAsync(
                    uploadRequest,
                    result.TranscriptText,
                    _shutdownTokenSource.Token,
                    allowWhenDisabled: true);
                if (summaryResult.Success && !string.IsNullOrWhiteSpace(summaryResult.OutputText))
                {
                    result = result with { SummaryText = summaryResult.OutputText.Trim() };
                }
                else if (!summaryResult.Success)
                {
                    _logger.LogInformation(
                        "Auto-Zusammenfassung fehlgeschlagen für {SessionId}: {Message}",
                        sessionId, summaryResult.Message);
                }
            }
            catch (OperationCanceledException) when (_shutdownTokenSource.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-Zusammenfassung warf Ausnahme für {SessionId}.", sessionId);
            }
        }

        try
        {
            // All session and state writes happen on the UI thread so that they do not race the
            // window reading the same session objects.
            await InvokeOnUiThreadAsync(() =>
            {
                // The session may have been removed meanwhile, for example by DisposeUi clearing
                // _sessions; the result is then discarded.
                if (!_sessions.TryGetValue(sessionId, out var session))
                {
                    return;
                }

                // The start time is carried over from the running state recorded by
                // StartTranscriptionAsync, so the final state keeps the original start.
                var existingStartedAt = ResolveExistingTranscriptionStartedAt(sessionId);
                if (!result.Success)
                {
                    SetTranscriptionState(sessionId, new CallProtocolTranscriptionJobState
                    {
                        Status = TranscriptionStatusFailed,
                        Message = result.Message,
                        StartedAt = existingStartedAt,
                        CompletedAt = DateTimeOffset.Now
                    });
                    session.TranscriptionStatus = result.Message;
                    UpsertSessionAndRefreshWindow(CloneSession(session));
                    return;
                }

                // Each text is replaced only by a non-blank result value, so a result with, say,
                // an empty summary keeps the session's earlier summary.
                session.TranscriptText = string.IsNullOrWhiteSpace(result.TranscriptText)
                    ? session.TranscriptText
                    : result.TranscriptText.Trim();
                session.ProtocolText = string.IsNullOrWhiteSpace(result.SmoothedText)
                    ? session.ProtocolText
                    : result.SmoothedText.Trim();
                session.SummaryText = string.IsNullOrWhiteSpace(result.SummaryText)
                    ? session.SummaryText
                    : result.SummaryText.Trim();
                session.TranscriptionStatus = result.Message;
                SetTranscriptionState(sessionId, new CallProtocolTranscriptionJobState
                {
                    Status = TranscriptionStatusCompleted,
                    Message = result.Message,
                    TranscriptText = session.TranscriptText,
                    CorrectedText = session.ProtocolText,
                    SummaryText = session.SummaryText,
                    StartedAt = existingStartedAt,
                    CompletedAt = DateTimeOffset.Now
                });
                // A clone is upserted so the stored copy is separate from the live session object
                // that stays in _sessions.
                UpsertSessionAndRefreshWindow(CloneSession(session));
                var now = DateTimeOffset.Now;
                // The export is not awaited; its file name combines the sanitized session id with
                // a yyyyMMdd_HHmmss timestamp taken once in now, which also serves as the export
                // time.
                _ = QueueHistoryExportAsync(
                    session,
                    "GESPRAECH_TRANSKRIPT",
                    $"Transkript {FormatStartedAt(session)}",
                    "Transkript",
                    $"call-transcript-{SanitizeFileNamePart(session.SessionId)}-{now:yyyyMMdd_HHmmss}",
                    now,
                    autoSend: true,
                    historyTarget: LormeVioHistoryExportTarget.Chronik);
            }, _shutdownTokenSource.Token);
        }
        catch (OperationCanceledException) when (_shutdownTokenSource.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns null when no state exists for the session, for example if it was never started
    /// through StartTranscriptionAsync.
    /// </summary>
    private DateTimeOffset? ResolveExistingTranscriptionStartedAt(string sessionId)
    {
        lock (_transcriptionStateGate)
        {
            if (!_transcriptionStates.TryGetValue(sessionId, out var state))
            {
                return null;
            }

            return state.StartedAt;
        }
    }

    /// <summary>
    /// Replaces the whole state for the session; callers build a complete new state rather than
    /// mutating the stored one.
    /// </summary>
    private void SetTranscriptionState(string sessionId, CallProtocolTranscriptionJobState state)
    {
        lock (_transcriptionStateGate)
        {
            _transcriptionStates[sessionId] = state;
        }
    }

    /// <summary>
    /// Maps a session to upload input: a missing file path becomes an empty string, the recording
    /// id falls back to the session id, the start time falls back to the request time, and blank
    /// texts become null.
    /// </summary>
    private static CallRecordingUploadRequest BuildRecordingUploadRequest(TrackedCallSession session)
    {
        return new CallRecordingUploadRequest
        {
            FilePath = session.RecordingFilePath ?? string.Empty,
            ExternalRecordingId = session.ExternalRecordingId ?? session.SessionId,
            ExternalCallId = session.ExternalCallId,
            Direction = session.Direction,
            PhoneNumber = session.PhoneNumber,
            StartedAt = session.StartedAt ?? session.RequestedAt,
            EndedAt = session.EndedAt,
            DurationSeconds = session.DurationSeconds,
            TranscriptText = string.IsNullOrWhiteSpace(session.TranscriptText)
                ? null
                : session.TranscriptText,
            SummaryText = string.IsNullOrWhiteSpace(session.SummaryText)
                ? null
                : session.SummaryText,
            ProtocolText = string.IsNullOrWhiteSpace(session.ProtocolText)
                ? null
                : session.ProtocolText
        };
    }

    /// <summary>
    /// Used when no session is available: both flags are false, all texts are empty and both times
    /// are null.
    /// </summary>
    private static CallProtocolTranscriptionStatusSnapshot BuildMissingTranscriptionSnapshot(string sessionId, string message)
    {
        return new CallProtocolTranscriptionStatusSnapshot(
            sessionId,
            TranscriptionStatusFailed,
            message,
            false,
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            null);
    }

    /// <summary>
    /// The failed state carries the session's current texts, so a refused request still shows
    /// whatever transcript the session already holds.
    /// </summary>
    private static CallProtocolTranscriptionStatusSnapshot BuildFailedTranscriptionSnapshot(TrackedCallSession session, string message)
    {
        var state = new CallProtocolTranscriptionJobState
        {
            Status = TranscriptionStatusFailed,
            Message = message,
            TranscriptText = session.TranscriptText,
            CorrectedText = session.ProtocolText,
            SummaryText = session.SummaryText,
            StartedAt = DateTimeOffset.Now,
            CompletedAt = DateTimeOffset.Now
        };

        return BuildTranscriptionStatusSnapshot(session, state);
    }

    /// <summary>
    /// Texts are chosen through ResolvePreferredValue from the state and the session. Without a
    /// state the status is derived: a session with only a summary gives hasTranscript true, status
    /// completed and the message about a transcript from call data; with no texts at all it is
    /// idle.
    /// </summary>
    private static CallProtocolTranscriptionStatusSnapshot BuildTranscriptionStatusSnapshot(
        TrackedCallSession session,
        CallProtocolTranscriptionJobState? state)
    {
        var transcriptText = ResolvePreferredValue(state?.TranscriptText, session.TranscriptText);
        var correctedText = ResolvePreferredValue(state?.CorrectedText, session.ProtocolText);
        var summaryText = ResolvePreferredValue(state?.SummaryText, session.SummaryText);
        var hasTranscript = !string.IsNullOrWhiteSpace(transcriptText)
            || !string.IsNullOrWhiteSpace(correctedText)
            || !string.IsNullOrWhiteSpace(summaryText);
        var status = state?.Status ?? (hasTranscript
            ? TranscriptionStatusCompleted
            : TranscriptionStatusIdle);

        // A blank state message is treated like a missing one and replaced by the derived message.
        var message = !string.IsNullOrWhiteSpace(state?.Message)
            ? state.Message
            : hasTranscript
                ? "Transkript aus Anrufdaten verfügbar."
                : "Noch keine manuelle Transkription gestartet.";

        return new CallProtocolTranscriptionStatusSnapshot(
            session.SessionId,
            status,
            message,
            HasAudioFile(session),
            hasTranscript,
            transcriptText,
            correctedText,
            summaryText,
            state?.StartedAt,
            state?.CompletedAt);
    }

    /// <summary>
    /// Body of the dedicated UI thread: it creates the marshalling control, signals readiness, then
    /// runs a message loop without a main form until the loop is exited.
    /// </summary>
    private void RunUiLoop()
    {
        try
        {
            _uiDispatcher = new System.Windows.Forms.Control();
            // Reading Handle forces the window handle to be created on this thread, which the
            // control needs before calls can be marshalled to it.
            _ = _uiDispatcher.Handle;
            // Readiness is signalled before Application.Run because Run blocks for the life of the
            // loop.
            _uiStarted.TrySetResult();
            System.Windows.Forms.Application.Run();
        }
        catch (Exception ex)
        {
            // Startup failures also complete _uiStarted so that code waiting on it does not hang;
            // the error is only logged.
            _uiStarted.TrySetResult();
            _logger.LogError(ex, "Call-Protokoll-UI konnte nicht gestartet werden.");
        }
        finally
        {
            // Whether the loop ended normally or failed, the UI is torn down before _uiStopped is
            // completed, so waiters see a fully disposed UI.
            DisposeUi();
            _uiStopped.TrySetResult();
        }
    }

    /// <summary>
    /// Does nothing when no UI thread is available; otherwise it shows the active session, or the
    /// most recently requested one, or an empty window when there are no sessions.
    /// </summary>
    public Task RequestOpenWindowAsync()
    {
        if (!_uiAvailable || _uiDispatcher is null || _uiDispatcher.IsDisposed)
        {
            return Task.CompletedTask;
        }

        return InvokeOnUiThreadAsync(() =>
        {
            TrackedCallSession? tracked;
            // Session selection runs under _persistenceGate so that the active id and the session
            // map are read together.
            lock (_persistenceGate)
            {
                if (!string.IsNullOrWhiteSpace(_activeSessionId)
                    && _sessions.TryGetValue(_activeSessionId, out var activeSession))
                {
                    tracked = activeSession;
                }
                else
                {
                    tracked = _sessions.Values.OrderByDescending(s => s.RequestedAt).FirstOrDefault();
                }
            }

            if (tracked is not null)
            {
                EnsureWindow(tracked, bringToFront: true);
            }
            else
            {
                EnsureEmptyWindow();
            }
        }, _shutdownTokenSource.Token);
    }

    /// <summary>
    /// Like ShowWindow but always brings the window to the front; with no sessions
    /// RefreshWindowContent returns early, so the form opens without content.
    /// </summary>
    private void EnsureEmptyWindow()
    {
        if (_window is null || _window.IsDisposed)
        {
            _window = new CallProtocolForm(CreateFollowUpAsync, CreateTranscriptHistoryAsync, CreateTranscriptFollowUpAsync, SelectSessionFromTable)
            {
                Icon = ResolveWindowIcon()
            };
            // On close the reference and active id are reset, so the next show call creates a new
            // form instead of using a disposed one.
            _window.FormClosed += (_, _) =>
            {
                _window = null;
                _activeSessionId = string.Empty;
            };
            PositionWindow(_window);
        }

        RefreshWindowContent();

        if (!_window.Visible)
        {
            _window.Show();
        }

        _window.BringToFront();
        _window.Activate();
    }

    /// <summary>
    /// Sets the active session even without a UI, so a later window refresh selects this session.
    /// </summary>
    private void EnsureWindow(TrackedCallSession session, bool bringToFront)
    {
        _activeSessionId = session.SessionId;

        // Without the UI thread (off Windows or without a desktop) the session stays in the
        // workspace only; the window part names Windows Forms and must not even be compiled there.
        if (_uiAvailable)
        {
            ShowWindow(bringToFront);
        }
    }

    /// <summary>
    /// Creates the form on first use or after it was closed, refreshes its content, and shows it;
    /// activation happens only when bringToFront is set.
    /// </summary>
    private void ShowWindow(bool bringToFront)
    {
        if (_window is null || _window.IsDisposed)
        {
            _window = new CallProtocolForm(CreateFollowUpAsync, CreateTranscriptHistoryAsync, CreateTranscriptFollowUpAsync, SelectSessionFromTable)
            {
                Icon = ResolveWindowIcon()
            };
            _window.FormClosed += (_, _) =>
            {
                _window = null;
                _activeSessionId = string.Empty;
            };
            PositionWindow(_window);
        }

        RefreshWindowContent();

        if (!_window.Visible)
        {
            _window.Show();
        }

        if (bringToFront)
        {
            _window.BringToFront();
            _window.Activate();
        }
    }

    /// <summary>
    /// Callback from the form's table; an empty or unknown id is ignored so the active selection
    /// never points at a missing session.
    /// </summary>
    private void SelectSessionFromTable(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || !_sessions.ContainsKey(sessionId))
        {
            return;
        }

        _activeSessionId = sessionId;
        RefreshWindowContent();
    }

    /// <summary>
    /// Rebuilds the table and the detail view. Sessions are ordered newest first by start time,
    /// falling back to request time: a session started at 10:00 comes after one requested at 10:05
    /// that has no start time yet.
    /// </summary>
    private void RefreshWindowContent()
    {
        if (_window is null || _window.IsDisposed || _sessions.Count == 0)
        {
            return;
        }

        var ordered = _sessions.Values
            .OrderByDescending(item => item.StartedAt ?? item.RequestedAt)
            .ThenByDescending(item => item.RequestedAt)
            .ToArray();

        if (ordered.Length == 0)
        {
            return;
        }

        // The active id is matched case-insensitively; if it is empty or no longer present, the
        // newest session is selected and written back as active.
        var selected = !string.IsNullOrWhiteSpace(_activeSessionId)
            ? ordered.FirstOrDefault(item => string.Equals(item.SessionId, _activeSessionId, StringComparison.OrdinalIgnoreCase))
            : null;

        selected ??= ordered[0];
        _activeSessionId = selected.SessionId;

        var tableSnapshots = ordered
            .Select(ToSnapshot)
            .ToArray();
        _window.ApplySessionList(tableSnapshots, _activeSessionId);

        _window.ApplySession(
            ToSnapshot(selected),
            ResolveWindowIcon());
    }

    /// <summary>
    /// Places the window near the top right of the primary working area; the vertical expression
    /// always gives 48 pixels below the working area's top.
    /// </summary>
    private void PositionWindow(Form window)
    {
        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? Screen.GetWorkingArea(window);
        window.Location = new Point(
            Math.Max(workingArea.Left + 24, workingArea.Right - window.Width - 42),
            Math.Max(workingArea.Top + 24, workingArea.Top + 48));
    }

    /// <summary>
    /// The icon is loaded once from the embedded resource ending in .Assets.LormeVio.ico and
    /// cached; without that resource the system application icon is cached instead.
    /// </summary>
    private Icon ResolveWindowIcon()
    {
        if (_windowIcon is not null)
        {
            return _windowIcon;
        }

        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(".Assets.LormeVio.ico", StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(resourceName))
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                // The icon read from the stream is cloned and the original disposed with the
                // stream, so the cached icon does not depend on the disposed stream.
                using var sharedIcon = new Icon(stream);
                _windowIcon = (Icon)sharedIcon.Clone();
                return _windowIcon;
            }
        }

        _windowIcon = SystemIcons.Application;
        return _windowIcon;
    }

    /// <summary>
    /// Runs when the UI thread ends: closes the window, forgets the active session, clears all
    /// sessions and releases the dispatcher and icon.
    /// </summary>
    private void DisposeUi()
    {
        if (_window is not null && !_window.IsDisposed)
        {
            var window = _window;
            window.Close();
            window.Dispose();
        }

        _window = null;
        _activeSessionId = string.Empty;
        _sessions.Clear();

        _uiDispatcher?.Dispose();
        _uiDispatcher = null;

        // The shared system icon is not disposed; only an icon loaded from the resource is.
        if (_windowIcon is not null && !ReferenceEquals(_windowIcon, SystemIcons.Application))
        {
            _windowIcon.Dispose();
        }
        _windowIcon = null;
    }

    /// <summary>
    /// Starts background number research for a session at most once per phone key while no research
    /// is in flight; the key is the number after removing what NumberKeyNonDigit matches.
    /// </summary>
    private void TriggerUnknownNumberResearchIfNeeded(TrackedCallSession session)
    {
        if (string.IsNullOrWhiteSpace(session.PhoneNumber))
        {
            return;
        }

        var phoneKey = NumberKeyNonDigit.Replace(session.PhoneNumber, string.Empty);
        // A key shorter than four characters is not researched.
        if (string.IsNullOrWhiteSpace(phoneKey) || phoneKey.Length < 4)
        {
            return;
        }

        // A key equal to the last researched key is skipped, so repeated updates for the same
        // number do not start new research.
        if (string.Equals(session.UnknownNumberResearchPhoneKey, phoneKey, StringComparison.Ordinal))
        {
            return;
        }

        if (session.UnknownNumberResearchInFlight)
        {
            return;
        }

        // The flag and key are set before the task starts; the key stays set even when settings
        // later stop the research, so the same key is not tried again for this session.
        session.UnknownNumberResearchInFlight = true;
        session.UnknownNumberResearchPhoneKey = phoneKey;
        // Id and number are captured so the task does not read the session object, which can
        // change meanwhile.
        var capturedSessionId = session.SessionId;
        var capturedPhoneNumber = session.PhoneNumber;

        _ = Task.Run(async () =>
        {
            try
            {
                var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
                if (!settings.EnableUnknownNumberResearch)
                {
                    ResetResearchFlight(capturedSessionId);
                    return;
                }

                if (!settings.UnknownNumberResearchAutoRun)
                {
                    ResetResearchFlight(capturedSessionId);
                    return;
                }

                // Internal source lookups start before the aggregator research and are awaited
                // after it, so both run at the same time.
                var internalLookupsTask = ResolveInternalSourcesAsync(settings, capturedPhoneNumber, _shutdownTokenSource.Token);
                var result = await _numberResearchAggregator.ResearchAsync(
                    capturedPhoneNumber,
                    _shutdownTokenSource.Token);

                var internalSources = await internalLookupsTask;
                var snapshot = MapToSnapshot(result, BuildInternalLookups(settings, result, internalSources));

                await ApplyResearchResultAsync(capturedSessionId, snapshot);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and failures clear only the in-flight flag; the stored key remains.
                ResetResearchFlight(capturedSessionId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Nummern-Recherche für {Phone} fehlgeschlagen.", capturedPhoneNumber);
                ResetResearchFlight(capturedSessionId);
            }
        }, _shutdownTokenSource.Token);
    }

    /// <summary>
    /// Clears the in-flight flag, directly when the UI thread is gone and otherwise on the UI
    /// thread; errors here are only logged at debug level.
    /// </summary>
    private void ResetResearchFlight(string sessionId)
    {
        try
        {
            if (!IsUiThreadAlive())
            {
                if (_sessions.TryGetValue(sessionId, out var session))
                {
                    session.UnknownNumberResearchInFlight = false;
                }
                return;
            }

            InvokeOnUiThreadAsync(() =>
            {
                if (_sessions.TryGetValue(sessionId, out var session))
                {
                    session.UnknownNumberResearchInFlight = false;
                }
            }, _shutdownTokenSource.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ResetResearchFlight fehlgeschlagen für {SessionId}.", sessionId);
        }
    }

    /// <summary>
    /// Stores the research result and clears the in-flight flag, writing directly when the UI
    /// thread is no longer alive; a session removed meanwhile is left untouched.
    /// </summary>
    private async Task ApplyResearchResultAsync(string sessionId, UnknownNumberResearchSnapshot snapshot)
    {
        if (!IsUiThreadAlive())
        {
            if (_sessions.TryGetValue(sessionId, out var session))
            {
                session.UnknownNumberResearch = snapshot;
                session.UnknownNumberResearchInFlight = false;
            }
            return;
        }

        await InvokeOnUiThreadAsync(() =>
        {
            if (_sessions.TryGetValue(sessionId, out var session))
            {
                session.UnknownNumberResearch = snapshot;
                session.UnknownNumberResearchInFlight = false;
            }
        }, _shutdownTokenSource.Token);
    }
}
