/*
 * Declares the Act framework directory client. It covers a connection test, history types, contact
 * and company lists, phone lookup for incoming calls, groups with their members, and creation of
 * call histories, follow-up activities and contacts. Every operation is async, takes a
 * cancellation token and returns a result object rather than a bare value.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IActFrameworkDirectoryClient
{
    Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken);

    Task<ActHistoryTypeFetchResult> FetchHistoryTypesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The three directory fetches share the ContactDirectoryFetchRequest type, so one request can
    /// drive the flat directory and the detailed contact and company lists.
    /// </summary>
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
    /// The phone number is nullable here, so implementations must accept a missing number.
    /// </summary>
    Task<ActDirectoryListFetchResult> LookupIncomingCallMatchAsync(
        string? phoneNumber,
        CancellationToken cancellationToken);

    Task<ActGroupListFetchResult> FetchGroupListAsync(
        string? query,
        int take,
        CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> FetchGroupMembersAsync(
        string groupId,
        CancellationToken cancellationToken);

    Task<ConnectorActionResult> CreateCallHistoryAsync(
        ActCallHistoryRequest request,
        CancellationToken cancellationToken);

    Task<ConnectorActionResult> CreateFollowUpActivityAsync(
        ActActivityCreateRequest request,
        CancellationToken cancellationToken);

    Task<ConnectorActionResult> CreateContactAsync(
        ActLocalContactCreateRequest request,
        CancellationToken cancellationToken);

    Task<ActSdkUserListResult> FetchUserListAsync(CancellationToken cancellationToken);
}
