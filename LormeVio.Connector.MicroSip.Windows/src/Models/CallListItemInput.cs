/*
 * Immutable record for one call-list entry; only the name and phone number are required.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record CallListItemInput(
    string Name,
    string PhoneNumber,
    string? CompanyName = null,
    string? Email = null,
    string? Notes = null);
