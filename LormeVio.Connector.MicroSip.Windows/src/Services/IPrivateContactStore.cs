/*
 * Stores private contacts in the file named by FilePath: read all, insert or update one, and
 * delete by externalId, with the bool result reporting the outcome.
 */
using LormeVio.Contracts.Contacts;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IPrivateContactStore
{
    string FilePath { get; }
    Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetAllAsync(CancellationToken cancellationToken);
    Task<ContactDirectoryEntryResponse> UpsertAsync(ContactDirectoryEntryResponse contact, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(string externalId, CancellationToken cancellationToken);
}
