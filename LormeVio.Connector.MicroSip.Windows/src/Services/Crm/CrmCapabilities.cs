/*
 * Bit flags that a CRM connector uses to advertise the operations it supports. Each member is its
 * own bit, so members combine with bitwise OR.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.Crm;

/// <summary>
/// Feature-Flags eines CRM-Connectors.
/// </summary>
[Flags]
public enum CrmCapabilities
{
    None = 0,
    PhoneLookup = 1 << 0,
    CreateHistory = 1 << 1,
    CreateTask = 1 << 2,
    CreateContact = 1 << 3,
    TestConnection = 1 << 4,
    OpenRecord = 1 << 5,
    UserDirectory = 1 << 6,
    ContactSync = 1 << 7,
}
