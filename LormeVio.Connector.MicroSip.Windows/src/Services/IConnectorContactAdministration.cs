/*
 * Declares contact administration. It loads selected contacts and contact or company lists, and
 * the same from the Act framework. It also syncs contacts and local contacts, and reads and saves
 * local contacts. Entries use ContactDirectoryEntryResponse from the shared contracts namespace.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Contacts;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorContactAdministration
{
    Task<ContactDirectoryFetchResult> LoadSelectedContactsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns the selected contacts as plain entries for MicroSip rather than wrapped in a fetch
    /// result.
    /// </summary>
    Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetSelectedContactsForMicroSipAsync(CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> LoadSelectedContactListAsync(CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> LoadSelectedCompanyListAsync(CancellationToken cancellationToken);

    Task<ContactDirectoryFetchResult> LoadActFrameworkContactsAsync(CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> LoadActFrameworkContactListAsync(CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> LoadActFrameworkCompanyListAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> SyncContactsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Local sync is a separate operation from SyncContactsAsync, and each reports its own
    /// ConnectorActionResult.
    /// </summary>
    Task<ConnectorActionResult> SyncLocalContactsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetLocalContactsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saving takes a read-only collection of entries and returns a collection of entries as its
    /// result.
    /// </summary>
    Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> SaveLocalContactsAsync(
        IReadOnlyCollection<ContactDirectoryEntryResponse> contacts,
        CancellationToken cancellationToken);
}
