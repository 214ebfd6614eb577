/*
 * Records, per trimmed history key, what happened to a call, with an optional CRM history id and
 * context, in a JSON list file. Every operation reads or updates that file through
 * LocalJsonListFile. RememberAsync inserts or replaces the entry for a key and SetCompletionAsync
 * sets its completed flag; the queue read filters and sorts the same list, so the queue is simply
 * the stored entries. Each update lambda returns a pair whose first item is true exactly when it
 * changed the list, with the caller's result second.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Merkt sich je History-Key, was mit einem Anruf in ACT! geschah
/// (act-call-history.json). Die Einträge bilden zugleich die History-Warteschlange der Oberfläche,
/// neueste zuerst.
/// </summary>
public sealed class ActCallHistoryStore(
    ILogger<ActCallHistoryStore> logger,
    string? filePath = null) : IActCallHistoryStore
{
    /// <summary>
    /// A null or blank path falls back to the default storage location, so a caller can point the
    /// store at another file.
    /// </summary>
    private readonly LocalJsonListFile<ActHistoryQueueEntry> _file = new(
        string.IsNullOrWhiteSpace(filePath) ? ConnectorStoragePaths.ResolveActCallHistoryFilePath() : filePath,
        logger);

    public async Task<bool> HasProcessedAsync(string historyKey, CancellationToken cancellationToken)
        => await FindAsync(historyKey, cancellationToken) is not null;

    public async Task<string?> GetOutcomeAsync(string historyKey, CancellationToken cancellationToken)
        => (await FindAsync(historyKey, cancellationToken))?.Outcome;

    /// <summary>
    /// A key seen before keeps its completion flag and, when none is given now, its context.
    /// </summary>
    public Task RememberAsync(
        string historyKey,
        string outcome,
        string? actHistoryId,
        ActHistoryQueueContext? context,
        CancellationToken cancellationToken)
        => _file.UpdateAsync(
            items =>
            {
                var index = items.FindIndex(item => IsKey(item, historyKey));
                var previous = index >= 0 ? items[index] : null;
                // Outcome, history id and timestamp are always replaced, even by a null history
                // id. RecordedAt moves to now, so remembering an existing key lifts it to the top
                // of the newest-first queue.
                var entry = new ActHistoryQueueEntry(
                    historyKey.Trim(),
                    outcome,
                    actHistoryId,
                    context ?? previous?.Context,
                    DateTimeOffset.UtcNow,
                    previous?.Completed ?? false);
                if (index >= 0)
                {
                    // Replacing in place rather than adding keeps a single entry for a key that is
                    // already stored.
                    items[index] = entry;
                }
                else
                {
                    items.Add(entry);
                }

                return (true, true);
            },
            cancellationToken);

    /// <summary>
    /// Completed entries are hidden unless includeCompleted is set; the result is sorted newest
    /// RecordedAt first.
    /// </summary>
    public async Task<IReadOnlyCollection<ActHistoryQueueEntry>> GetQueueAsync(bool includeCompleted, CancellationToken cancellationToken)
        => (await _file.ReadAsync(cancellationToken))
            .Where(item => includeCompleted || !item.Completed)
            .OrderByDescending(item => item.RecordedAt)
            .ToArray();

    public Task<ActHistoryQueueEntry?> SetCompletionAsync(string historyKey, bool completed, CancellationToken cancellationToken)
        => _file.UpdateAsync(
            items =>
            {
                var index = items.FindIndex(item => IsKey(item, historyKey));
                if (index < 0)
                {
                    return (false, (ActHistoryQueueEntry?)null);
                }

                // The record copy keeps RecordedAt, so toggling completion does not reorder the
                // queue. An unknown key changes nothing and returns null.
                items[index] = items[index] with { Completed = completed };
                return (true, items[index]);
            },
            cancellationToken);

    public Task<int> ClearAsync(CancellationToken cancellationToken)
        => _file.UpdateAsync(
            items =>
            {
                var count = items.Count;
                items.Clear();
                // An already empty list reports no change and a count of 0.
                return (count > 0, count);
            },
            cancellationToken);

    private async Task<ActHistoryQueueEntry?> FindAsync(string historyKey, CancellationToken cancellationToken)
        => (await _file.ReadAsync(cancellationToken)).FirstOrDefault(item => IsKey(item, historyKey));

    /// <summary>
    /// Only the probe key is trimmed here; stored keys were trimmed on write, so " A1 " finds "A1",
    /// while the ordinal match still tells "a1" apart.
    /// </summary>
    private static bool IsKey(ActHistoryQueueEntry item, string? historyKey)
        => string.Equals(item.HistoryKey, historyKey?.Trim(), StringComparison.Ordinal);
}
