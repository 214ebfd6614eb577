/*
 * Keeps call events that could not reach the portal as one JSON file per call in a pending
 * directory, and replays them later. EnqueueAsync writes each entry to a temp file and then moves
 * it into place, naming it by the external call id or by a fresh GUID. FlushPendingAsync first
 * checks the sync permission and key validity, then takes a non-blocking gate so only one flush
 * runs at a time. FlushCoreAsync walks the files oldest first and publishes each one: a success
 * deletes the file, and a failure writes back an incremented failure counter. Entries at the retry
 * limit are dropped, and a 403, sync-disabled or 401 reply ends the pass and starts a permissions
 * refresh.
 */
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Calls;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Persistente Queue für Call-Events, die das Portal nicht sofort erreichen konnten.
/// </summary>
public sealed class CallJournalPortalForwarder : ICallJournalPortalForwarder
{
    /// <summary>
    /// Counted against the stored FailedAttempts: an entry that fails on ten passes reaches 10 and
    /// is deleted unsent on the eleventh pass.
    /// </summary>
    private const int MaxRetryAttempts = 10;
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads, and the same options are used
    /// both to write and to read queue files, so entries round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly IConnectorPermissionsService _permissionsService;
    private readonly ILogger<CallJournalPortalForwarder> _logger;
    /// <summary>
    /// Capacity one, held for the whole of a flush, so concurrent callers never process the same
    /// files twice.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly string _pendingDirectory;

    public CallJournalPortalForwarder(
        IPortalEventPublisher portalEventPublisher,
        IConnectorPermissionsService permissionsService,
        ILogger<CallJournalPortalForwarder> logger)
        : this(portalEventPublisher, permissionsService, logger, ConnectorStoragePaths.ResolvePendingCallsDirectory())
    {
    }

    public CallJournalPortalForwarder(
        IPortalEventPublisher portalEventPublisher,
        IConnectorPermissionsService permissionsService,
        ILogger<CallJournalPortalForwarder> logger,
        string pendingDirectory)
    {
        _portalEventPublisher = portalEventPublisher;
        _permissionsService = permissionsService;
        _logger = logger;
        _pendingDirectory = pendingDirectory;
    }

    /// <summary>
    /// Only *.json is counted, so in-flight .tmp files are excluded, and any IO error reports 0
    /// instead of throwing.
    /// </summary>
    public int PendingCount
    {
        get
        {
            try
            {
                return Directory.Exists(_pendingDirectory)
                    ? Directory.GetFiles(_pendingDirectory, "*.json").Length
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    public async Task EnqueueAsync(CallEventRequest callEvent, CancellationToken cancellationToken)
    {
        // CallId becomes the file name, so two events with the same ExternalCallId map to one file
        // and the later one replaces the earlier; a blank id gets a 32-hex-digit GUID instead.
        var entry = new PendingCallJournalEntry
        {
            CallId = !string.IsNullOrWhiteSpace(callEvent.ExternalCallId)
                ? callEvent.ExternalCallId!
                : Guid.NewGuid().ToString("N"),
            Source = callEvent.Source,
            Direction = callEvent.Direction,
            PhoneNumber = callEvent.PhoneNumber,
            StartedAt = callEvent.StartedAt,
            AnsweredAt = callEvent.AnsweredAt,
            EndedAt = callEvent.EndedAt,
            DurationSeconds = callEvent.DurationSeconds,
            ExternalCallId = callEvent.ExternalCallId,
            ClientId = callEvent.ClientId,
            EnqueuedAt = DateTimeOffset.UtcNow
        };

        Directory.CreateDirectory(_pendingDirectory);
        var filePath = Path.Combine(_pendingDirectory, entry.CallId + ".json");
        // Writing to .tmp and then moving means a reader of *.json never sees half-written
        // content, and overwrite lets a re-enqueued call replace its file.
        var tempPath = filePath + ".tmp";
        var json = JsonSerializer.Serialize(entry, SerializerOptions);
        await File.WriteAllTextAsync(tempPath, json, cancellationToken);
        File.Move(tempPath, filePath, overwrite: true);

        _logger.LogDebug("Anruf {CallId} in lokale Queue eingereiht.", entry.CallId);
    }

    public async Task<ConnectorActionResult> FlushPendingAsync(CancellationToken cancellationToken)
    {
        // Disabled sync reports Ok and leaves every file in place, so nothing queued is lost while
        // sync is off.
        if (!_permissionsService.IsAllowed(p => p.AllowCallJournalSync))
        {
            _logger.LogDebug("Anruflisten-Sync ist für diesen Connector-Key deaktiviert. {Count} Einträge in der Queue bleiben erhalten.", PendingCount);
            return ConnectorActionResult.Ok($"Anruflisten-Sync deaktiviert. {PendingCount} Einträge warten.");
        }

        if (!_permissionsService.IsKeyValid)
        {
            return ConnectorActionResult.Fail("Connector-Api-Key ungültig. Flush pausiert.");
        }

        // A zero timeout does not wait: a second caller gets Ok immediately while the first flush
        // runs.
        var hasGate = await _flushGate.WaitAsync(0, cancellationToken);
        if (!hasGate)
        {
            return ConnectorActionResult.Ok("Flush läuft bereits.");
        }

        try
        {
            return await FlushCoreAsync(cancellationToken);
        }
        finally
        {
            // Released in finally so an exception or cancellation inside FlushCoreAsync cannot
            // leave the gate held.
            _flushGate.Release();
        }
    }

    private async Task<ConnectorActionResult> FlushCoreAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_pendingDirectory))
        {
            return ConnectorActionResult.Ok("Keine ausstehenden Anrufe.");
        }

        // Ordered oldest first by file creation time, so the earliest queued calls are published
        // first.
        var files = Directory.GetFiles(_pendingDirectory, "*.json")
            .OrderBy(File.GetCreationTimeUtc)
            .ToArray();

        if (files.Length == 0)
        {
            return ConnectorActionResult.Ok("Keine ausstehenden Anrufe.");
        }

        var sent = 0;
        var failed = 0;
        var skipped = 0;

        foreach (var file in files)
        {
            // Cancelling throws out of the loop; files not yet reached stay untouched, and the
            // gate is still released by the caller's finally.
            cancellationToken.ThrowIfCancellationRequested();

            PendingCallJournalEntry? entry;
            try
            {
                var json = await File.ReadAllTextAsync(file, cancellationToken);
                entry = JsonSerializer.Deserialize<PendingCallJournalEntry>(json, SerializerOptions);
            }
            catch (Exception ex)
            {
                // Unreadable or malformed files are counted as skipped but not deleted, so they
                // are met again on every pass.
                _logger.LogWarning(ex, "Queue-Datei konnte nicht gelesen werden: {File}", Path.GetFileName(file));
                skipped++;
                continue;
            }

            // A file holding the JSON literal null deserializes to null and is likewise skipped
            // and kept.
            if (entry is null)
            {
                skipped++;
                continue;
            }

            if (entry.FailedAttempts >= MaxRetryAttempts)
            {
                _logger.LogWarning(
                    "Queue-Eintrag {CallId} nach {Attempts} Versuchen verworfen.",
                    entry.CallId, entry.FailedAttempts);
                TryDeleteFile(file);
                skipped++;
                continue;
            }

            // Only the call data is sent; CallId, EnqueuedAt and FailedAttempts are queue
            // bookkeeping.
            var callEvent = new CallEventRequest
            {
                Source = entry.Source,
                Direction = entry.Direction,
                PhoneNumber = entry.PhoneNumber,
                StartedAt = entry.StartedAt,
                AnsweredAt = entry.AnsweredAt,
                EndedAt = entry.EndedAt,
                DurationSeconds = entry.DurationSeconds,
                ExternalCallId = entry.ExternalCallId,
                ClientId = entry.ClientId
            };

            var result = await _portalEventPublisher.PublishAsync(callEvent, cancellationToken);
            if (result.Success)
            {
                // If this delete fails, the file remains and the call is published again on the
                // next pass.
                TryDeleteFile(file);
                sent++;
            }
            else
            {
                // The counter is persisted before the reason is examined, so 401 and 403 failures
                // also count toward MaxRetryAttempts.
                entry.FailedAttempts++;
                await TryUpdateEntryAsync(file, entry);
                failed++;

                // The reason is recognised only by substrings of the message text, and break
                // leaves all later files untouched and uncounted in this pass.
                if (result.Message.Contains("403", StringComparison.Ordinal)
                    || result.Message.Contains("call_journal_sync_disabled", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Portal hat Anruflisten-Sync abgelehnt (403). Lokales Permission-Flag wird aktualisiert.");
                    // The refresh is started without awaiting and with CancellationToken.None, so
                    // cancelling the flush does not cancel it.
                    _ = _permissionsService.ForceRefreshAsync(CancellationToken.None);
                    break;
                }

                // 401 heißt: API key ungültig - hier brechen wir ab, um den Flood zu stoppen.
                if (result.Message.Contains("401", StringComparison.Ordinal))
                {
                    _logger.LogWarning("Api-Key vom Portal abgelehnt (401). Flush wird gestoppt.");
                    _ = _permissionsService.ForceRefreshAsync(CancellationToken.None);
                    break;
                }
            }
        }

        // Example: three files where one is sent, one fails and one is unreadable give "1
        // gesendet, 1 fehlgeschlagen, 1 übersprungen" and a Fail result, while over-limit drops
        // count only as skipped.
        var summary = $"Anruflisten-Sync: {sent} gesendet, {failed} fehlgeschlagen, {skipped} übersprungen.";
        _logger.LogInformation(summary);
        return failed > 0
            ? ConnectorActionResult.Fail(summary)
            : ConnectorActionResult.Ok(summary);
    }

    /// <summary>
    /// Rewrites the file in place without the temp-file step and without a token; a failure is only
    /// logged, so the stored counter may not advance.
    /// </summary>
    private async Task TryUpdateEntryAsync(string filePath, PendingCallJournalEntry entry)
    {
        try
        {
            var json = JsonSerializer.Serialize(entry, SerializerOptions);
            await File.WriteAllTextAsync(filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Queue-Eintrag konnte nicht aktualisiert werden: {File}", Path.GetFileName(filePath));
        }
    }

    /// <summary>
    /// Delete errors are swallowed; the file then stays in the queue for the next flush.
    /// </summary>
    private void TryDeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Queue-Datei konnte nicht gelöscht werden: {File}", Path.GetFileName(filePath));
        }
    }
}
