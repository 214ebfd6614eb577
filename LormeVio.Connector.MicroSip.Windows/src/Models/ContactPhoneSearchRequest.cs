/*
 * Request holding a phone number to search contacts by; empty by default.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class ContactPhoneSearchRequest
{
    public string PhoneNumber { get; init; } = string.Empty;
}
