/*
 * Declares an async store of call lists addressed by list id, with summaries, fetch, create,
 * rename, delete and per-item status changes. Lookups and changes return nullable results or a
 * bool, so callers must check them before use.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ICallListStore
{
    Task<IReadOnlyList<CallListSummary>> GetSummariesAsync(CancellationToken cancellationToken);

    Task<CallList?> GetAsync(string listId, CancellationToken cancellationToken);

    Task<CallList?> CreateAsync(CallListCreateRequest request, CancellationToken cancellationToken);

    Task<CallList?> RenameAsync(string listId, string name, CancellationToken cancellationToken);

    Task<bool> DeleteAsync(string listId, CancellationToken cancellationToken);

    Task<CallListItem?> SetItemStatusAsync(string listId, string itemId, string status, CancellationToken cancellationToken);
}
