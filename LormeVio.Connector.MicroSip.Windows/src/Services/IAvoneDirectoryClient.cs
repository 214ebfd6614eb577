/*
 * Async, cancellable client contract for fetching a contact directory from a request object and
 * for testing the connection.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IAvoneDirectoryClient
{
    Task<ContactDirectoryFetchResult> FetchContactDirectoryAsync(ContactDirectoryFetchRequest request, CancellationToken cancellationToken);
    Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken);
}
