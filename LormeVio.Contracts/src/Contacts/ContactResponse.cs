/*
 * Models one contact linked to an external system, with optional names, email, phone numbers and
 * record link.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Contacts;

/// <summary>
/// The three identifiers are required and limited to 1–256, 1–100 and 1–256 characters, and Email,
/// when set, must pass email-format validation.
/// </summary>
public sealed record ContactResponse(
    [property: Required]
    [property: StringLength(256, MinimumLength = 1)]
    string InternalId,
    [property: Required]
    [property: StringLength(100, MinimumLength = 1)]
    string ExternalSystem,
    [property: Required]
    [property: StringLength(256, MinimumLength = 1)]
    string ExternalId,
    string? FirstName,
    string? LastName,
    string? CompanyName,
    [property: EmailAddress]
    string? Email,
    IReadOnlyCollection<PhoneNumberResponse> PhoneNumbers,
    string? RecordUrl);
