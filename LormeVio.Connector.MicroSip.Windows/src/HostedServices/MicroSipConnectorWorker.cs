using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using LormeVio.Contracts.Calls;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Brings MicroSIP's calls to the portal, ACT!, the call protocol and the incoming-call overlay. At
/// start: heartbeat, the call client (AutoStartClient) and the sample event
/// (EmitSampleEventOnStartup). Then every PollIntervalSeconds a heartbeat and, unless the licence
/// is blocked, one round: queued call events flushed, ended calls published (queued when the portal
/// fails), written to the ACT! history once per call and tracked in the call protocol; an incoming
/// call still ringing is tracked and shown in the overlay; recordings forwarded and tracked; every
/// ContactSyncIntervalMinutes the MicroSIP phone book synced.
/// </summary>
public sealed class MicroSipConnectorWorker(
    IConnectorSettingsStore settingsStore,
    IConnectorRuntimeState runtimeState,
    ILicenseStateService licenseStateService,
    IConnectorPermissionsService permissionsService,
    IConnectorComplianceResolver complianceResolver,
    IConnectorStatusAdministration statusAdministration,
    IDesktopCallClientService desktopCallClientService,
    IMicroSipProcessService processService,
    IMicroSipContactSyncService contactSyncService,
    IPortalEventPublisher portalEventPublisher,
    ICallJournalPortalForwarder callJournalForwarder,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IActCallHistoryStore actCallHistoryStore,
    ICallProtocolPresenter callProtocolPresenter,
    IIncomingCallNotificationPresenter incomingCallPresenter,
    ICallRecordingForwarder recordingForwarder,
    PhoneNumberLookupService phoneNumberLookupService,
    ILogger<MicroSipConnectorWorker> logger) : BackgroundService
{
    /// <summary>Recordings from before the start are history, not news.</summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private readonly HashSet<string> _trackedRecordingIds = new(StringComparer.OrdinalIgnoreCase);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            try
            {
                await StartClientAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Start des MicroSIP-Connectors unvollständig.");
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                var interval = TimeSpan.FromSeconds(10);
                try
                {
                    runtimeState.MarkWorkerHeartbeat();
                    interval = TimeSpan.FromSeconds(Math.Max(1, (await settingsStore.GetAsync(stoppingToken)).PollIntervalSeconds));
                    if (!licenseStateService.Current.IsBlocked)
                    {
                        await RunRoundAsync(stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "MicroSIP-Connector-Runde fehlgeschlagen — nächster Lauf in {Interval}.", interval);
                }

                await Task.Delay(interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }

    private async Task StartClientAsync(CancellationToken cancellationToken)
    {
        runtimeState.MarkWorkerHeartbeat();
        var settings = await settingsStore.GetAsync(cancellationToken);
        if (settings.AutoStartClient)
        {
            logger.LogInformation("Anruf-Client beim Start: {Message}", (await desktopCallClientService.EnsureRunningAsync(cancellationToken)).Message);
        }

        if (settings.EmitSampleEventOnStartup && !licenseStateService.Current.IsBlocked)
        {
            logger.LogInformation("Beispielereignis beim Start: {Message}", (await statusAdministration.PublishSampleEventAsync(cancellationToken)).Message);
        }
    }

    /// <summary>One round of work, the part that the licence check holds back.</summary>
    internal async Task RunRoundAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        if (callJournalForwarder.PendingCount > 0)
        {
            runtimeState.SetLastPortalPublish(await callJournalForwarder.FlushPendingAsync(cancellationToken));
        }

        var events = await processService.CapturePendingEventsAsync(cancellationToken);
        if (events.Count > 0)
        {
            var compliance = await complianceResolver.GetResolvedSettingsAsync(settings, cancellationToken);
            foreach (var callEvent in events)
            {
                await HandleCallEventAsync(callEvent, settings, compliance, cancellationToken);
            }
        }

        // A recording is complete once no call is in progress.
        if (!await processService.IsCallInProgressAsync(cancellationToken))
        {
            await HandleRecordingsAsync(settings, cancellationToken);
        }

        if (settings.SyncContactsToMicroSip && permissionsService.IsAllowed(p => p.AllowContactSync)
            && !(DateTimeOffset.TryParse(settings.LastContactSyncAt, out var lastSync) && DateTimeOffset.UtcNow < lastSync.AddMinutes(settings.ContactSyncIntervalMinutes)))
        {
            // The sync keeps its outcome for the status itself (SetLastContactSync).
            logger.LogInformation("MicroSIP-Kontaktabgleich: {Message}", (await contactSyncService.SyncAsync(cancellationToken)).Message);
        }
    }

    private async Task HandleCallEventAsync(
        MicroSipClientEvent callEvent,
        ConnectorSettings settings,
        ResolvedComplianceSettings compliance,
        CancellationToken cancellationToken)
    {
        ConnectorActionResult? published = null;
        ConnectorActionResult? actHistory = null;
        if (callEvent.CompletedAt is not null)
        {
            var request = new CallEventRequest
            {
                Source = "MicroSIP",
                Direction = callEvent.Direction,
                PhoneNumber = callEvent.PhoneNumber,
                StartedAt = callEvent.OccurredAt,
                AnsweredAt = callEvent.AnsweredAt,
                EndedAt = callEvent.CompletedAt,
                DurationSeconds = callEvent.DurationSeconds,
                ExternalCallId = callEvent.CallId,
                ClientId = settings.ClientId,
            };
            published = await portalEventPublisher.PublishAsync(request, cancellationToken);
            runtimeState.SetLastPortalPublish(published);
            if (!published.Success)
            {
                await callJournalForwarder.EnqueueAsync(request, cancellationToken);
            }

            var historyKey = "call:" + callEvent.CallId;
            if (compliance.AllowActHistoryExport && !await actCallHistoryStore.HasProcessedAsync(historyKey, cancellationToken))
            {
                actHistory = await actFrameworkDirectoryClient.CreateCallHistoryAsync(new ActCallHistoryRequest
                {
                    HistoryKey = historyKey,
                    EntryKind = "call",
                    ExternalCallId = callEvent.CallId,
                    PhoneNumber = callEvent.PhoneNumber,
                    Direction = callEvent.Direction,
                    StartedAt = callEvent.OccurredAt,
                    AnsweredAt = callEvent.AnsweredAt,
                    EndedAt = callEvent.CompletedAt,
                    DurationSeconds = callEvent.DurationSeconds,
                    Source = "MicroSIP",
                }, cancellationToken);
                runtimeState.SetLastActHistoryWrite(actHistory);
            }
        }

        await callProtocolPresenter.TrackCallEventAsync(new CallProtocolEventUpdate(
            callEvent, published, null, actHistory,
            compliance.AllowCallRecording, compliance.AllowPortalRecordingUpload, compliance.AllowAiTranscription,
            permissionsService.EndpointAvailable, compliance.AllowActHistoryExport), cancellationToken);

        if (callEvent.CompletedAt is null && callEvent.Direction == "Inbound" && !callEvent.SuppressUserNotification)
        {
            var match = (await phoneNumberLookupService.LookupAsync(callEvent.PhoneNumber, cancellationToken, maxResults: 1)).FirstOrDefault();
            await incomingCallPresenter.ShowIncomingCallAsync(new IncomingCallOverlayNotification
            {
                PhoneNumber = callEvent.PhoneNumber, CallerName = match?.Name ?? string.Empty, CompanyName = match?.CompanyName ?? string.Empty,
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Forwards the pending recordings (when forwarding is on), then tracks each recording made
    /// since the start once in the call protocol, with what the forwarder made of it.
    /// </summary>
    private async Task HandleRecordingsAsync(ConnectorSettings settings, CancellationToken cancellationToken)
    {
        var queue = await recordingForwarder.GetQueueAsync(cancellationToken);
        if (settings.ForwardCallRecordingsToPortal && queue.Items.Any(item => item.PortalUploadedAt is null))
        {
            runtimeState.SetLastRecordingUpload(await recordingForwarder.ForwardPendingRecordingsAsync(cancellationToken));
            queue = await recordingForwarder.GetQueueAsync(cancellationToken);
        }

        var fresh = queue.Items.Where(item => item.LastWriteTime >= _startedAt && !_trackedRecordingIds.Contains(item.RecordingId)).ToArray();
        if (fresh.Length == 0)
        {
            return;
        }

        var compliance = await complianceResolver.GetResolvedSettingsAsync(settings, cancellationToken);
        foreach (var item in fresh)
        {
            _trackedRecordingIds.Add(item.RecordingId);
            var processingResult = item.ArtifactPath is null
                ? null
                : JsonSerializer.Deserialize<MistralRecordingProcessingResult>(await File.ReadAllTextAsync(item.ArtifactPath, cancellationToken), JsonSerializerOptions.Web);
            await callProtocolPresenter.TrackRecordingAsync(new CallProtocolRecordingUpdate(
                item.PhoneNumber, item.StartedAt, item.EndedAt, item.DurationSeconds, item.FilePath, item.RecordingId, item.RecordingId,
                processingResult?.TranscriptText, processingResult?.SummaryText, processingResult?.SmoothedText, item.ConsentOutcome, item.ConsentSummary,
                compliance.RequireRecordingConsent && item.ConsentGranted != true && item.PortalUploadedAt is null,
                !settings.ForwardCallRecordingsToPortal ? null
                    : item.PortalUploadedAt is null ? ConnectorActionResult.Fail(item.PortalOutcome ?? "Aufnahme noch nicht übertragen.") : ConnectorActionResult.Ok(item.PortalOutcome ?? string.Empty),
                item.TranscriptHistoryWrittenAt is null ? null : ConnectorActionResult.Ok("Transkript als ACT!-Historie geschrieben.")), cancellationToken);
        }
    }
}
