/*
 * Defines immutable records for a contact directory listing: the response wraps the entries with a
 * total count and the time the listing was generated.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Contacts;

public sealed record ContactDirectoryEntryResponse(
    string Name,
    string Number,
    string Phone,
    string Mobile,
    string Email,
    string Info,
    string ExternalId,
    string RecordUrl,
    bool Starred,
    IReadOnlyDictionary<string, string>? Sources = null,
    int? Id = null);

/// <summary>
/// TotalCount is bounded to non-negative values only when DataAnnotations validation runs, since
/// the attribute alone does not stop a negative int.
/// </summary>
public sealed record ContactDirectoryResponse(
    IReadOnlyCollection<ContactDirectoryEntryResponse> Contacts,
    [property: Range(0, int.MaxValue)]
    int TotalCount,
    DateTimeOffset GeneratedAt);
