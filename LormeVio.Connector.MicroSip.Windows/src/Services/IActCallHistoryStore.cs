/*
 * Declares an async store keyed by a history key. It remembers an outcome with an optional history
 * id and queue context, and reports whether a key was handled and with what outcome. It also lists
 * queue entries, sets their completion and clears them.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IActCallHistoryStore
{
    Task<bool> HasProcessedAsync(string historyKey, CancellationToken cancellationToken);

    Task<string?> GetOutcomeAsync(string historyKey, CancellationToken cancellationToken);

    Task RememberAsync(
        string historyKey,
        string outcome,
        string? actHistoryId,
        ActHistoryQueueContext? context,
        CancellationToken cancellationToken);

    Task<IReadOnlyCollection<ActHistoryQueueEntry>> GetQueueAsync(bool includeCompleted, CancellationToken cancellationToken);

    Task<ActHistoryQueueEntry?> SetCompletionAsync(string historyKey, bool completed, CancellationToken cancellationToken);

    Task<int> ClearAsync(CancellationToken cancellationToken);
}
