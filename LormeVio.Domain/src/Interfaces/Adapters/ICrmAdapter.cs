/*
 * Contract that each CRM integration implements, identified by its Name and SystemType. Every
 * operation takes the caller's UserContext and a cancellation token, and wraps its outcome in a
 * Result. That way searching contacts, loading one contact, creating activities and call logs, and
 * resolving record links all report failure the same way.
 */
using LormeVio.Domain.Common;
using LormeVio.Domain.Enums;
using LormeVio.Domain.Models;
using LormeVio.Domain.ValueObjects;

namespace LormeVio.Domain.Interfaces.Adapters;

public interface ICrmAdapter
{
    string Name { get; }

    ExternalSystemType SystemType { get; }

    Task<Result<IReadOnlyCollection<Contact>>> SearchContactAsync(
        ContactSearchQuery query,
        UserContext userContext,
        CancellationToken cancellationToken);

    Task<Result<Contact>> GetContactAsync(
        string contactId,
        UserContext userContext,
        CancellationToken cancellationToken);

    Task<Result<Activity>> CreateActivityAsync(
        Activity activity,
        UserContext userContext,
        CancellationToken cancellationToken);

    Task<Result<CallJournalEntry>> CreateCallLogAsync(
        CallJournalEntry entry,
        UserContext userContext,
        CancellationToken cancellationToken);

    /// <summary>
    /// The value is nullable, so a successful result can carry no link.
    /// </summary>
    Task<Result<string?>> GetRecordUrlAsync(
        CrmRecordReference reference,
        UserContext userContext,
        CancellationToken cancellationToken);
}
