/*
 * Declares the Act web API directory client. It covers connection tests, contact and company
 * lists, phone search, groups with their members, and creation of contacts and call histories.
 * Each operation is async and takes a cancellation token.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IActWebApiDirectoryClient
{
    Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// This overload takes ConnectorSettings explicitly, so a caller can test settings it passes
    /// in, not only those the parameterless overload uses.
    /// </summary>
    Task<ConnectorActionResult> TestConnectionAsync(ConnectorSettings settings, CancellationToken cancellationToken);

    Task<ContactDirectoryFetchResult> FetchContactDirectoryAsync(
        ContactDirectoryFetchRequest request,
        CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> FetchDetailedContactListAsync(
        ContactDirectoryFetchRequest request,
        CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> FetchDetailedCompanyListAsync(
        ContactDirectoryFetchRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the framework client's incoming-call lookup, this phone number parameter is
    /// non-nullable.
    /// </summary>
    Task<ActDirectoryListFetchResult> SearchContactsByPhoneAsync(
        string phoneNumber,
        CancellationToken cancellationToken);

    Task<ActGroupListFetchResult> FetchGroupListAsync(
        string? query,
        int take,
        CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> FetchGroupMembersAsync(
        string groupId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The create calls take web-specific request types, not the framework client's request types.
    /// </summary>
    Task<ConnectorActionResult> CreateContactAsync(
        ActWebContactCreateRequest request,
        CancellationToken cancellationToken);

    Task<ConnectorActionResult> CreateCallHistoryAsync(
        ActWebHistoryCreateRequest request,
        CancellationToken cancellationToken);
}
