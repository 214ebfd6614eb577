/*
 * Immutable records that carry the data for creating a CRM contact and the result of a phone
 * lookup.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.Crm;

public sealed record CrmContactCreateRequest(
    string FirstName,
    string LastName,
    string? Company = null,
    string? Phone = null,
    string? Mobile = null,
    string? Email = null);

/// <summary>
/// Only Success and Message are required; the entity details default to null when the caller leaves
/// them out.
/// </summary>
public sealed record CrmPhoneLookupResult(
    bool Success,
    string Message,
    string? EntityType = null,
    string? EntityId = null,
    string? DisplayName = null,
    string? CompanyName = null);
