/*
 * Keeps call sessions built from dials, call events and recordings in a concurrent dictionary
 * keyed by session id, loaded from the history file at construction and rewritten whole by
 * PersistHistory. Each incoming update is matched to a session by external call id, or by number
 * and time, merged field by field, then stored and shown. When there is a desktop, StartAsync
 * starts an STA thread running RunUiLoop, and InvokeOnUiThreadAsync moves each change onto it;
 * otherwise changes run on the caller's thread. Workspace actions go through
 * ExecuteWorkspaceActionAsync, which runs them the same way, saves the history and turns
 * exceptions into failure results.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using LormeVio.Connector.MicroSip.Windows.IpcServer;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;
using LormeVio.Connector.MicroSip.Windows.Utilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// The call protocol: every dial, call event and recording becomes a session, kept in memory and in
/// the call-protocol history file. The web workspace works on the sessions everywhere; the window
/// (CallProtocolForm, on its own STA thread) exists only on Windows with a desktop, and then every
/// session change runs on that thread.
/// </summary>
public sealed partial class CallProtocolWindowService(
    IConnectorSettingsStore settingsStore,
    IConnectorComplianceResolver complianceResolver,
    IMistralAudioProcessingService mistralAudioProcessingService,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IActWebApiDirectoryClient actWebApiDirectoryClient,
    IPortalEventPublisher portalEventPublisher,
    IConnectorPermissionsService permissionsService,
    NumberResearchAggregator numberResearchAggregator,
    PhoneNumberLookupService phoneNumberLookupService,
    ProcessLauncher processLauncher,
    PortalSsoLinkResolver portalSsoLinkResolver,
    ILogger<CallProtocolWindowService> logger) : IHostedService, ICallProtocolPresenter, IDisposable
{
    /// <summary>
    /// Fixed values for a transcription job's Status; SmoothTranscriptAsync sets the completed one.
    /// </summary>
    private const string TranscriptionStatusIdle = "idle";
    private const string TranscriptionStatusRunning = "running";
    private const string TranscriptionStatusCompleted = "completed";
    private const string TranscriptionStatusFailed = "failed";
    private const string SessionNotFoundMessage = "Der Eintrag im Anrufprotokoll wurde nicht gefunden.";
    private const string MissingTranscriptMessage = "Für diesen Anruf liegt noch kein Transkript vor.";

    /// <summary>A dial, call event or recording belongs to a session of the same number this close in time.</summary>
    private static readonly TimeSpan SessionMatchWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Matches any non-digit, so NumberKey drops spaces, plus signs, slashes and dashes alike.
    /// </summary>
    private static readonly Regex NumberKeyNonDigit = new(@"\D", RegexOptions.Compiled);
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) with indentation. The history file,
    /// CloneSession and the caller profile JSON all use it, so all three share one format.
    /// </summary>
    private static readonly JsonSerializerOptions HistorySerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Failure builder for actions returning ConnectorActionResult: the exception's message becomes
    /// a failed result.
    /// </summary>
    private static readonly Func<string, ConnectorActionResult> FailedAction = message => ConnectorActionResult.Fail(message);

    private readonly IConnectorSettingsStore _settingsStore = settingsStore;
    private readonly IConnectorComplianceResolver _complianceResolver = complianceResolver;
    private readonly IMistralAudioProcessingService _mistralAudioProcessingService = mistralAudioProcessingService;
    private readonly IActFrameworkDirectoryClient _actFrameworkDirectoryClient = actFrameworkDirectoryClient;
    private readonly IActWebApiDirectoryClient _actWebApiDirectoryClient = actWebApiDirectoryClient;
    private readonly IPortalEventPublisher _portalEventPublisher = portalEventPublisher;
    private readonly IConnectorPermissionsService _permissionsService = permissionsService;
    private readonly NumberResearchAggregator _numberResearchAggregator = numberResearchAggregator;
    private readonly PhoneNumberLookupService _phoneNumberLookupService = phoneNumberLookupService;
    private readonly ProcessLauncher _processLauncher = processLauncher;
    private readonly PortalSsoLinkResolver _portalSsoLinkResolver = portalSsoLinkResolver;
    private readonly ILogger<CallProtocolWindowService> _logger = logger;
    /// <summary>
    /// Cancelled in StopAsync. Its token is passed to the transcript, activity and history calls so
    /// they end on shutdown; the caller's token only stops the wait in ExecuteWorkspaceActionAsync.
    /// </summary>
    private readonly CancellationTokenSource _shutdownTokenSource = new();
    /// <summary>
    /// Guards _transcriptionStates, a plain Dictionary, so every read of it, as in ToSnapshot, goes
    /// through this lock.
    /// </summary>
    private readonly object _transcriptionStateGate = new();
    /// <summary>
    /// Serialises writes of the history file, so two PersistHistory calls never write it at the
    /// same time.
    /// </summary>
    private readonly object _persistenceGate = new();
    private readonly Dictionary<string, CallProtocolTranscriptionJobState> _transcriptionStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from the history file while the service is built; a missing or unreadable file gives
    /// an empty dictionary. Keys ignore case, so every session id lookup does too.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrackedCallSession> _sessions = LoadHistory(logger);
    /// <summary>
    /// Completed once the UI thread is ready, or at once when there is no desktop.
    /// RunContinuationsAsynchronously keeps awaiting code from continuing inline on the thread that
    /// completes it.
    /// </summary>
    private readonly TaskCompletionSource _uiStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed when the UI loop ends; StopAsync waits for it at most two seconds.
    /// </summary>
    private readonly TaskCompletionSource _uiStopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _uiThread;
    /// <summary>
    /// Set in StartAsync before the thread starts. True means a UI thread was started, not that it
    /// still runs; IsUiThreadAlive checks that.
    /// </summary>
    private bool _uiAvailable;
    /// <summary>
    /// Control owned by the UI thread; BeginInvoke on it queues work onto that thread's message
    /// loop.
    /// </summary>
    private Control? _uiDispatcher;
    private CallProtocolForm? _window;
    private Icon? _windowIcon;
    /// <summary>
    /// Id of the session shown in the window; it is empty until one is shown and is reported as
    /// null in the workspace snapshot.
    /// </summary>
    private string _activeSessionId = string.Empty;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Without Windows or an interactive session no UI thread is started and _uiAvailable stays
        // false, so every change runs on the caller's thread; _uiStarted is completed so nothing
        // awaiting it hangs.
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive)
        {
            _uiStarted.TrySetResult();
            return Task.CompletedTask;
        }

        _uiAvailable = true;
        // IsBackground lets the process end even if the message loop never returns; Windows Forms
        // needs the STA apartment, which can only be set before Start.
        _uiThread = new Thread(RunUiLoop)
        {
            IsBackground = true,
            Name = "LormeVio.CallProtocol",
        };
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling first ends running transcript, activity and history calls even when there is
        // no UI to stop.
        _shutdownTokenSource.Cancel();
        // There is nothing to exit when no UI thread was started, it never got ready, or its loop
        // has already ended.
        if (!_uiAvailable || !_uiStarted.Task.IsCompleted || _uiStopped.Task.IsCompleted)
        {
            return;
        }

        try
        {
            // The wait after the exit request is capped at two seconds, so a loop that does not
            // end cannot hold up the host's shutdown.
            await InvokeOnUiThreadAsync(ExitUiThread, cancellationToken);
            await Task.WhenAny(_uiStopped.Task, Task.Delay(TimeSpan.FromSeconds(2), cancellationToken));
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
        }
    }

    public void Dispose() => _shutdownTokenSource.Dispose();

    /// <summary>
    /// A dial always opens a new session and never joins one; the call events that follow find it
    /// by number and time through FindSession.
    /// </summary>
    public Task TrackDialAsync(CallProtocolDialRequest request, CancellationToken cancellationToken) =>
        InvokeOnUiThreadAsync(() =>
        {
            var session = NewSession(request.PhoneNumber, request.Direction, request.RequestedAt);
            session.DisplayName = NullIfBlank(request.DisplayName);
            session.EntityType = NullIfBlank(request.EntityType);
            session.ContactId = NullIfBlank(request.EntityId);
            // Only for the web API source is the entity id also kept as the web API id; for other
            // sources ActWebEntityId stays null.
            if (ContactDirectorySourceModes.NormalizeSourceType(request.Source) == ContactDirectorySourceModes.ActWebApi)
            {
                session.ActWebEntityId = session.ContactId;
            }

            PresentSession(session);
        }, cancellationToken);

    /// <summary>
    /// An event joins the session of its call id, else the newest open session of the same number
    /// (the dial before it), else starts one. An end event (or a completion time) ends the session.
    /// </summary>
    public Task TrackCallEventAsync(CallProtocolEventUpdate update, CancellationToken cancellationToken) =>
        InvokeOnUiThreadAsync(() =>
        {
            var callEvent = update.Event;
            // Trimmed and lower-cased, so the event type checks below ignore case and surrounding
            // spaces.
            var eventType = callEvent.EventType.Trim().ToLowerInvariant();
            // Only sessions not yet ended can take an event by number; a match by external call id
            // joins the session even after it has ended.
            var session = FindSession(callEvent.CallId, callEvent.PhoneNumber, callEvent.OccurredAt, s => s.EndedAt is null)
                ?? NewSession(callEvent.PhoneNumber, callEvent.Direction, callEvent.OccurredAt);
            // The first call id wins; a later event carrying another id does not overwrite it.
            session.ExternalCallId ??= callEvent.CallId;
            // An event with direction Unknown keeps the direction the session already has, for
            // example from the dial.
            if (!string.Equals(callEvent.Direction, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                session.Direction = callEvent.Direction;
            }

            // ??= keeps the first known time, so later events cannot move the start or the answer
            // time.
            session.StartedAt ??= callEvent.OccurredAt;
            session.AnsweredAt ??= callEvent.AnsweredAt ?? (eventType == "call-answer" ? callEvent.OccurredAt : null);
            // Duration example: answered at 10:00:05, ended at 10:02:00 and an event duration of 0
            // give 115 seconds. An event duration above 0, or a missing answer time, is taken as
            // sent.
            if (callEvent.CompletedAt is not null || eventType is "call-end" or "call-ended" or "call-busy")
            {
                session.EndedAt = callEvent.CompletedAt ?? callEvent.OccurredAt;
                session.DurationSeconds = callEvent.DurationSeconds > 0 || session.AnsweredAt is null
                    ? callEvent.DurationSeconds
                    : (int)Math.Max(0, (session.EndedAt.Value - session.AnsweredAt.Value).TotalSeconds);
            }

            // A null result keeps the previous status line; only a result sent with this update
            // rewrites it.
            session.PortalEventStatus = update.PortalPublishResult is null ? session.PortalEventStatus : BuildStatusText("Portal-Anrufereignis", update.PortalPublishResult);
            session.ActHistoryStatus = update.ActHistoryResult is null ? session.ActHistoryStatus : BuildStatusText("ACT!-Historieneintrag", update.ActHistoryResult);
            // |= can set Captured but never clears it; only SetSessionCapturedAsync can clear it.
            session.Captured |= update.PortalHistoryResult?.Success == true || update.ActHistoryResult?.Success == true;
            if (string.IsNullOrWhiteSpace(session.DisplayName))
            {
                TriggerUnknownNumberResearchIfNeeded(session);
            }

            PresentSession(session);
        }, cancellationToken);

    public Task TrackRecordingAsync(CallProtocolRecordingUpdate update, CancellationToken cancellationToken) =>
        InvokeOnUiThreadAsync(() =>
        {
            // A recording joins by call id first, else an open session of the same number and time
            // that has no recording file yet. A second recording without a call id therefore does
            // not land on a session that already has one.
            var session = FindSession(update.ExternalCallId, update.PhoneNumber, update.StartedAt, s => s.RecordingFilePath is null)
                ?? NewSession(update.PhoneNumber, "Unknown", update.StartedAt);
            // A value the update carries replaces the stored one; a null value (or, for the texts,
            // a blank one) keeps what the session had.
            session.RecordingFilePath = update.FilePath ?? session.RecordingFilePath;
            session.ExternalRecordingId = update.ExternalRecordingId ?? session.ExternalRecordingId;
            session.ExternalCallId ??= update.ExternalCallId;
            session.StartedAt ??= update.StartedAt;
            // The recording's start and end are used only where the call events gave none.
            session.EndedAt ??= update.EndedAt;
            // The longer duration wins: 115 s from the call event and 118 s from the recording
            // keep 118.
            session.DurationSeconds = Math.Max(session.DurationSeconds, update.DurationSeconds);
            session.TranscriptText = NullIfBlank(update.TranscriptText) ?? session.TranscriptText;
            session.SummaryText = NullIfBlank(update.SummaryText) ?? session.SummaryText;
            session.ProtocolText = NullIfBlank(update.ProtocolText) ?? session.ProtocolText;
            // Consent, like Captured, can only be set here, never withdrawn.
            session.ConsentGranted |= string.Equals(update.ConsentOutcome, RecordingConsentDecisions.Granted, StringComparison.OrdinalIgnoreCase);
            session.PortalEventStatus = update.PortalUploadResult is null ? session.PortalEventStatus : BuildStatusText("Portal-Aufzeichnung", update.PortalUploadResult);
            session.ActHistoryStatus = update.ActHistoryResult is null ? session.ActHistoryStatus : BuildStatusText("ACT!-Historieneintrag", update.ActHistoryResult);
            session.Captured |= update.PortalUploadResult?.Success == true || update.ActHistoryResult?.Success == true;
            PresentSession(session);
        }, cancellationToken);

    /// <summary>
    /// Builds a finished test call that started three minutes ago, was answered after 5 s and
    /// lasted 175 s. It is shown like any tracked session, and the simulated- prefix marks its id.
    /// </summary>
    public Task AddSimulatedSessionAsync(CancellationToken cancellationToken)
    {
        var endedAt = DateTimeOffset.Now;
        var session = NewSession("+49 30 1234567", "Inbound", endedAt.AddMinutes(-3));
        session.SessionId = "simulated-" + session.SessionId;
        session.DisplayName = "Testanruf (simuliert)";
        session.StartedAt = session.RequestedAt;
        session.AnsweredAt = session.RequestedAt.AddSeconds(5);
        session.EndedAt = endedAt;
        session.DurationSeconds = 175;
        return InvokeOnUiThreadAsync(() => PresentSession(session), cancellationToken);
    }

    /// <summary>
    /// Reads the sessions on the caller's thread, newest start first (the request time for calls
    /// not started); the no-calls message is set only when the list is empty.
    /// </summary>
    public Task<CallProtocolWorkspaceSnapshot> GetWorkspaceSnapshotAsync(CancellationToken cancellationToken)
    {
        var sessions = _sessions.Values
            .OrderByDescending(item => item.StartedAt ?? item.RequestedAt)
            .Select(ToSnapshot)
            .ToArray();
        return Task.FromResult(new CallProtocolWorkspaceSnapshot(
            _uiAvailable,
            NullIfBlank(_activeSessionId),
            sessions.Length == 0 ? "Noch keine Anrufe im Anrufprotokoll." : null,
            sessions));
    }

    public Task<ConnectorActionResult> SetSessionCapturedAsync(string sessionId, bool captured, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(
            () => UpdateSessionAsync(sessionId, session => session.Captured = captured,
                captured ? "Der Anruf ist als erfasst markiert." : "Die Markierung „erfasst“ wurde entfernt."),
            FailedAction,
            cancellationToken);

    /// <summary>All three texts are replaced together, as the workspace sends them.</summary>
    public Task<ConnectorActionResult> UpdateSessionTextsAsync(CallProtocolUpdateTextRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(
            () => UpdateSessionAsync(request.SessionId, session =>
            {
                // A null text in the request clears the stored one; unlike recording updates,
                // these texts do not go through NullIfBlank.
                session.SummaryText = request.SummaryText;
                session.TranscriptText = request.TranscriptText;
                session.ProtocolText = request.ProtocolText;
            }, "Die Texte wurden gespeichert."),
            FailedAction,
            cancellationToken);

    public Task<ConnectorActionResult> GrantSessionConsentAsync(CallProtocolQuickActionRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(
            () => UpdateSessionAsync(request.SessionId, session => session.ConsentGranted = true,
                "Die Zustimmung zur Aufzeichnung ist für diesen Anruf vermerkt."),
            FailedAction,
            cancellationToken);

    public Task<ConnectorActionResult> CreateHistoryFromWorkspaceAsync(CallProtocolHistoryRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(() => CreateManualProtocolHistoryAsync(request), FailedAction, cancellationToken);

    public Task<ConnectorActionResult> OpenRecordFromWorkspaceAsync(CallProtocolOpenRecordRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(
            () => RunQuickActionAsync(new CallProtocolQuickActionRequest(request.SessionId, request.Target)),
            FailedAction,
            cancellationToken);

    public Task<CallProtocolTranscriptionStatusSnapshot> StartTranscriptionFromWorkspaceAsync(CallProtocolTranscriptionRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(
            () => StartTranscriptionAsync(request),
            message => BuildMissingTranscriptionSnapshot(request.SessionId, message),
            cancellationToken);

    public Task<CallProtocolTranscriptionStatusSnapshot> CreateSummaryFromWorkspaceAsync(CallProtocolTranscriptionRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(
            () => CreateSummaryAsync(request),
            message => BuildMissingTranscriptionSnapshot(request.SessionId, message),
            cancellationToken);

    public Task<ConnectorActionResult> CreateTranscriptHistoryFromWorkspaceAsync(CallProtocolQuickActionRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(() => CreateTranscriptHistoryAsync(request), FailedAction, cancellationToken);

    public Task<ConnectorActionResult> CreateTranscriptFollowUpFromWorkspaceAsync(CallProtocolQuickActionRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(() => CreateTranscriptFollowUpAsync(request), FailedAction, cancellationToken);

    public Task<ConnectorActionResult> CreateFollowUpFromWorkspaceAsync(CallProtocolFollowUpRequest request, CancellationToken cancellationToken) =>
        ExecuteWorkspaceActionAsync(() => CreateFollowUpAsync(request), FailedAction, cancellationToken);

    /// <summary>
    /// Runs a workspace action where the sessions live (the UI thread when there is one) and saves
    /// the history after it (the summary and the manual history change a session without saving it);
    /// an exception becomes the failure built from its message.
    /// </summary>
    private async Task<T> ExecuteWorkspaceActionAsync<T>(Func<Task<T>> action, Func<string, T> onFailure, CancellationToken cancellationToken)
    {
        try
        {
            // The action is started inside the marshalled delegate and its Task is captured,
            // because InvokeOnUiThreadAsync takes an Action and would not otherwise wait for the
            // action's result.
            Task<T>? running = null;
            await InvokeOnUiThreadAsync(() => running = action(), cancellationToken);
            // On cancellation WaitAsync stops only the waiting; the action itself goes on under
            // the shutdown token.
            var result = await running!.WaitAsync(cancellationToken);
            await InvokeOnUiThreadAsync(PersistHistory, cancellationToken);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Anrufprotokoll-Aktion fehlgeschlagen.");
            return onFailure(ex.Message);
        }
    }

    /// <summary>
    /// Applies the change to the stored session object in place, then stores, saves and refreshes
    /// it. A blank or unknown id returns the not-found failure without calling the change.
    /// </summary>
    private Task<ConnectorActionResult> UpdateSessionAsync(string sessionId, Action<TrackedCallSession> change, string message)
    {
        if (!TryResolveSession(sessionId, out var session, out var error))
        {
            return Task.FromResult(error);
        }

        change(session);
        UpsertSessionAndRefreshWindow(session);
        return Task.FromResult(ConnectorActionResult.Ok(message, ToSnapshot(session)));
    }

    /// <summary>
    /// Has the audio processing service rewrite the stored transcript into ProtocolText and records
    /// a completed job state that keeps the earlier start time. It needs a transcript, and a failed
    /// call returns a failed snapshot without setting ProtocolText.
    /// </summary>
    private async Task<CallProtocolTranscriptionStatusSnapshot> SmoothTranscriptAsync(CallProtocolTranscriptionRequest request)
    {
        if (!TryResolveSession(request.SessionId, out var session, out var error))
        {
            return BuildMissingTranscriptionSnapshot(request.SessionId, error.Message);
        }

        if (string.IsNullOrWhiteSpace(session.TranscriptText))
        {
            return BuildFailedTranscriptionSnapshot(session, "Bitte zuerst die Transkription starten oder ein vorhandenes Transkript laden.");
        }

        var result = await _mistralAudioProcessingService.SmoothTranscriptAsync(
            BuildRecordingUploadRequest(session), session.TranscriptText, _shutdownTokenSource.Token);
        if (!result.Success)
        {
            return BuildFailedTranscriptionSnapshot(session, result.Message);
        }

        session.ProtocolText = result.OutputText.Trim();
        var state = new CallProtocolTranscriptionJobState
        {
            Status = TranscriptionStatusCompleted,
            Message = result.Message,
            TranscriptText = session.TranscriptText,
            CorrectedText = session.ProtocolText,
            SummaryText = session.SummaryText,
            StartedAt = ResolveExistingTranscriptionStartedAt(session.SessionId),
            CompletedAt = DateTimeOffset.Now
        };
        SetTranscriptionState(session.SessionId, state);
        UpsertSessionAndRefreshWindow(session);
        return BuildTranscriptionStatusSnapshot(session, state);
    }

    private async Task<ConnectorActionResult> CreateFollowUpAsync(CallProtocolFollowUpRequest request)
    {
        if (!TryResolveSession(request.SessionId, out var session, out var error))
        {
            return error;
        }

        // A subject given in the request wins; otherwise the prefix goes before
        // BuildHistorySubject's direction, name and start time.
        var subject = ResolvePreferredValue(request.Subject, "Wiedervorlage: " + BuildHistorySubject(ToSnapshot(session)));
        return await CreateFollowUpActivityAsync(session, "call-protocol-follow-up", subject, request.ScheduledForUserId, request.Priority);
    }

    private async Task<ConnectorActionResult> CreateTranscriptFollowUpAsync(CallProtocolQuickActionRequest request)
    {
        if (!TryResolveSession(request.SessionId, out var session, out var error))
        {
            return error;
        }

        // The subject is the first line of the summary, else of the protocol or transcript.
        var text = ResolvePreferredValue(session.SummaryText, session.ProtocolText, session.TranscriptText);
        if (string.IsNullOrWhiteSpace(text))
        {
            return ConnectorActionResult.Fail(MissingTranscriptMessage);
        }

        // The text is split on line feeds with empty and blank lines dropped and entries trimmed,
        // so entry 0 exists whenever the text is not blank. Leading dashes and spaces are then
        // removed, so "- send offer" gives "send offer".
        var firstLine = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0].TrimStart('-', ' ');
        // Cut to 200 characters including the ellipsis; no scheduled user or priority is sent.
        return await CreateFollowUpActivityAsync(session, "transcript-follow-up", TruncateForPortal("Wiedervorlage: " + firstLine, 200), null, null);
    }

    /// <summary>The activity key holds the kind and the session, so a repeated request is not created twice.</summary>
    private async Task<ConnectorActionResult> CreateFollowUpActivityAsync(
        TrackedCallSession session, string kind, string subject, string? scheduledForUserId, string? priority)
    {
        var result = await _actFrameworkDirectoryClient.CreateFollowUpActivityAsync(new ActActivityCreateRequest
        {
            ActivityKey = $"{kind}:{session.SessionId}",
            ExternalCallId = session.ExternalCallId,
            PhoneNumber = session.PhoneNumber ?? string.Empty,
            ScheduledForUserId = scheduledForUserId,
            Priority = priority,
            Subject = subject
        }, _shutdownTokenSource.Token);
        // The window is brought forward whatever the outcome, before the result is checked.
        EnsureWindow(session, bringToFront: true);
        result = FailWhenNoActMatch(result);
        // A duplicate skip reported in the metadata gets its own message; otherwise the client's
        // message is used, or a default when it gave none.
        var message = result.Metadata?.GetValueOrDefault("activitySkipped") == "duplicate"
            ? "Die ACT!-Wiedervorlage besteht bereits und wurde nicht erneut angelegt."
            : ResolvePreferredValue(result.Message, "Die ACT!-Wiedervorlage wurde angelegt.");
        // A failure is returned as the client sent it, or as FailWhenNoActMatch made it, without a
        // session snapshot.
        return result.Success ? ConnectorActionResult.Ok(message, ToSnapshot(session)) : result;
    }

    /// <summary>Turns an ACT! answer that succeeded but found no matching record ("Keine passenden") into a failure.</summary>
    private static ConnectorActionResult FailWhenNoActMatch(ConnectorActionResult result) =>
        result.Success && !string.IsNullOrEmpty(result.Message) && result.Message.IndexOf("Keine passenden", StringComparison.OrdinalIgnoreCase) >= 0
            ? ConnectorActionResult.Fail(result.Message, result.Metadata)
            : result;

    private async Task<ConnectorActionResult> CreateTranscriptHistoryAsync(CallProtocolQuickActionRequest request)
    {
        if (!TryResolveSession(request.SessionId, out var session, out var error))
        {
            return error;
        }

        // The export needs protocol or transcript text; a summary alone is not enough.
        if (string.IsNullOrWhiteSpace(ResolvePreferredValue(session.ProtocolText, session.TranscriptText)))
        {
            return ConnectorActionResult.Fail(MissingTranscriptMessage);
        }

        var now = DateTimeOffset.Now;
        // The file name carries the sanitized session id and the current time to the second, so
        // repeated exports write separate files instead of overwriting one.
        var result = await QueueHistoryExportAsync(
            session,
            "GESPRAECH_TRANSKRIPT",
            $"Transkript {FormatStartedAt(session)}",
            "Transkript",
            $"call-transcript-{SanitizeFileNamePart(session.SessionId)}-{now:yyyyMMdd_HHmmss}",
            now,
            autoSend: false,
            historyTarget: LormeVioHistoryExportTarget.Chronik);
        EnsureWindow(session, bringToFront: true);
        return result;
    }

    /// <summary>
    /// Writes the session's protocol as a text file to the AI artifacts folder and hands it on to the
    /// history target. An automatic export (autoSend, after a transcription) goes out only where the
    /// settings and compliance allow the transcript history; a manual one is refused only by an
    /// enforced compliance. The history key holds the code and the session, so it is sent once.
    /// </summary>
    private async Task<ConnectorActionResult> QueueHistoryExportAsync(
        TrackedCallSession session,
        string historyCode,
        string subject,
        string label,
        string fileBaseName,
        DateTimeOffset createdAt,
        bool autoSend,
        LormeVioHistoryExportTarget historyTarget)
    {
        var token = _shutdownTokenSource.Token;
        try
        {
            // The text file is written before the permission check, so a refused export still
            // leaves the file, which the failure message names.
            var details = BuildHistoryDescription(ToSnapshot(session));
            var directory = ConnectorStoragePaths.ResolveRecordingAiArtifactRootPath();
            Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(Path.Combine(directory, fileBaseName + ".txt"), subject + Environment.NewLine + Environment.NewLine + details, token);

            var settings = await _settingsStore.GetAsync(token);
            var compliance = await _complianceResolver.GetResolvedSettingsAsync(settings, token);
            // Example: with Enforced false and the transcript permission off, an automatic export
            // stops here while a manual one goes on to the history call.
            if (autoSend ? !compliance.AllowActTranscriptHistoryExport : compliance.Enforced && !compliance.AllowActTranscriptHistoryExport)
            {
                return ConnectorActionResult.Fail($"{label} gespeichert ({fileBaseName}.txt); die ACT!-Historie für Transkripte ist nicht freigegeben.");
            }

            // Only the Chronik target is handled; any other value gives a failure result instead
            // of an exception.
            var result = historyTarget switch
            {
                LormeVioHistoryExportTarget.Chronik => await _actFrameworkDirectoryClient.CreateCallHistoryAsync(new ActCallHistoryRequest
                {
                    HistoryKey = $"{historyCode}:{session.SessionId}",
                    EntryKind = historyCode,
                    ExternalCallId = session.ExternalCallId ?? session.SessionId,
                    PhoneNumber = session.PhoneNumber ?? string.Empty,
                    Direction = session.Direction,
                    StartedAt = session.StartedAt ?? session.RequestedAt,
                    AnsweredAt = session.AnsweredAt,
                    EndedAt = session.EndedAt ?? createdAt,
                    DurationSeconds = session.DurationSeconds,
                    Source = "LormeVio Protokoll",
                    ExternalRecordingId = session.ExternalRecordingId,
                    HistoryTypeId = settings.ActTranscriptHistoryTypeId,
                    Regarding = subject,
                    Details = details
                }, token),
                _ => ConnectorActionResult.Fail($"Unbekanntes Ziel für den Export: {historyTarget}.")
            };
            // The status line is set from the result whether it succeeded or failed, then the
            // session is stored and saved.
            session.ActHistoryStatus = BuildStatusText($"ACT!-{label}", result);
            UpsertSessionAndRefreshWindow(session);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "History export {HistoryCode} for session {SessionId} failed.", historyCode, session.SessionId);
            return ConnectorActionResult.Fail($"{label} konnte nicht exportiert werden: {ex.Message}");
        }
    }

    private bool TryResolveSession(string? sessionId, [NotNullWhen(true)] out TrackedCallSession? session, out ConnectorActionResult error)
    {
        // The error is filled before the lookup, so it holds the not-found failure on both
        // outcomes; callers read it only when the lookup returns false.
        error = ConnectorActionResult.Fail(SessionNotFoundMessage);
        session = null;
        // The id is trimmed, and the dictionary's comparer makes the lookup ignore case.
        return !string.IsNullOrWhiteSpace(sessionId) && _sessions.TryGetValue(sessionId.Trim(), out session);
    }

    /// <summary>
    /// A new 32-character hex id from Guid format N; a blank number becomes null and a blank
    /// direction becomes Unknown.
    /// </summary>
    private static TrackedCallSession NewSession(string? phoneNumber, string? direction, DateTimeOffset requestedAt) => new()
    {
        SessionId = Guid.NewGuid().ToString("N"),
        PhoneNumber = NullIfBlank(phoneNumber),
        Direction = NullIfBlank(direction) ?? "Unknown",
        RequestedAt = requestedAt
    };

    /// <summary>
    /// The session of this external call id, else the newest session still open for an update that
    /// has the same number and started within SessionMatchWindow of the given time.
    /// </summary>
    private TrackedCallSession? FindSession(string? externalCallId, string? phoneNumber, DateTimeOffset at, Func<TrackedCallSession, bool> isOpen)
    {
        var phoneKey = NumberKey(phoneNumber);
        // The id match ignores isOpen. Duration() makes the window work both ways, so an update up
        // to five minutes before the start also matches. When several fit, MaxBy takes the newest
        // request: dials at 10:00 and 10:03 with an event at 10:04 give the 10:03 session.
        return _sessions.Values.FirstOrDefault(session => !string.IsNullOrWhiteSpace(externalCallId)
                && string.Equals(session.ExternalCallId, externalCallId, StringComparison.OrdinalIgnoreCase))
            ?? _sessions.Values
                .Where(session => isOpen(session)
                    && IsSameNumber(NumberKey(session.PhoneNumber), phoneKey)
                    && (at - (session.StartedAt ?? session.RequestedAt)).Duration() <= SessionMatchWindow)
                .MaxBy(session => session.RequestedAt);
    }

    /// <summary>The digits without leading zeros, so "030 1234567" and "+49 30 1234567" end alike.</summary>
    internal static string NumberKey(string? phoneNumber) => NumberKeyNonDigit.Replace(phoneNumber ?? string.Empty, string.Empty).TrimStart('0');

    /// <summary>
    /// Both keys need at least four digits, so short or empty numbers never join a session by
    /// number. Example: 301234567 and 49301234567 match because the longer one ends with the
    /// shorter.
    /// </summary>
    internal static bool IsSameNumber(string key, string otherKey) =>
        key.Length >= 4 && otherKey.Length >= 4 && (key.EndsWith(otherKey, StringComparison.Ordinal) || otherKey.EndsWith(key, StringComparison.Ordinal));

    /// <summary>
    /// Links recordings in the call-recordings folder (yyyyMMdd_HHmmss_in|out_number) to sessions
    /// without one: same number, recording start within SessionMatchWindow of the call start.
    /// A recording already linked to a session is not linked to another.
    /// </summary>
    private async Task BackfillRecordingFilesAsync(CancellationToken cancellationToken)
    {
        // The folder is resolved from the settings as they are now, and the scan runs once for the
        // whole pass.
        var recordings = CallRecordingForwarder.ScanRecordings(
            CallRecordingForwarder.ResolveRecordingDirectory(await _settingsStore.GetAsync(cancellationToken)));
        // Paths already used by any session, ignoring case. Each file linked in this pass is added
        // too, so one file goes to at most one session.
        var linked = _sessions.Values.Select(session => session.RecordingFilePath).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A session whose stored file no longer exists counts as having none and can be given
        // another file.
        foreach (var session in _sessions.Values.Where(session => !HasAudioFile(session)))
        {
            // The first fitting file in scan order wins, not the one closest in time.
            var recording = recordings.FirstOrDefault(file => !linked.Contains(file.FilePath)
                && IsSameNumber(NumberKey(file.PhoneNumber), NumberKey(session.PhoneNumber))
                && (file.StartedAt - (session.StartedAt ?? session.RequestedAt)).Duration() <= SessionMatchWindow);
            if (recording is not null)
            {
                linked.Add(recording.FilePath);
                session.RecordingFilePath = recording.FilePath;
                UpsertSessionAndRefreshWindow(session);
            }
        }
    }

    private static bool HasAudioFile(TrackedCallSession session) =>
        !string.IsNullOrWhiteSpace(session.RecordingFilePath) && File.Exists(session.RecordingFilePath);

    /// <summary>The first value that is not blank, else an empty string.</summary>
    private static string ResolvePreferredValue(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    /// <summary>
    /// Kept values are trimmed, so "  Name " becomes "Name" and a value of only spaces becomes
    /// null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Reads the job state under its lock, then builds the transcription part and copies the
    /// session fields. The display name falls back to the number, then to the fixed unknown-caller
    /// text.
    /// </summary>
    private CallProtocolSessionSnapshot ToSnapshot(TrackedCallSession session)
    {
        CallProtocolTranscriptionJobState? state;
        lock (_transcriptionStateGate)
        {
            _transcriptionStates.TryGetValue(session.SessionId, out state);
        }

        // HasAudioFile and the job status in the snapshot come from this transcription snapshot,
        // not straight from the session.
        var transcription = BuildTranscriptionStatusSnapshot(session, state);
        return new CallProtocolSessionSnapshot(
            session.SessionId,
            ResolvePreferredValue(session.DisplayName, session.PhoneNumber, "Unbekannter Anrufer"),
            CompanyName: null,
            session.TranscriptText,
            session.SummaryText,
            session.ProtocolText,
            session.PhoneNumber,
            session.Direction,
            session.RequestedAt,
            session.StartedAt,
            session.AnsweredAt,
            session.EndedAt,
            session.DurationSeconds,
            transcription.HasAudioFile,
            transcription.Status,
            session.TranscriptionStatus,
            session.ConsentGranted,
            session.Captured,
            session.PortalEventStatus,
            session.ActHistoryStatus,
            session.UnknownNumberResearch);
    }

    /// <summary>
    /// A deep copy by a JSON round trip with the history options, so only what the history file
    /// would store is copied.
    /// </summary>
    private static TrackedCallSession CloneSession(TrackedCallSession session) =>
        JsonSerializer.Deserialize<TrackedCallSession>(JsonSerializer.Serialize(session, HistorySerializerOptions), HistorySerializerOptions)!;

    /// <summary>
    /// Stores and shows the session without bringing the window to the front, unlike the follow-up
    /// and history actions.
    /// </summary>
    private void PresentSession(TrackedCallSession session)
    {
        UpsertSessionAndRefreshWindow(session);
        EnsureWindow(session, bringToFront: false);
    }

    /// <summary>
    /// Each call saves every session, not just this one; the window is refreshed only when a UI
    /// thread was started.
    /// </summary>
    private void UpsertSessionAndRefreshWindow(TrackedCallSession session)
    {
        _sessions[session.SessionId] = session;
        PersistHistory();
        if (_uiAvailable)
        {
            RefreshWindowContent();
        }
    }

    /// <summary>
    /// Static because a field initializer cannot call instance members; the logger comes from the
    /// primary constructor parameter.
    /// </summary>
    private static ConcurrentDictionary<string, TrackedCallSession> LoadHistory(ILogger logger)
    {
        var sessions = new ConcurrentDictionary<string, TrackedCallSession>(StringComparer.OrdinalIgnoreCase);
        var path = ConnectorStoragePaths.ResolveCallProtocolHistoryFilePath();
        try
        {
            foreach (var session in File.Exists(path)
                ? JsonSerializer.Deserialize<List<TrackedCallSession>>(File.ReadAllText(path), HistorySerializerOptions) ?? []
                : [])
            {
                // A research marked as in flight in the file cannot still be running after a
                // restart, so the flag is cleared.
                session.UnknownNumberResearchInFlight = false;
                // When an id appears twice in the file, the later entry is kept.
                sessions[session.SessionId] = session;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "Anrufprotokoll-Historie {Path} ist nicht lesbar und wird beim nächsten Speichern ersetzt.", path);
        }

        return sessions;
    }

    private void PersistHistory()
    {
        var path = ConnectorStoragePaths.ResolveCallProtocolHistoryFilePath();
        try
        {
            // Only the write is locked; the sessions are enumerated from the concurrent dictionary
            // as they are at that moment and written oldest request first.
            lock (_persistenceGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(_sessions.Values.OrderBy(session => session.RequestedAt), HistorySerializerOptions));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Anrufprotokoll-Historie {Path} konnte nicht gespeichert werden.", path);
        }
    }

    private static string FormatStartedAt(TrackedCallSession session) => FormatLocalTime(session.StartedAt ?? session.RequestedAt);

    /// <summary>
    /// Day, month, four-digit year and 24-hour time in local time with invariant culture, so the
    /// output does not depend on the user's culture.
    /// </summary>
    private static string FormatLocalTime(DateTimeOffset time) =>
        time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Letters, digits, '-' and '_' are kept and any other character becomes '-': "a/b c" gives
    /// "a-b-c".
    /// </summary>
    private static string SanitizeFileNamePart(string value) =>
        string.Concat(value.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-'));

    /// <summary>
    /// The direction is compared lower-cased, so Inbound and INBOUND both give the inbound wording;
    /// any other value, Unknown included, gives the plain one.
    /// </summary>
    private static string BuildHistorySubject(CallProtocolSessionSnapshot session)
    {
        var kind = session.Direction.ToLowerInvariant() switch
        {
            "inbound" => "Eingehender Anruf",
            "outbound" => "Ausgehender Anruf",
            _ => "Anruf"
        };
        return $"{kind}: {session.DisplayName} ({FormatLocalTime(session.StartedAt ?? session.RequestedAt)})";
    }

    /// <summary>
    /// Number, start and duration as m:ss come first. Then come the summary and protocol sections,
    /// each only when it has text and each after a blank line; the protocol section falls back to
    /// the transcript.
    /// </summary>
    private static string BuildHistoryDescription(CallProtocolSessionSnapshot session)
    {
        var lines = new List<string>
        {
            $"Rufnummer: {session.PhoneNumber}",
            $"Beginn: {FormatLocalTime(session.StartedAt ?? session.RequestedAt)}",
            $"Dauer: {session.DurationSeconds / 60}:{session.DurationSeconds % 60:00} min"
        };
        foreach (var (title, text) in new[] { ("Zusammenfassung", session.SummaryText), ("Gesprächsprotokoll", ResolvePreferredValue(session.ProtocolText, session.TranscriptText)) })
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                lines.AddRange([string.Empty, title + ":", text.Trim()]);
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>A dial names a contact or a company; the portal takes either as external id.</summary>
    private static (string? ContactExternalId, string? CompanyExternalId) ResolvePortalTargetIds(TrackedCallSession session) =>
        string.Equals(session.EntityType, "company", StringComparison.OrdinalIgnoreCase)
            ? (null, NullIfBlank(session.ContactId))
            : (NullIfBlank(session.ContactId), null);

    private static string? ResolveContactIdFromSession(TrackedCallSession session) => ResolvePortalTargetIds(session).ContactExternalId;

    private static string? ResolvePortalCompanyId(TrackedCallSession session) => ResolvePortalTargetIds(session).CompanyExternalId;

    /// <summary>The portal's own contact ids are numbers; any other id gives 0 (none).</summary>
    private static int ResolvePortalContactIdFromSession(TrackedCallSession session) =>
        int.TryParse(ResolveContactIdFromSession(session), NumberStyles.None, CultureInfo.InvariantCulture, out var contactId) ? contactId : 0;

    /// <summary>
    /// A longer value keeps maxLength - 1 characters plus an ellipsis, so the result is exactly
    /// maxLength long: 205 characters at 200 become 199 and the ellipsis. maxLength must be at
    /// least 1.
    /// </summary>
    private static string TruncateForPortal(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..(maxLength - 1)] + "…";

    /// <summary>
    /// Three forms: no result; success, with the message in brackets when there is one; failure,
    /// with the message after a dash.
    /// </summary>
    private static string BuildStatusText(string label, ConnectorActionResult? result) => result switch
    {
        null => $"{label}: nicht ausgeführt",
        { Success: true } => $"{label}: erfolgreich" + (string.IsNullOrWhiteSpace(result.Message) ? string.Empty : $" ({result.Message})"),
        _ => $"{label}: fehlgeschlagen – {result.Message}"
    };

    /// <summary>Succeeds only when every chosen target succeeded; the lines tell which did not.</summary>
    private static ConnectorActionResult BuildPerTargetCompositeResult(
        List<string> summaryLines,
        ConnectorActionResult? portalResult,
        ConnectorActionResult? actResult,
        ConnectorActionResult? actWebResult)
    {
        var message = string.Join(Environment.NewLine, summaryLines);
        // A null result means that target was not chosen and does not count against success, so
        // with all three null the result is Ok.
        return new[] { portalResult, actResult, actWebResult }.All(result => result is null || result.Success)
            ? ConnectorActionResult.Ok(message)
            : ConnectorActionResult.Fail(message);
    }

    /// <summary>ACT! Web ids are in the local contacts only when they are synced from the ACT! web API.</summary>
    private async Task<string?> TryResolveActWebIdFromLocalPoolAsync(TrackedCallSession session, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(session.PhoneNumber)
            || ContactDirectorySourceModes.NormalizeSourceType(settings.ContactSyncDirectorySource) != ContactDirectorySourceModes.ActWebApi)
        {
            return null;
        }

        var matches = await _phoneNumberLookupService.LookupAsync(session.PhoneNumber, cancellationToken);
        // Takes the first match with a non-blank external id, in the lookup's order; null when
        // none has one.
        return matches.Select(match => match.ExternalId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
    }

    /// <summary>
    /// A profile can be opened once there is research, a name or a contact id; a bare number alone
    /// is not enough.
    /// </summary>
    private static bool CanOpenCallerProfile(TrackedCallSession session) =>
        session.UnknownNumberResearch is not null || !string.IsNullOrWhiteSpace(session.DisplayName) || !string.IsNullOrWhiteSpace(session.ContactId);

    /// <summary>
    /// The caller profile is the session snapshot as indented camelCase JSON, the same format as
    /// the history file.
    /// </summary>
    private string BuildCallerProfileJson(TrackedCallSession session) => JsonSerializer.Serialize(ToSnapshot(session), HistorySerializerOptions);

    /// <summary>
    /// Returns at most three matches for the number.
    /// </summary>
    private Task<IReadOnlyCollection<PhoneNumberMatch>> ResolveInternalSourcesAsync(ConnectorSettings settings, string phoneNumber, CancellationToken cancellationToken) =>
        _phoneNumberLookupService.LookupAsync(phoneNumber, cancellationToken, maxResults: 3);

    /// <summary>Each local or private contact with this number, linked to the portal where it has an id there.</summary>
    private static IReadOnlyList<UnknownNumberInternalLookup> BuildInternalLookups(
        ConnectorSettings settings, NumberResearchResult result, IReadOnlyCollection<PhoneNumberMatch> matches) =>
        matches.Select(match => new UnknownNumberInternalLookup(
            "local",
            string.IsNullOrWhiteSpace(match.CompanyName) ? match.Name : $"{match.Name} ({match.CompanyName})",
            UrlBuilderHelper.BuildPortalContactDeepLink(settings.PortalBaseUrl, match.ExternalId, settings.TenantIdentifier) ?? string.Empty,
            $"{match.MatchedPhone} passt zu {result.Query} ({match.MatchType})",
            match.Name)).ToList();

    /// <summary>
    /// Copies the research result into the snapshot types, converting each hint, web hit and
    /// directory link; the internal lookups are passed through as given and may be null.
    /// </summary>
    private static UnknownNumberResearchSnapshot MapToSnapshot(NumberResearchResult result, IReadOnlyList<UnknownNumberInternalLookup>? internalLookups)
    {
        var parts = result.Decomposition;
        return new UnknownNumberResearchSnapshot(
            result.Query,
            parts.CountryDialPrefix,
            parts.CountryIso,
            parts.CountryName,
            parts.AreaCode,
            parts.RegionName,
            parts.SubscriberNumber,
            parts.IsMobile,
            parts.LineType,
            result.RegionalHints.Select(hint => new UnknownNumberContactHint(hint.Name, hint.MatchedPhone, hint.CompanyName, hint.Email, hint.ExternalId, hint.Reason)).ToList(),
            result.WebHits.Select(hit => new UnknownNumberWebHit(hit.Title, hit.Snippet, hit.Url, hit.DisplayUrl)).ToList(),
            result.WebProvider,
            result.WebStatus,
            result.RetrievedAt,
            result.DirectoryDeeplinks.Select(link => new UnknownNumberDirectoryDeeplink(link.Provider, link.Label, link.Url, link.CountryIso)).ToList(),
            internalLookups);
    }

    /// <summary>
    /// Runs the action on the UI thread; off Windows, without a desktop, or once that thread has
    /// ended it runs on the caller's thread.
    /// </summary>
    private async Task InvokeOnUiThreadAsync(Action action, CancellationToken cancellationToken)
    {
        if (_uiAvailable)
        {
            // Waits until the UI thread is ready; if cancelled first, this throws before the
            // action runs.
            await _uiStarted.Task.WaitAsync(cancellationToken);
        }

        // Once the dispatcher is gone, because the loop ended or was never set up, the action runs
        // inline on the caller's thread.
        if (!IsUiThreadAlive())
        {
            action();
            return;
        }

        await InvokeOnDispatcherAsync(action, cancellationToken);
    }

    private bool IsUiThreadAlive() => _uiAvailable && IsDispatcherAlive();

    // The members below name Windows Forms types. They are reached only where the UI thread runs,
    // because off Windows that assembly is absent and a method naming it cannot even be compiled.
    private bool IsDispatcherAlive() => _uiDispatcher is { IsDisposed: false };

    private Task InvokeOnDispatcherAsync(Action action, CancellationToken cancellationToken)
    {
        var dispatcher = _uiDispatcher!;
        // On the UI thread already: the action runs inline and synchronously instead of being
        // queued behind the current message.
        if (!dispatcher.InvokeRequired)
        {
            action();
            return Task.CompletedTask;
        }

        // BeginInvoke queues the action on the UI thread, and FromAsync with EndInvoke carries an
        // exception thrown by the action into the returned task. Cancellation stops only the wait,
        // not the queued action.
        return Task.Factory.FromAsync(dispatcher.BeginInvoke(action), result => dispatcher.EndInvoke(result)).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Ends the message loop of the thread that calls it, so it has to run on the UI thread, as
    /// StopAsync arranges through InvokeOnUiThreadAsync.
    /// </summary>
    private static void ExitUiThread() => Application.ExitThread();
}
